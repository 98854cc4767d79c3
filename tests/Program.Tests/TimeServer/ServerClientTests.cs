using Pelvaza.TimeManagement;
using Xunit;

namespace Program.Tests.TimeServer;

/// <summary>The jobs of 006's ServerClient, against the time server stand-in.</summary>
public sealed class ServerClientTests
{
    [Fact]
    public async Task Join_TakesTheCodeOnceAndSaysWhyNot()
    {
        using var office = new Office();
        var joined = await ServerClient.JoinAsync(office.Url + "/", office.FirstCode, "OFFICE-PC", "office");
        Assert.Equal(("Administrator", "Our office"), (joined.Person, joined.Office));
        Assert.NotEmpty(joined.Token);

        // A used code is refused, with the server's own words as the message.
        var again = await Assert.ThrowsAsync<ServerException>(() => ServerClient.JoinAsync(office.Url, office.FirstCode, "OTHER-PC", "recorder"));
        Assert.Equal(403, again.Status);
        Assert.Contains("Ask your office for a new one", again.Message);
    }

    [Fact]
    public async Task Config_FollowsTheRulesAndProjectsTheOfficeSaves()
    {
        using var office = new Office();
        var (admin, me) = await office.AdminAsync();
        await admin.SaveSettingsAsync([new ServerApplication("acad", "AutoCAD", 3)], ["dwg"], 30, 300, ["Drawing", "Checking"], measureOnly: true);
        // Renaming the project from the screens that are not about approvers keeps its approver.
        await admin.SaveProjectKeepingApproversAsync("P-100", "Bridge deck", true);

        var config = await admin.ConfigAsync();
        Assert.Equal(["P-100"], config.Person.Approves);
        Assert.Equal("Bridge deck", Assert.Single(config.Projects).Name);
        Assert.Equal(new ServerApplication("acad", "AutoCAD", 3), Assert.Single(config.Applications));
        Assert.Equal((30, 300, true), (config.MinVisitSeconds, config.IdleSeconds, config.MeasureOnly));
        Assert.Equal(["Drawing", "Checking"], config.Tasks);
        Assert.Equal(me.Person, Assert.Single(Assert.Single(await admin.ProjectsAsync()).Approvers).Name);
    }

    [Fact]
    public async Task SentWeek_IsReadBackLineByBooking()
    {
        using var office = new Office();
        var (admin, _) = await office.AdminAsync();
        var ann = await office.PersonAsync(admin);
        var booking = Office.Booking(1.75m);

        var sent = await ann.SendWeekAsync(Office.Week("ANN-PC", 7200, booking));
        Assert.Equal(booking.Id, Guid.Parse(Assert.Single(sent.Lines).Id));

        var status = await ann.WeekAsync(Office.Monday, "ANN-PC");
        Assert.True(status.Sent);
        Assert.Equal((booking.Id.ToString(), "pending"), (Assert.Single(status.Lines).Id, status.Lines[0].Status));
        // The same week from another computer was never sent.
        Assert.False((await ann.WeekAsync(Office.Monday, "ANN LAPTOP & CO")).Sent);
    }

    [Fact]
    public async Task Approvals_AreListedApprovedAndReturned()
    {
        using var office = new Office();
        var (admin, _) = await office.AdminAsync();
        var ann = await office.PersonAsync(admin);
        Booking drawing = Office.Booking(1.75m), checking = Office.Booking(0.5m, "Checking");
        await ann.SendWeekAsync(Office.Week("ANN-PC", 7200, drawing, checking));

        var pending = await admin.LinesAsync("pending");
        Assert.Equal(2, pending.Count);
        var line = pending.Single(l => l.BookingId == drawing.Id.ToString());
        Assert.Equal(("Ann", "Bridge", 6000, 7200, 2.25), (line.Person, line.ProjectName, line.Measured, line.DayMeasured, line.DayBooked));

        await admin.DecideAsync(pending.Select(l => new Decision(l.PersonId, l.Computer, l.Week, l.BookingId,
                                                                 l.Task == "Drawing", l.Task == "Drawing" ? "" : "Not on this drawing", l.Revision)));
        Assert.Empty(await admin.LinesAsync("pending"));
        Assert.Equal(drawing.Id.ToString(), Assert.Single(await admin.LinesAsync("approved", Office.Monday, Office.Monday)).BookingId);
        var returned = Assert.Single(await admin.LinesAsync("returned"));
        Assert.Equal(("Not on this drawing", "Administrator"), (returned.Reason, returned.DecidedBy));

        // Ann sees the office's decisions on her own week.
        var status = (await ann.WeekAsync(Office.Monday, "ANN-PC")).Lines.ToDictionary(l => Guid.Parse(l.Id), l => l.Status);
        Assert.Equal(("approved", "returned"), (status[drawing.Id], status[checking.Id]));
    }

