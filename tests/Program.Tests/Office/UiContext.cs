using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Program.Tests.Office;

/// <summary>
/// Under Mono every WindowsFormsSynchronizationContext posts through one control, made on the
/// thread that first needs one. Tests that make controls on their own threads, in parallel, could
/// take it, and then no await of a window on the UI thread (the Office's loads) comes back. So it
/// is made on the one UI thread as the tests are loaded, before any of them runs.
/// </summary>
static class UiContext
{
    [ModuleInitializer]
    internal static void OnTheUiThread()
    {
        // Without a display there are no windows to wait for; the window tests say so themselves.
        try { LorledorUI.UiThread.Run(() => _ = new WindowsFormsSynchronizationContext()); }
        catch (Exception) { }
    }
}
