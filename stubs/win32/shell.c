/* Plain stand-in for the Windows Shell (shell32, shlwapi, comctl32) and the user32/gdi32 menu, icon and
   bitmap functions that Lorledor.UI's shell controls call, for Mono on Linux.
   The namespace is the file system: an ID list holds one item per path component ("/" first), each
   item's bytes the component's UTF-16 name; the desktop holds "/" as its one child. Folders answer
   attributes, listings and names from the disk. What the Shell has beyond that (icons and image lists,
   type names, thumbnails, context menus, drop targets, change notifications, auto-complete, menus)
   answers as Windows does when it is not there: an error HRESULT, a null handle, an empty result. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define E_FILE_NOT_FOUND ((int32_t)0x80070002)

typedef uint16_t wchar16;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } guid;

/* ---- UTF-8 <-> UTF-16 ---- */

static wchar16 *to16(const char *s, size_t *bytes)
{
    size_t n = strlen(s), k = 0;
    wchar16 *w = malloc((n + 1) * sizeof(wchar16));
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; w[k++] = 0xD800 | c >> 10; w[k++] = 0xDC00 | (c & 0x3FF); }
        else w[k++] = (wchar16)c;
    }
    w[k] = 0;
    if (bytes) *bytes = k * sizeof(wchar16);
    return w;
}

static size_t len16(const wchar16 *w) { size_t n = 0; while (w[n]) n++; return n; }

