/*
 * A plain stand-in for the Windows DLLs that Lorledor.UI calls: user32, gdi32, kernel32,
 * dwmapi and uxtheme. Under Mono on Linux the windows are Mono's own X11 windows, with no Win32
 * window manager, device contexts, layered windows or Desktop Window Manager behind them, and
 * Mono lacks these exports (EntryPointNotFoundException / DllNotFoundException on the controls'
 * main paths: a ribbon window's creation, a tree's paint, a combo's pop-up shadow).
 *
 * Each function answers as Windows does when the thing asked for is not there: a message nobody
 * handles returns 0, a window is not maximised, no device context or layered window can be had,
 * no event hook is set, DWM and themes are not available (E_NOTIMPL); moving a window's z-order
 * succeeds with nothing to do. GetCurrentThreadId gives the real thread id. The library is mapped
 * to the DLL names with Mono's dllmap (Lorledor.UI/Lorledor.UI.dll.config) and built by
 * stubs/win32/build.sh.
 */
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

#define E_NOTIMPL ((int32_t)0x80004001u)

/* user32 */
intptr_t SendMessage(intptr_t window, int32_t message, intptr_t wParam, intptr_t lParam) { return 0; }
int32_t SetWindowPos(intptr_t window, intptr_t after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags) { return 1; }
int32_t GetWindowLong(intptr_t window, int32_t index) { return 0; }
int32_t IsZoomed(intptr_t window) { return 0; }
int32_t GetScrollPos(intptr_t window, int32_t bar) { return 0; }
int16_t GetAsyncKeyState(int32_t key) { return 0; }
int32_t AllowSetForegroundWindow(int32_t processId) { return 1; }
int32_t SetForegroundWindow(intptr_t window) { return 1; }
intptr_t GetDC(intptr_t window) { return 0; }
int32_t ReleaseDC(intptr_t window, intptr_t dc) { return 0; }
int32_t UpdateLayeredWindow(intptr_t window, intptr_t dst, void *position, void *size, intptr_t src,
                            void *srcPosition, int32_t key, void *blend, int32_t flags) { return 0; }
intptr_t SetWinEventHook(uint32_t min, uint32_t max, intptr_t module, void *proc, uint32_t process,
                         uint32_t thread, uint32_t flags) { return 0; }
intptr_t GetClassLongPtrW(intptr_t window, int32_t index) { return 0; }
intptr_t SetClassLongPtrW(intptr_t window, int32_t index, intptr_t value) { return 0; }

/* gdi32 */
intptr_t CreateCompatibleDC(intptr_t dc) { return 0; }
int32_t DeleteDC(intptr_t dc) { return 0; }
intptr_t SelectObject(intptr_t dc, intptr_t object) { return 0; }
int32_t DeleteObject(intptr_t object) { return 0; }

/* kernel32 */
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* dwmapi */
int32_t DwmSetWindowAttribute(intptr_t window, int32_t attribute, const void *value, int32_t size) { return E_NOTIMPL; }

/* uxtheme */
int32_t SetWindowTheme(intptr_t window, const void *appName, const void *idList) { return E_NOTIMPL; }
