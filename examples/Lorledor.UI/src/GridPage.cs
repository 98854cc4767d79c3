using System.Data;
using Lorledor.UI.Grid;

namespace Lorledor.UI.Example;

/// <summary>The grid page: a week's hours in a StratumGrid, and a small workbook in a StratumSheet.</summary>
internal sealed partial class ExampleForm
{
    private void BuildGrid(StratumRibbonPage page)
    {
        var area = Holder(page);
        var hours = new DataTable();
        hours.Columns.Add("Day", typeof(DateTime));
        hours.Columns.Add("Project", typeof(string));
        hours.Columns.Add("Task", typeof(string));
        hours.Columns.Add("Hours", typeof(decimal));
        var monday = new DateTime(2026, 5, 18);
        foreach (var (day, project, task, spent) in new[]
        {
            (0, "Bridge", "Survey", 6.5m), (0, "Harbour", "Drawing", 1.5m), (1, "Bridge", "Checking", 8m),
            (2, "Harbour", "Drawing", 4m), (2, "Bridge", "Drawing", 3.5m), (3, "Harbour", "Meeting", 2m),
            (3, "Bridge", "Survey", 7m), (4, "Harbour", "Checking", 5m),
        })
            hours.Rows.Add(monday.AddDays(day), project, task, spent);

        // Headers sort, the row under them filters (">5" on Hours), the Hours cells are edited and
        // their total is in the footer; long days are shown in bold.
        var grid = new StratumGrid { Bounds = new Rectangle(12, 12, 560, 320), Editable = true, ShowAutoFilterRow = true, DataSource = hours };
        grid.Columns["Day"]!.FormatString = "ddd d MMM";
        grid.Columns["Hours"]!.FormatString = "0.0";
        grid.Columns["Hours"]!.Alignment = HorizontalAlignment.Right;
        grid.Columns["Hours"]!.DecimalPlaces = 1;
        grid.Columns["Hours"]!.Increment = 0.5m;
        foreach (var name in new[] { "Day", "Project", "Task" }) grid.Columns[name]!.AllowEdit = false;
        grid.View.Summaries.Add(new GridSummary(GridSummaryType.Count, "Day") { InGroups = false, Formatter = v => v + " days" });
        grid.View.Summaries.Add(new GridSummary(GridSummaryType.Sum, "Hours", "Total {0:0.0}") { InGroups = false });
        grid.ShowFooter = true;
        grid.FormatRules.Add(StratumGridFormatRule.Above("Hours", 6m, StratumTheme.Accent, bold: true));
        grid.ValidatingEditor += (_, e) =>
        {
            if (e.Value is decimal h && h > 24m) { e.Valid = false; e.ErrorText = "A day has 24 hours."; }
        };
        grid.CellValueChanged += (_, e) => Say($"Hours on row {e.RowHandle + 1}: {e.Value}");
        grid.FilterChanged += (_, _) => Say($"Filter: {grid.RowCount} of {hours.Rows.Count} rows");
        area.Controls.Add(grid);

        var sheet = new StratumSheet { Bounds = new Rectangle(584, 12, 380, 320) };
        var costs = StratumSheet.NewCells(3);
        costs.Rows.Add("Paper", "12", "3.20");
        costs.Rows.Add("Ink", "2", "18.00");
        var people = StratumSheet.NewCells(2);
        people.Rows.Add("Ada", "Bridge");
        sheet.ShowWorkbook([new StratumSheetData("Costs", costs), new StratumSheetData("People", people)]);
        sheet.CellChanged += (_, _) => Say("Sheet: " + sheet.SelectedSheet?.Name + " changed");
        area.Controls.Add(sheet);
    }
}