static char *to8(const wchar16 *w, size_t count)
{
    char *s = malloc(count * 4 + 1), *o = s;
    for (size_t i = 0; i < count; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

/* ---- ID lists: items of (uint16 cb, bytes), ended by a zero cb ---- */

static uint16_t cb_at(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }

uint32_t ILGetSize(const uint8_t *pidl)
{
    if (!pidl) return 0;
    uint32_t size = 0;
    while (cb_at(pidl + size)) size += cb_at(pidl + size);
    return size + 2;
}

void ILFree(void *pidl) { free(pidl); }

uint8_t *ILFindLastID(uint8_t *pidl)
{
    if (!pidl) return NULL;
    uint8_t *last = pidl;
    for (uint8_t *p = pidl; cb_at(p); p += cb_at(p)) last = p;
    return last;
}

int32_t ILRemoveLastID(uint8_t *pidl)
{
    if (!pidl || !cb_at(pidl)) return 0;
    uint8_t *last = ILFindLastID(pidl);
    last[0] = last[1] = 0;
    return 1;
}

uint8_t *ILCombine(const uint8_t *first, const uint8_t *second)
{
    if (!first && !second) return NULL;
    uint32_t a = first ? ILGetSize(first) - 2 : 0, b = second ? ILGetSize(second) : 2;
    uint8_t *r = malloc(a + b);
    if (a) memcpy(r, first, a);
    if (second) memcpy(r + a, second, b); else r[a] = r[a + 1] = 0;
    return r;
}

static uint8_t *item_of(const char *name)
{
    size_t bytes;
    wchar16 *w = to16(name, &bytes);
    uint8_t *id = malloc(2 + bytes + 2);
    id[0] = (uint8_t)(2 + bytes); id[1] = (uint8_t)((2 + bytes) >> 8);
    memcpy(id + 2, w, bytes);
    id[2 + bytes] = id[3 + bytes] = 0;
    free(w);
    return id;
}

static char *name_of(const uint8_t *id) { return to8((const wchar16 *)(id + 2), (cb_at(id) - 2) / 2); }

/* The path an ID list names; NULL for the desktop (the empty list). */
static char *path_of(const uint8_t *pidl)
{
    if (!pidl || !cb_at(pidl)) return NULL;
    size_t size = 2;
    char *path = malloc(size);
    path[0] = 0;
    for (const uint8_t *p = pidl; cb_at(p); p += cb_at(p)) {
        char *name = name_of(p);
        size += strlen(name) + 1;
        path = realloc(path, size);
        if (path[0] && strcmp(path, "/") != 0) strcat(path, "/");
        strcat(path, name);
        free(name);
    }
    return path;
}

/* The ID list of an absolute path that exists, or NULL. */
static uint8_t *pidl_of(const char *path)
{
    struct stat st;
    if (path[0] != '/' || stat(path, &st) != 0) return NULL;
    /* item_of gives one item and the terminator: a list of its own. */
    uint8_t *pidl = item_of("/"), *next;
    char *copy = strdup(path), *save = NULL;
    for (char *part = strtok_r(copy, "/", &save); part; part = strtok_r(NULL, "/", &save)) {
        uint8_t *id = item_of(part);
        next = ILCombine(pidl, id);
        free(pidl); free(id); pidl = next;
    }
    free(copy);
    return pidl;
}

static wchar16 *dup16(const char *s)
{
    return to16(s, NULL);
}

/* ---- shell32: names ---- */

int32_t SHParseDisplayName(const wchar16 *name, void *bc, uint8_t **pidl, uint32_t sfgaoIn, uint32_t *sfgaoOut)
{
    if (sfgaoOut) *sfgaoOut = 0;
    *pidl = NULL;
    if (!name) return E_INVALIDARG;
    char *path = to8(name, len16(name));
    size_t n = strlen(path);
    while (n > 1 && path[n - 1] == '/') path[--n] = 0;
    *pidl = pidl_of(path);
    free(path);
    return *pidl ? S_OK : E_FILE_NOT_FOUND;
}

#define SIGDN_NORMALDISPLAY 0

int32_t SHGetNameFromIDList(const uint8_t *pidl, uint32_t kind, wchar16 **name)
{
    *name = NULL;
    char *path = path_of(pidl);
    if (!path) return E_FAIL;
    if (kind == SIGDN_NORMALDISPLAY) {
        char *last = name_of(ILFindLastID((uint8_t *)pidl));
        *name = dup16(last);
        free(last);
    } else
        *name = dup16(path);
    free(path);
    return S_OK;
}

static const guid FOLDERID_Desktop = {0xB4BFCC3A, 0xDB2C, 0x424C, {0xB0, 0x29, 0x7F, 0xE9, 0x9A, 0x87, 0xC6, 0x41}};
static const guid FOLDERID_ComputerFolder = {0x0AC0837C, 0xBBF8, 0x452A, {0x85, 0x0D, 0x79, 0xD0, 0x8E, 0x66, 0x7C, 0xA7}};
static const guid FOLDERID_Profile = {0x5E6C858F, 0x0E22, 0x4760, {0x9A, 0xFE, 0xEA, 0x33, 0x17, 0xB6, 0x71, 0x73}};
static const struct { guid id; const char *name; } HomeFolders[] = {
    {{0xFDD39AD0, 0x238F, 0x46AF, {0xAD, 0xB4, 0x6C, 0x85, 0x48, 0x03, 0x69, 0xC7}}, "Documents"},
    {{0x374DE290, 0x123F, 0x4565, {0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B}}, "Downloads"},
    {{0x33E28130, 0x4E1E, 0x4676, {0x83, 0x5A, 0x98, 0x39, 0x5C, 0x3B, 0xC3, 0xBB}}, "Pictures"},
    {{0x4BD8D571, 0x6D19, 0x48D3, {0xBE, 0x97, 0x42, 0x22, 0x20, 0x08, 0x0E, 0x43}}, "Music"},
    {{0x18989B1D, 0x99B5, 0x455B, {0x84, 0x1C, 0xAB, 0x7C, 0x74, 0xE4, 0xDD, 0xFC}}, "Videos"},
};

/* Desktop, This PC (the root "/"), the profile ($HOME) and its folders; the rest (network, recycle
   bin, control panel) is not there. */
int32_t SHGetKnownFolderIDList(const guid *id, uint32_t flags, void *token, uint8_t **pidl)
{
    *pidl = NULL;
    const char *home = getenv("HOME");
    char path[4096];
    if (!memcmp(id, &FOLDERID_Desktop, sizeof(guid))) { *pidl = calloc(1, 2); return S_OK; }
    if (!memcmp(id, &FOLDERID_ComputerFolder, sizeof(guid))) *pidl = pidl_of("/");
    else if (!memcmp(id, &FOLDERID_Profile, sizeof(guid)) && home) *pidl = pidl_of(home);
    else for (size_t i = 0; home && i < sizeof HomeFolders / sizeof HomeFolders[0]; i++)
        if (!memcmp(id, &HomeFolders[i].id, sizeof(guid))) {
            snprintf(path, sizeof path, "%s/%s", home, HomeFolders[i].name);
            *pidl = pidl_of(path);
        }
    return *pidl ? S_OK : E_FILE_NOT_FOUND;
}

/* ---- folders (IShellFolder) and listings (IEnumIDList) ---- */

static const guid IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const guid IID_IShellFolder = {0x000214E6, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const guid IID_IEnumIDList = {0x000214F2, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

typedef struct folder { void **vtbl; int32_t refs; char *path; /* NULL: the desktop */ } folder;
typedef struct listing { void **vtbl; int32_t refs; char **names; size_t count, next; } listing;

static void *folder_vtbl[13], *listing_vtbl[4];

static int32_t com_query(void *self, const guid *iid, const guid *own, void **ppv)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof(guid)) || !memcmp(iid, own, sizeof(guid))) {
        ((folder *)self)->refs++;
        *ppv = self;
        return S_OK;
    }
    *ppv = NULL;
    return E_NOINTERFACE;
}

static uint32_t com_addref(folder *self) { return (uint32_t)++self->refs; }

static folder *folder_new(const char *path);

/* The path of a folder's child, named by a one-item relative list. */
static char *child_path(folder *self, const uint8_t *relative)
{
    char *name = name_of(relative);
    if (!self->path) return name;
    char *path = malloc(strlen(self->path) + strlen(name) + 2);
    sprintf(path, strcmp(self->path, "/") ? "%s/%s" : "%s%s", self->path, name);
    free(name);
    return path;
}

static int32_t folder_query(folder *self, const guid *iid, void **ppv) { return com_query(self, iid, &IID_IShellFolder, ppv); }

static uint32_t folder_release(folder *self)
{
    if (--self->refs) return (uint32_t)self->refs;
    free(self->path);
    free(self);
    return 0;
}

static int32_t not_implemented(void) { return E_NOTIMPL; }
static int32_t no_interface(void *self, void *hwnd, ...) { return E_NOINTERFACE; }

#define SHCONTF_FOLDERS 0x20
#define SHCONTF_NONFOLDERS 0x40
#define SHCONTF_INCLUDEHIDDEN 0x80

static int32_t folder_enum(folder *self, void *hwnd, uint32_t flags, listing **out)
{
    *out = NULL;
    listing *l = calloc(1, sizeof(listing));
    l->vtbl = listing_vtbl;
    l->refs = 1;
    if (!self->path) {
        /* The desktop's one child: the file system's root, standing for This PC. */
        if (flags & SHCONTF_FOLDERS) { l->names = malloc(sizeof(char *)); l->names[l->count++] = strdup("/"); }
        *out = l;
        return S_OK;
    }
    DIR *dir = opendir(self->path);
    if (!dir) { free(l); return E_FAIL; }
    for (struct dirent *e; (e = readdir(dir));) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        if (e->d_name[0] == '.' && !(flags & SHCONTF_INCLUDEHIDDEN)) continue;
        char *path = malloc(strlen(self->path) + strlen(e->d_name) + 2);
        sprintf(path, strcmp(self->path, "/") ? "%s/%s" : "%s%s", self->path, e->d_name);
        struct stat st;
        int is_dir = stat(path, &st) == 0 && S_ISDIR(st.st_mode);
        free(path);
        if (!(flags & (is_dir ? SHCONTF_FOLDERS : SHCONTF_NONFOLDERS))) continue;
        l->names = realloc(l->names, (l->count + 1) * sizeof(char *));
        l->names[l->count++] = strdup(e->d_name);
    }
    closedir(dir);
    *out = l;
    return S_OK;
}

