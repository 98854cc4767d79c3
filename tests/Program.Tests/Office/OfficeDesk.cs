using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Lorledor.UI;
using Pelvaza.TimeManagement;
using Program.Tests.Core;
using TimeOffice = Program.Tests.TimeServer.Office;

namespace Program.Tests.Office;

/// <summary>
/// An office in the time server stand-in with two people who sent a week of two lines each on
/// P-100, and an Office folder joined to it as the administrator, who approves P-100.
/// </summary>
sealed class OfficeDesk : IDisposable
{
    public TimeOffice Server { get; } = new();
    public TempFolder Folder { get; } = new();
    public ServerClient Admin { get; }
    public ServerLink Link { get; }

    public OfficeDesk()
    {
        var (admin, joined) = Server.AdminAsync().GetAwaiter().GetResult();
        Admin = admin;
        admin.SaveSettingsAsync([new ServerApplication("acad", "AutoCAD", 2)], ["dwg"], 60, 300, ["Drawing", "Checking"], false).GetAwaiter().GetResult();
        foreach (var name in new[] { "Ann", "Ben" })
        {
            var person = Server.PersonAsync(admin, name).GetAwaiter().GetResult();
            person.SendWeekAsync(TimeOffice.Week(name.ToUpperInvariant() + "-PC", 7200, TimeOffice.Booking(1.75m), TimeOffice.Booking(0.5m, "Checking")))
                  .GetAwaiter().GetResult();
        }
        Link = ServerLink.From(Server.Url, joined);
        Link.Save(Folder.Path);
    }

    public static DateOnly Monday => TimeOffice.Monday;

    public void Dispose()
    {
        Server.Dispose();
        Folder.Dispose();
    }

    // ----- The window, as a person uses it

    public static T Get<T>(object owner, string field)
        => (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    public static object? Call(object owner, string method, params object[] args)
        => owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(owner, args);

    /// <summary>The Office's own classes are internal to its program; the tests reach them by name.</summary>
    public static Type Type(string name) => System.Reflection.Assembly.Load("Pelvaza.TimeManagement.Office").GetType("Pelvaza.TimeManagement.Office." + name, true)!;

    public static object? Static(string type, string member, params object[] args)
        => Type(type).GetMethod(member, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(null, args)
           ?? Type(type).GetProperty(member, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null);

    /// <summary>Keeps the window's messages going until <paramref name="done"/> holds.</summary>
    public static void Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("The window did not get there in time.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>The ribbon button whose text starts with <paramref name="text"/>, on the page shown.</summary>
    public static StratumRibbonItem Button(StratumRibbonForm form, string text)
        => form.Ribbon.SelectedPage.Groups.Cast<StratumRibbonGroup>().SelectMany(g => g.Items.Cast<StratumRibbonItem>())
               .First(b => b.Text.StartsWith(text, StringComparison.Ordinal));

    public static void Page(StratumRibbonForm form, string name)
        => form.Ribbon.SelectedPage = form.Ribbon.Pages.Cast<StratumRibbonPage>().Single(p => p.Text == name);

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static void Press(Form form, string text) => All(form).OfType<Button>().First(b => b.Text == text).PerformClick();

    /// <summary>Opens the Office's window on this folder and waits until it has loaded the office.</summary>
    public StratumRibbonForm Open()
    {
        var form = (StratumRibbonForm)Activator.CreateInstance(Type("OfficeForm"), Link, Folder.Path);
        form.Show();
        Until(() => Get<ServerConfig?>(form, "_me") is not null && Get<Lorledor.UI.Grid.StratumGrid>(form, "_export").DataSource is not null);
        return form;
    }

    /// <summary>Runs the Office program itself with these switches; its exit code and what it printed.</summary>
    public (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono", $"\"{Type("OfficeForm").Assembly.Location}\" --folder \"{Folder.Path}\" " + string.Join(" ", args.Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // The saved report designs go under the data folder, kept apart from this user's own.
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Folder.Path, "data");
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}

/// <summary>
/// Answers the modal windows that come up while a test runs, in order, as a person would; the
/// controls-licence notice is answered with its OK whenever it shows.
/// </summary>
sealed class Answers : IDisposable
{
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    readonly Queue<Func<Form, bool>> _next = new();
    public List<string> Seen { get; } = [];

    public Answers()
    {
        _timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (form is null) return;
            if (form is StratumControlsLicenceNotice) { OfficeDesk.Press(form, "OK"); return; }
            // An answer that returns false is not done yet (its window is still getting ready).
            if (_next.Count > 0 && _next.Peek()(form)) { Seen.Add(form.Text); _next.Dequeue(); }
        };
        _timer.Start();
    }

    public Answers Then(Func<Form, bool> answer) { _next.Enqueue(answer); return this; }

    public Answers Then(Action<Form> answer) => Then(f => { answer(f); return true; });

    public bool Done => _next.Count == 0;

    public void Dispose() => _timer.Dispose();
}
