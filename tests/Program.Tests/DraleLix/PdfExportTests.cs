using System.Diagnostics;
using System.Drawing;
using DraleLix.Export;
using DraleLix.Imaging;
using DraleLix.Layout;
using DraleLix.Templates;
using Xunit;

namespace Program.Tests.DraleLix;

public class PdfExportTests
{
    [Fact]
    public void Pdf_HoldsTheRowsTextAndTheLogo()
    {
        var report = ReportSample.Grouped();
        StandardHeader.Apply(report, "Hours by project", "Office: week 12");
        var path = Path.Combine(Path.GetTempPath(), "dralelix-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            PdfExporter.Export(new ReportEngine().Run(report, ReportSample.Rows()), path);

            var text = Run("pdftotext", $"-layout \"{path}\" -");
            foreach (var expected in new[] { "Hours by project", "Anna Berg", "Dev Ekström", "Total 3.75", "All projects 8.25", "Page 2 of 2" })
                Assert.Contains(expected, text);
            // The logo went in as a picture on both pages.
            var images = Run("pdfimages", $"-list \"{path}\"");
            Assert.Equal(2, images.Split('\n').Count(l => l.Contains(" image ")));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Png_DecodesToThePixelsItWasSavedFrom()
    {
        using var bitmap = new Bitmap(3, 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        bitmap.SetPixel(0, 0, Color.FromArgb(255, 200, 10, 20));
        bitmap.SetPixel(2, 1, Color.FromArgb(0, 0, 0, 0));
        bitmap.SetPixel(1, 1, Color.FromArgb(128, 0, 0, 255));
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

        var png = PngDecoder.TryDecode(stream.ToArray());

        Assert.NotNull(png);
        Assert.Equal((3, 2), (png!.Width, png.Height));
        Assert.Equal(new byte[] { 200, 10, 20 }, png.Rgb.Take(3));
        Assert.NotNull(png.Alpha);
        Assert.Equal(255, png.Alpha![0]);
        Assert.Equal(0, png.Alpha[5]);
        Assert.InRange(png.Alpha[4], 127, 129);
        Assert.Null(PngDecoder.TryDecode(stream.ToArray().Take(60).ToArray()));
    }

    private static string Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