#define SFGAO_CANRENAME 0x10u
#define SFGAO_DROPTARGET 0x100u
#define SFGAO_LINK 0x10000u
#define SFGAO_STREAM 0x400000u
#define SFGAO_HIDDEN 0x80000u
#define SFGAO_FILESYSANCESTOR 0x10000000u
#define SFGAO_FOLDER 0x20000000u
#define SFGAO_FILESYSTEM 0x40000000u
#define SFGAO_HASSUBFOLDER 0x80000000u

static int has_subfolder(const char *path)
{
    DIR *dir = opendir(path);
    if (!dir) return 0;
    int found = 0;
    for (struct dirent *e; !found && (e = readdir(dir));) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char *child = malloc(strlen(path) + strlen(e->d_name) + 2);
        sprintf(child, "%s/%s", path, e->d_name);
        struct stat st;
        found = stat(child, &st) == 0 && S_ISDIR(st.st_mode);
        free(child);
    }
    closedir(dir);
    return found;
}

static int32_t folder_attributes(folder *self, uint32_t count, const uint8_t **pidls, uint32_t *inout)
{
    uint32_t asked = *inout, all = ~0u;
    for (uint32_t i = 0; i < count; i++) {
        char *path = child_path(self, pidls[i]);
        struct stat st, link;
        if (stat(path, &st) != 0) { free(path); return E_FILE_NOT_FOUND; }
        uint32_t got = SFGAO_FILESYSTEM;
        if (S_ISDIR(st.st_mode)) {
            got |= SFGAO_FOLDER | SFGAO_FILESYSANCESTOR | SFGAO_DROPTARGET;
            if ((asked & SFGAO_HASSUBFOLDER) && has_subfolder(path)) got |= SFGAO_HASSUBFOLDER;
        } else
            got |= SFGAO_STREAM;
        if (lstat(path, &link) == 0 && S_ISLNK(link.st_mode)) got |= SFGAO_LINK;
        char *name = name_of(pidls[i]);
        if (name[0] == '.') got |= SFGAO_HIDDEN;
        free(name);
        /* Renaming needs a writable parent. */
        char *slash = strrchr(path, '/');
        if (slash && slash != path) { *slash = 0; if (access(path, W_OK) == 0) got |= SFGAO_CANRENAME; }
        free(path);
        all &= got;
    }
    *inout = asked & all;
    return S_OK;
}

