using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Pelvaza.TimeManagement;
using OfficeServer = global::TimeServer.Server;

namespace Program.Tests.TimeServer;

/// <summary>
/// The time server stand-in, started on a free port of this machine with a new data folder; the
/// first administrator's code is read from what it prints, as the README says.
/// </summary>
sealed class Office : IDisposable
{
    public string Url { get; }
    public string FirstCode { get; }
    readonly string _folder = Path.Combine(Path.GetTempPath(), "timeserver-" + Guid.NewGuid().ToString("N"));
    readonly OfficeServer _server;

    public Office()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var printed = new StringWriter();
        _server = OfficeServer.Start(Url, _folder, printed);
        FirstCode = Regex.Match(printed.ToString(), @"join code: (\S+)").Groups[1].Value;
    }

    public static readonly DateOnly Monday = new(2026, 12, 14);

    /// <summary>The first administrator, joined from the Office program, and approving P-100.</summary>
    public async Task<(ServerClient Client, JoinResult Joined)> AdminAsync()
    {
        var joined = await ServerClient.JoinAsync(Url, FirstCode, "OFFICE-PC", "office");
        var admin = new ServerClient(Url, joined.Token);
        await admin.SaveProjectAsync("P-100", "Bridge", true, [joined.PersonId]);
        return (admin, joined);
    }

    /// <summary>Someone the administrator adds, joined from the Recorder with the code they got.</summary>
    public async Task<ServerClient> PersonAsync(ServerClient admin, string name = "Ann")
    {
        var added = await admin.AddPersonAsync(name, @"OFFICE\" + name.ToLowerInvariant(), false, true);
        var joined = await ServerClient.JoinAsync(Url, added.Code!, name.ToUpperInvariant() + "-PC", "recorder");
        return new ServerClient(Url, joined.Token);
    }

    /// <summary>A week as TimesheetStore.Build makes it: bookings, and two hours measured on Monday, 100 minutes of it on GE-01.dwg.</summary>
    public static SentTimesheet Week(string computer, int measured, params Booking[] bookings)
    {
        var at = Monday.ToDateTime(new TimeOnly(9, 0));
        return new SentTimesheet
        {
            Person = @"OFFICE\ann", Computer = computer, Week = Monday, SentAt = DateTimeOffset.Now,
            Bookings = [.. bookings], Projects = [new Project { Number = "P-100", Name = "Bridge" }],
            Measured =
            [
                new DayTotals
                {
                    Day = Monday,
                    Applications = [new DayLine { Process = "acad", Application = "AutoCAD", Seconds = measured, First = at, Last = at.AddSeconds(measured) }],
                    Documents = [new DayLine { Process = "acad", Application = "AutoCAD", Document = "GE-01.dwg", Seconds = 6000, First = at, Last = at.AddSeconds(6000) }]
                }
            ]
        };
    }

    public static Booking Booking(decimal hours, string task = "Drawing")
        => new() { Day = Monday, Project = "P-100", Task = task, Document = "GE-01.dwg", Hours = hours, Application = "AutoCAD" };

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, true);
    }
}