    [Fact]
    public async Task Resend_WithLessMeasuredIsShrunkAndOutdatesTheLoadedLines()
    {
        using var office = new Office();
        var (admin, _) = await office.AdminAsync();
        var ann = await office.PersonAsync(admin);
        var booking = Office.Booking(1.75m);
        await ann.SendWeekAsync(Office.Week("ANN-PC", 7200, booking));
        var loaded = Assert.Single(await admin.LinesAsync("pending"));

        var again = await ann.SendWeekAsync(Office.Week("ANN-PC", 3600, booking));
        Assert.True(again.Shrank);
        Assert.True(Assert.Single(await admin.LinesAsync("pending")).Shrank);
        // A decision on the line as it was loaded before the resend is refused, and nothing is decided.
        var stale = await Assert.ThrowsAsync<ServerException>(() => admin.DecideAsync(
            [new Decision(loaded.PersonId, loaded.Computer, loaded.Week, loaded.BookingId, true, "", loaded.Revision)]));
        Assert.Equal(409, stale.Status);
        Assert.Empty(await admin.LinesAsync("approved"));
    }

    [Fact]
    public async Task MeasuredReport_GivesProgramsOrDocuments()
    {
        using var office = new Office();
        var (admin, _) = await office.AdminAsync();
        var ann = await office.PersonAsync(admin);
        await ann.SendWeekAsync(Office.Week("ANN-PC", 7200, Office.Booking(1.75m)));

        var programs = Assert.Single(await admin.MeasuredAsync(Office.Monday, Office.Monday.AddDays(6)));
        Assert.Equal(("Ann", "acad", 7200, @"OFFICE\ann", ""), (programs.Person, programs.Process, programs.Seconds, programs.WindowsAccount, programs.Document));
        Assert.Equal(TimeSpan.FromSeconds(7200), ServerClient.Moment(programs.Last) - ServerClient.Moment(programs.First));
        var documents = Assert.Single(await admin.MeasuredAsync(Office.Monday, Office.Monday, documents: true));
        Assert.Equal(("GE-01.dwg", 6000), (documents.Document, documents.Seconds));
        Assert.Empty(await admin.MeasuredAsync(Office.Monday.AddDays(7), Office.Monday.AddDays(13)));
    }

    [Fact]
    public async Task People_AreChangedAndGivenNewCodes()
    {
        using var office = new Office();
        var (admin, _) = await office.AdminAsync();
        var ann = await office.PersonAsync(admin);
        var row = (await admin.PeopleAsync()).Single(p => p.Name == "Ann");
        Assert.Equal((1, true), (row.Devices, ServerClient.Moment(row.LastSeen!) is not null));

        // Someone who is not an administrator is refused the office's people.
        Assert.Equal(403, (await Assert.ThrowsAsync<ServerException>(() => ann.PeopleAsync())).Status);
        // Made inactive, her computer is no longer known: 401 means "join again".
        await admin.ChangePersonAsync(row.Id, "Ann Smith", row.WindowsAccount, false, true, false);
        Assert.Equal(401, (await Assert.ThrowsAsync<ServerException>(() => ann.ConfigAsync())).Status);

        await admin.ChangePersonAsync(row.Id, "Ann Smith", row.WindowsAccount, false, true, true);
        var code = await admin.NewCodeAsync(row.Id);
        var joined = await ServerClient.JoinAsync(office.Url, code.Code.Replace("-", "").ToLowerInvariant(), "ANN-LAPTOP", "recorder");
        Assert.Equal("Ann Smith", (await new ServerClient(office.Url, joined.Token).ConfigAsync()).Person.Name);
    }
}
