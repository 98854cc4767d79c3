namespace System.Windows.Forms;

/// <summary>HighDpiMode, as .NET Core's WinForms has it; net48 lacks it.</summary>
public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

/// <summary>Application.SetHighDpiMode, as .NET Core's WinForms has it. On .NET Framework a
/// program's DPI awareness comes from its manifest or app.config, not from a call, so this one
/// changes nothing and says so (false), as .NET Core does when the mode can't be set.</summary>
public static class HighDpiExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