#define SHGDN_INFOLDER 1
#define SHGDN_FORPARSING 0x8000

/* STRRET as STRRET_WSTR (uType 0): the string follows at the union's place, 8 bytes in. */
static int32_t folder_display_name(folder *self, const uint8_t *relative, uint32_t flags, uint8_t *strret)
{
    char *text = (flags & SHGDN_FORPARSING) && !(flags & SHGDN_INFOLDER) ? child_path(self, relative) : name_of(relative);
    wchar16 *w = dup16(text);
    free(text);
    memset(strret, 0, 8);
    memcpy(strret + 8, &w, sizeof w);
    return S_OK;
}

static int32_t folder_set_name(folder *self, void *hwnd, const uint8_t *relative, const wchar16 *name, uint32_t flags, uint8_t **out)
{
    if (out) *out = NULL;
    if (!self->path) return E_INVALIDARG;
    char *from = child_path(self, relative), *leaf = to8(name, len16(name));
    uint8_t *id = item_of(leaf);
    char *to = child_path(self, id);
    int ok = strchr(leaf, '/') == NULL && access(to, F_OK) != 0 && rename(from, to) == 0;
    free(from); free(to); free(leaf);
    if (!ok) { free(id); return E_FAIL; }
    if (out) *out = id; else free(id);
    return S_OK;
}

static folder *folder_new(const char *path)
{
    folder *f = malloc(sizeof(folder));
    f->vtbl = folder_vtbl;
    f->refs = 1;
    f->path = path ? strdup(path) : NULL;
    return f;
}

static int32_t listing_query(listing *self, const guid *iid, void **ppv) { return com_query(self, iid, &IID_IEnumIDList, ppv); }

static uint32_t listing_release(listing *self)
{
    if (--self->refs) return (uint32_t)self->refs;
    for (size_t i = 0; i < self->count; i++) free(self->names[i]);
    free(self->names);
    free(self);
    return 0;
}

static int32_t listing_next(listing *self, uint32_t count, uint8_t **pidl, uint32_t *fetched)
{
    if (self->next >= self->count || count == 0) { if (fetched) *fetched = 0; *pidl = NULL; return S_FALSE; }
    *pidl = item_of(self->names[self->next++]);
    if (fetched) *fetched = 1;
    return S_OK;
}

__attribute__((constructor)) static void fill_vtables(void)
{
    void *f[] = {folder_query, com_addref, folder_release, not_implemented, folder_enum, not_implemented, not_implemented,
                 not_implemented, no_interface, folder_attributes, no_interface, folder_display_name, folder_set_name};
    memcpy(folder_vtbl, f, sizeof f);
    void *l[] = {listing_query, com_addref, listing_release, listing_next};
    memcpy(listing_vtbl, l, sizeof l);
}

static int32_t hand_out(folder *f, const guid *iid, void **ppv)
{
    int32_t hr = folder_query(f, iid, ppv);
    folder_release(f);
    return hr;
}

int32_t SHGetDesktopFolder(void **ppv) { *ppv = folder_new(NULL); return S_OK; }

int32_t SHBindToObject(void *psf, const uint8_t *pidl, void *bc, const guid *iid, void **ppv)
{
    *ppv = NULL;
    char *path = path_of(pidl);
    struct stat st;
    if (path && (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))) { free(path); return E_FILE_NOT_FOUND; }
    int32_t hr = hand_out(folder_new(path), iid, ppv);
    free(path);
    return hr;
}

