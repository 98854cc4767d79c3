using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Lorledor.UI;
using Program.Tests.LorledorUI;
using Xunit;

namespace Program.Tests.Pdf;

/// <summary>
/// The PDF program's jobs through its real windows (under Xvfb). The WebView2 runtime is a host
/// Linux lacks, so every document takes the controls' own path for a missing runtime; the licence
/// check refuses here (no signed manifest, no licence), so the program runs view-only.
/// </summary>
[Collection("Lorledor.UI windows")]
public sealed class PdfWindowsTests
{
    private static readonly Type Program =
        Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Lorledor.Pdf.exe")).GetType("Lorledor.Pdf.Program", true)!;

    private static object? Call(Type type, object? target, string name, params object?[] args) =>
        type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.Invoke(target, args);

    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    /// <summary>
    /// Where awaits on the UI thread resume: Pump runs them. (Mono's WindowsFormsSynchronizationContext
    /// posts through one control made on whichever thread first made a context, not always this one.)
    /// </summary>
    private sealed class ResumeQueue : SynchronizationContext
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> Work = new();
        public override void Post(SendOrPostCallback d, object? state) => Work.Enqueue((d, state));
    }

    private static readonly ResumeQueue Resumes = new();

    /// <summary>Runs the UI thread's messages and resumed awaits until the condition holds; message boxes shown meanwhile are answered.</summary>
    private static void Pump(Func<bool> until, int seconds = 20)
    {
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageForm").ToList()) box.Close();
        };
        answer.Start();
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until() && DateTime.UtcNow < end)
        {
            Application.DoEvents();
            while (Resumes.Work.TryDequeue(out var work)) work.Item1(work.Item2);
            Thread.Sleep(10);
        }
        Assert.True(until(), "timed out");
    }

    private static string MadePdf()
    {
        // A small PDF of our own: one page with one line of text.
        var path = Path.Combine(Path.GetTempPath(), "pdf-tests-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllText(path, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj 2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj 3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
        return path;
    }

    [Fact]
    public void AViewerWindowShowsItsRibbonPanelsAndTab_AndAFileMeetsTheMissingRuntime()
    {
        UiThread.Run(() =>
        {
            using var form = new StratumPdfForm();
            form.Show();
            Assert.NotEmpty(form.Ribbon.Pages);
            Assert.NotNull(form.Commands);
            Assert.Equal(["Pages", "Layers", "Comments", "Bookmarks"], new[] { form.PagesPanel, form.LayersPanel, form.CommentsPanel, form.BookmarksPanel }.Select(p => p.TabText));
            Assert.StartsWith("Files", form.FilesPanel.TabText);
            Assert.Single(form.Documents);

            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Resumes);
            Task<string?> open = form.OpenAsync(MadePdf());
            try { Pump(() => open.IsCompleted); } finally { SynchronizationContext.SetSynchronizationContext(context); }
            Assert.StartsWith("Failed to create WebView2", open.Result);
            // The starter tab is reused, not dropped, and shows why nothing opened.
            Assert.Single(form.Documents);
            Assert.Equal(open.Result, form.Pdf.Problem);
            form.Close();
        });
    }

    [Fact]
    public void AChoiceClosedWithoutAButton_CountsAsCancel()
    {
        UiThread.Run(() =>
        {
            using var close = new System.Windows.Forms.Timer { Interval = 50 };
            close.Tick += (_, _) =>
            {
                var ask = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (ask is null) return;
                close.Stop();
                ask.Close();
            };
            close.Start();
            var choose = typeof(StratumPdf).Assembly.GetType("Lorledor.UI.StratumPdfAsk", true)!;
            Assert.Equal(-1, Call(choose, null, "Choose", null, "Export as CSV", "The PDF has 3 pages.", new[] { "All 3 pages", "This page only" }));
        });
    }

    [Fact]
    public void LayerProperties_WithOneLabelInTwoSections_KeepEachEditorOnItsOwnRow()
    {
        UiThread.Run(() =>
        {
            using var panel = new StratumPdfLayersPanel();
            var model = typeof(StratumPdfLayersPanel).GetField("model", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var build = typeof(StratumPdfLayersPanel).GetMethod("BuildProps", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // The viewer's pane as it reads it: a text row named Colour in each of two sections.
            object Pane(string fill, string line) => JsonSerializer.Deserialize(
                $$$"""{"Props":{"Sections":[{"Title":"Fill","Rows":[{"Label":"Colour","Kind":"","Action":"{{{fill}}}"}]},{"Title":"Line","Rows":[{"Label":"Colour","Kind":"","Action":"{{{line}}}"}]}]}}""",
                model.FieldType)!;
            model.SetValue(panel, Pane("fill", "line"));
            build.Invoke(panel, null);
            // The same rows again with new actions keep the editors and point them at the new rows.
            model.SetValue(panel, Pane("fill2", "line2"));
            build.Invoke(panel, null);
            var editors = Descendants(panel).OfType<StratumTextBox>().Where(t => t.Tag != null);
            Assert.Equal(["fill2", "line2"], editors.Select(t => (string)t.Tag!.GetType().GetProperty("Action")!.GetValue(t.Tag)!));
        });
    }

    [Fact]
    public void ACompareWindowOpens_AndItsPairMeetsTheMissingRuntime()
    {
        UiThread.Run(() =>
        {
            using var form = new StratumPdfCompareForm();
            form.Show();
            Assert.NotEmpty(form.Ribbon.Pages);
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Resumes);
            Task<string?> open = form.OpenAsync(MadePdf(), MadePdf());
            try { Pump(() => open.IsCompleted); } finally { SynchronizationContext.SetSynchronizationContext(context); }
            Assert.StartsWith("PDF integration could not start.", open.Result);
            form.Close();
        });
    }

    [Fact]
    public void TheFirstStartTakesAnotherStartsFilesOverThePipe()
    {
        UiThread.Run(() =>
        {
            var windows = Activator.CreateInstance(Program.GetNestedType("Windows", BindingFlags.NonPublic)!, true)!;
            Call(Program, null, "StartListening", windows);
            var file = MadePdf();
            // A later start's side, as HandOff writes it: one file a line, a blank line, then the
            // acknowledgement read back. (HandOff's own server name is in the hidden string table,
            // empty here, so this client names the local machine.)
            var pipeName = (string)Program.GetProperty("PipeName", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            var reply = Task.Run(() =>
            {
                using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.InOut);
                pipe.Connect(10_000);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine(file);
                writer.WriteLine();
                return new StreamReader(pipe).ReadLine();
            });
            var forms = Field<List<StratumPdfForm>>(windows, "forms");
            Pump(() => reply.IsCompleted && forms.Count == 1);
            Assert.NotNull(reply.Result);
            Assert.Single(forms);
            forms[0].Close();
        });
    }

    [Fact]
    public void WithoutALicenceADocumentIsViewOnly_AndALockedCommandAsksForTheLicence()
    {
        UiThread.Run(() =>
        {
            // As the program's Main starts it: the product's name comes from the hidden table.
            var product = (string)Program.Assembly.GetType("Module", true)!.GetMethod("ʘ", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [6])!;
            StratumLicensing.Start(product, null, true);
            Assert.False(StratumLicensing.Full);
            var windows = Activator.CreateInstance(Program.GetNestedType("Windows", BindingFlags.NonPublic)!, true)!;
            Call(windows.GetType(), windows, "Open", new object[] { Array.Empty<string>() });
            var form = Field<List<StratumPdfForm>>(windows, "forms").Single();
            Assert.True(form.Pdf.ViewOnly);
            form.Pdf.PerformCommand("saveas");
            Pump(() => Application.OpenForms.OfType<StratumLicenceDialog>().Any());
            foreach (var dialog in Application.OpenForms.OfType<StratumLicenceDialog>().ToList()) dialog.Close();
            form.Close();
        });
    }

    [Fact]
    public void TheHeadlessCompareRefusedByTheLicenceExitsWithOne_AndWritesItsSummary()
    {
        var output = Path.Combine(Path.GetTempPath(), "pdf-tests-" + Guid.NewGuid().ToString("N") + "-changes.pdf");
        var code = (int)Call(Program, null, "CompareRun", MadePdf(), MadePdf(), output, false)!;
        Assert.Equal(1, code);
        // The summary goes to the output path plus a suffix from the hidden string table (empty).
        using var summary = JsonDocument.Parse(File.ReadAllText(output));
        Assert.Equal(output, summary.RootElement.GetProperty("output").GetString());
        Assert.True(summary.RootElement.TryGetProperty("error", out _));
        Assert.False(summary.RootElement.TryGetProperty("summary", out _));
    }

    private static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));
}
