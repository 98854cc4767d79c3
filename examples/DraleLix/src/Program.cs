using System.Globalization;
using System.Text;
using DraleLix.Data;
using DraleLix.Export;
using DraleLix.Layout;
using DraleLix.Model;
using DraleLix.Serialization;
using DraleLix.Templates;
using DraleLix.WinForms;

namespace DraleLix.Example;

/// <summary>
/// Runs a report over the rows of a CSV file and writes it as PDF:
/// DraleLix.Example ROWS.csv [REPORT.srpt] [OUT.pdf]. Without a report file it builds a plain
/// one: the standard header, one column per CSV column, and the row count at the end.
/// --view shows the report in the viewer instead; --design opens the report file (the plain one,
/// written beside the CSV, when none is named) in the designer, with the rows as its data.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var csv = args.FirstOrDefault(a => a.EndsWith(".csv", StringComparison.OrdinalIgnoreCase));
        if (csv == null)
        {
            Console.Error.WriteLine("Usage: DraleLix.Example ROWS.csv [REPORT.srpt] [OUT.pdf | --view | --design]");
            return 2;
        }
        var reportFile = args.FirstOrDefault(ReportSerializer.IsReportFile);
        var output = args.FirstOrDefault(a => a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) ?? Path.ChangeExtension(csv, ".pdf");

        var data = ReadCsv(csv);
        if (args.Contains("--design"))
        {
            reportFile ??= Path.ChangeExtension(csv, ".srpt");
            if (!File.Exists(reportFile)) ReportSerializer.Save(Build(Path.GetFileNameWithoutExtension(csv), data.Fields), reportFile);
            using var designer = new ReportDesignerForm { DataSource = data };
            designer.OpenFile(reportFile);
            designer.ShowDialog();
            return 0;
        }
        var report = reportFile != null ? ReportSerializer.Load(reportFile) : Build(Path.GetFileNameWithoutExtension(csv), data.Fields);
        if (args.Contains("--view"))
        {
            ReportViewerForm.ShowReport(report, data);
            return 0;
        }
        var document = new ReportEngine().Run(report, data);
        PdfExporter.Export(document, output);
        Console.WriteLine($"{data.Rows.Count} rows, {document.Pages.Count} page(s): {output}");
        return 0;
    }

    /// <summary>A header line of field names, then rows; a value that reads as a number becomes one.</summary>
    private static ReportDataSource ReadCsv(string path)
    {
        var lines = ParseCsv(File.ReadAllText(path));
        var names = lines.Count > 0 ? lines[0] : [];
        var rows = new List<IReportRow>();
        foreach (var line in lines.Skip(1))
        {
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < names.Count; i++)
            {
                var text = i < line.Count ? line[i] : "";
                values[names[i]] = decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : text;
            }
            rows.Add(new CsvRow(values));
        }
        var fields = names.Select(n => new ReportField(n, rows.All(r => r.GetValue(n) is decimal) && rows.Count > 0 ? "Decimal" : "String")).ToList();
        return new ReportDataSource(rows, fields);
    }

    private sealed class CsvRow(Dictionary<string, object?> values) : IReportRow
    {
        public object? GetValue(string field) => values.TryGetValue(field, out var value) ? value : null;
    }

    /// <summary>Comma-separated fields; a quoted field may hold commas, line breaks and doubled quotes.</summary>
    private static List<List<string>> ParseCsv(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { record.Add(field.ToString()); field.Clear(); }
            else if (c is '\n' or '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                record.Add(field.ToString()); field.Clear();
                if (record.Count > 1 || record[0].Length > 0) records.Add(record);
                record = [];
            }
            else field.Append(c);
        }
        record.Add(field.ToString());
        if (record.Count > 1 || record[0].Length > 0) records.Add(record);
        return records;
    }

    /// <summary>The plain report: column captions under the logo, a row per record, and the count.</summary>
    private static ReportDefinition Build(string title, IReadOnlyList<ReportField> fields)
    {
        var report = new ReportDefinition { Name = title };
        report.PageHeader.Height = 0;
        StandardHeader.Apply(report, title);
        var width = report.Page.PrintableWidth / Math.Max(1, fields.Count);
        var top = report.PageHeader.Height;
        for (var i = 0; i < fields.Count; i++)
        {
            var number = fields[i].TypeName == "Decimal";
            var align = number ? HorizontalAlign.Right : HorizontalAlign.Left;
            report.PageHeader.Elements.Add(new TextElement
            {
                Name = "head" + (i + 1), Text = fields[i].Name, X = i * width, Y = top, Width = width, Height = 18,
                Font = new FontSpec(FontFamilyKind.Sans, 9f, bold: true), HorizontalAlign = align,
                Borders = BorderSides.Bottom,
            });
            report.Detail.Elements.Add(new TextElement
            {
                Name = "cell" + (i + 1), Text = "{[" + fields[i].Name + "]}", X = i * width, Width = width, Height = 16,
                HorizontalAlign = align, CanGrow = true,
            });
        }
        report.PageHeader.Height = top + 22;
        report.Detail.Height = 16;
        report.ReportHeader.Visible = false;
        report.ReportFooter.Elements.Add(new TextElement
        {
            Name = "count", Text = "{Count()} rows", Y = 6, Width = report.Page.PrintableWidth, Height = 16,
            Font = new FontSpec(FontFamilyKind.Sans, 9f, italic: true),
        });
        report.Fields.AddRange(fields);
        return report;
    }
}
