using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace System;

/// <summary>Single-precision maths, as .NET Core has it; net48 lacks it.</summary>
public static class MathF
{
    public static float Abs(float x) => Math.Abs(x);
    public static float Ceiling(float x) => (float)Math.Ceiling(x);
    public static float Exp(float x) => (float)Math.Exp(x);
    public static float Round(float x) => (float)Math.Round(x);
    public static float Sqrt(float x) => (float)Math.Sqrt(x);
}

/// <summary>Environment.TickCount64, as .NET Core has it.</summary>
public static class EnvironmentCompat
{
    extension(Environment)
    {
        /// <summary>Milliseconds since the system started (Stopwatch-based, so it does not wrap after 24.9 days).</summary>
        public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
    }
}

/// <summary>Members of Windows Forms and System.Drawing that .NET Core has and net48 lacks.</summary>
public static class FormsCompat
{
    private static readonly ConditionalWeakTable<TextBox, string> placeholders = new();

    extension(TextBox box)
    {
        /// <summary>The grey hint shown while the box is empty (EM_SETCUEBANNER; Mono draws none).</summary>
        public string PlaceholderText
        {
            get => placeholders.TryGetValue(box, out var text) ? text : string.Empty;
            set
            {
                placeholders.Remove(box);
                placeholders.Add(box, value ?? string.Empty);
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    if (box.IsHandleCreated) SendMessage(box.Handle, 0x1501, (IntPtr)1, value ?? string.Empty);
                    else box.HandleCreated += (_, _) => SendMessage(box.Handle, 0x1501, (IntPtr)1, box.PlaceholderText);
                }
            }
        }
    }

    extension(Icon)
    {
        /// <summary>The icon of a file at about the asked size; null when the file has none.</summary>
        public static Icon? ExtractIcon(string filePath, int id, int size)
        {
            using var icon = Icon.ExtractAssociatedIcon(filePath);
            return icon is null ? null : new Icon(icon, size, size);
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>.NET Core's Vista-style dialog puts the description in the title; net48's shows it above the folders, so nothing changes.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Application)
    {
        /// <summary>net48 takes its DPI awareness from the program's manifest or app.config, and Mono scales nothing: not set here.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}

/// <summary>.NET Core's DPI modes, for Application.SetHighDpiMode above.</summary>
public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

/// <summary>
/// The display scale of a control. Mono's Windows Forms lacks Control.DeviceDpi and
/// LogicalToDeviceUnits although the reference assemblies show them (a call throws
/// MissingMethodException), so their call sites go through here: under Mono the screen's DPI.
/// </summary>
public static class Dpi
{
    public static bool IsMono { get; } = Type.GetType("Mono.Runtime") != null;

    private static readonly Lazy<int> screen = new(() => { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)g.DpiX; });

    /// <summary>Control.DeviceDpi.</summary>
    public static int Of(Control control) => IsMono ? screen.Value : DeviceDpiOf(control);

    /// <summary>Control.LogicalToDeviceUnits: <paramref name="value"/> pixels at 96 DPI, scaled to the control's DPI.</summary>
    public static int Units(Control control, int value) => IsMono ? (int)Math.Round(value * screen.Value / 96.0) : UnitsOf(control, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DeviceDpiOf(Control control) => control.DeviceDpi;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int UnitsOf(Control control, int value) => control.LogicalToDeviceUnits(value);
}