int32_t SHBindToParent(const uint8_t *pidl, const guid *iid, void **ppv, const uint8_t **last)
{
    *ppv = NULL;
    if (last) *last = NULL;
    if (!pidl || !cb_at(pidl)) return E_INVALIDARG;
    uint32_t size = ILGetSize(pidl);
    uint8_t *parent = malloc(size);
    memcpy(parent, pidl, size);
    ILRemoveLastID(parent);
    char *path = path_of(parent);
    free(parent);
    int32_t hr = hand_out(folder_new(path), iid, ppv);
    free(path);
    if (hr == S_OK && last) *last = ILFindLastID((uint8_t *)pidl);
    return hr;
}

/* ---- shlwapi ---- */

int32_t StrRetToStrW(uint8_t *strret, const uint8_t *pidl, wchar16 **out)
{
    uint32_t type;
    memcpy(&type, strret, 4);
    *out = NULL;
    if (type != 0) return E_FAIL;
    memcpy(out, strret + 8, sizeof *out);
    memset(strret + 8, 0, sizeof *out);
    return *out ? S_OK : E_FAIL;
}

static wchar16 lower16(wchar16 c) { return c >= 'A' && c <= 'Z' ? c + 32 : c >= 0xC0 && c <= 0xDE && c != 0xD7 ? c + 32 : c; }
static int digit16(wchar16 c) { return c >= '0' && c <= '9'; }

/* Runs of digits compare as numbers, the rest case-insensitively: "file2" before "file10". */
int32_t StrCmpLogicalW(const wchar16 *a, const wchar16 *b)
{
    while (*a && *b) {
        if (digit16(*a) && digit16(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            size_t na = 0, nb = 0;
            while (digit16(a[na])) na++;
            while (digit16(b[nb])) nb++;
            if (na != nb) return na < nb ? -1 : 1;
            for (size_t i = 0; i < na; i++) if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
            a += na; b += nb;
            continue;
        }
        wchar16 x = lower16(*a), y = lower16(*b);
        if (x != y) return x < y ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}

int32_t SHAutoComplete(intptr_t window, uint32_t flags) { return E_NOTIMPL; }

/* ---- what the Shell has beyond the file system: not there ---- */

intptr_t SHGetFileInfoW(const void *pathOrPidl, uint32_t attributes, void *info, uint32_t size, uint32_t flags) { return 0; }
int32_t SHGetImageList(int32_t list, const guid *iid, void **ppv) { *ppv = NULL; return E_FAIL; }
int32_t SHCreateItemFromIDList(const uint8_t *pidl, const guid *iid, void **ppv) { *ppv = NULL; return E_NOINTERFACE; }
uint32_t SHChangeNotifyRegister(intptr_t window, int32_t sources, int32_t events, uint32_t message, int32_t count, const void *entries) { return 0; }
int32_t SHChangeNotifyDeregister(uint32_t id) { return 0; }
intptr_t SHChangeNotification_Lock(intptr_t change, uint32_t process, void **pidls, int32_t *event) { *pidls = NULL; *event = 0; return 0; }
int32_t SHChangeNotification_Unlock(intptr_t lock) { return 0; }
intptr_t ImageList_GetIcon(intptr_t list, int32_t index, uint32_t flags) { return 0; }

intptr_t CreatePopupMenu(void) { return 0; }
int32_t DestroyMenu(intptr_t menu) { return 0; }
int32_t GetMenuItemCount(intptr_t menu) { return -1; }
uint32_t GetMenuDefaultItem(intptr_t menu, uint32_t byPosition, uint32_t flags) { return 0xFFFFFFFFu; }
int32_t InsertMenuW(intptr_t menu, uint32_t position, uint32_t flags, uintptr_t id, const wchar16 *text) { return 0; }
int32_t TrackPopupMenuEx(intptr_t menu, uint32_t flags, int32_t x, int32_t y, intptr_t window, const void *params) { return 0; }
int32_t DestroyIcon(intptr_t icon) { return 0; }
int32_t GetObjectW(intptr_t object, int32_t size, void *buffer) { return 0; }
int32_t GetDIBits(intptr_t dc, intptr_t bitmap, uint32_t start, uint32_t lines, void *bits, void *info, uint32_t usage) { return 0; }
