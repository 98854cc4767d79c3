using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.UI.Grid;

/// <summary>
/// The data grid: a view over a <see cref="GridDataView"/> with sorting, grouping, and
/// filtering living in the view rather than in the grid.
/// </summary>
public partial class StratumGrid : Control
{
    /// <summary>
    /// Editing is off by default: the grid is for reading until <see cref="Editable"/> is set.
    /// </summary>
    public bool Editable { get; set; }

    /// <summary>
    /// The column with cell focus: the column whose cell takes the next click, the column the
    /// keyboard moves between, and the column an editor opens for.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public StratumGridColumn? FocusedColumn
    {
        get => _focusedColumn;
        set
        {
            _focusedColumn = value;
            Invalidate();
        }
    }

    /// <summary>Whether a cell editor is open.</summary>
    public bool IsEditing => _editor != null;

    /// <summary>Raised before an editor opens; cancel to leave the cell read-only.</summary>
    public event EventHandler<StratumGridShowingEditorEventArgs>? ShowingEditor;

    /// <summary>
    /// Raised as a value is committed. Cancel to refuse the
    /// change, either quietly or with a message of your own.
    /// </summary>
    public event EventHandler<StratumGridValidatingEventArgs>? ValidatingEditor;

    /// <summary>Raised after a committed value has been written back.</summary>
    public event EventHandler<StratumGridCellValueEventArgs>? CellValueChanged;

    internal static GridEditorKind KindOf(StratumGridColumn column)
    {
        if (column.Editor != GridEditorKind.Auto) return column.Editor;
        if (column.Items is { Count: > 0 }) return GridEditorKind.List;

        var type = column.Field?.Type ?? typeof(string);
        if (type == typeof(bool)) return GridEditorKind.Check;
        if (type == typeof(DateTime)) return GridEditorKind.Date;
        if (IsNumericType(type)) return GridEditorKind.Number;
        return GridEditorKind.Text;
    }

    private bool CanEdit(int row, StratumGridColumn? column)
    {
        if (!Editable || column == null || !column.AllowEdit) return false;
        if (row < 0 || row >= RowCount || IsGroupRow(row)) return false;
        return true;
    }

    /// <summary>Whether editing <paramref name="column"/> on <paramref name="row"/> is allowed and not refused.</summary>
    private bool MayEdit(int row, StratumGridColumn? column)
    {
        if (!CanEdit(row, column)) return false;
        var e = new StratumGridShowingEditorEventArgs(row, column!);
        ShowingEditor?.Invoke(this, e);
        return !e.Cancel;
    }

    /// <summary>
    /// The bounds of a body cell, or <see cref="Rectangle.Empty"/> when it does not exist or is
    /// scrolled out of view.
    /// </summary>
    public Rectangle CellBounds(int row, StratumGridColumn? column)
    {
        if (row < _topRow || row >= _topRow + VisibleRowCapacity + 1) return Rectangle.Empty;
        var span = ColumnSpans().FirstOrDefault(s => s.Column == column);
        if (span.Column == null) return Rectangle.Empty;
        var top = RowsArea.Top + (row - _topRow) * RowHeight;
        // The cell ends where its column ends; its left edge never reaches into the row indicator.
        return Rectangle.FromLTRB(Math.Max(span.Left, IndicatorSpace), top, span.Right - 1, top + RowHeight - 1);
    }

    private bool EditMouseDown(StratumGridHitInfo hit, bool wasFocusedCell, MouseButtons button)
    {
        _focusedColumn = hit.Column;
        if (button != MouseButtons.Left || hit.Column == null || !CanEdit(hit.RowHandle, hit.Column))
            return false;

        if (KindOf(hit.Column) == GridEditorKind.Check)
        {
            // Only a click on the box, or just beside it, toggles the row.
            var box = Rectangle.Inflate(CheckBox(CellBounds(hit.RowHandle, hit.Column)), 3, 3);
            if (!box.Contains(hit.Location)) return false;
            ToggleCheck(hit.RowHandle, hit.Column);
            return true;
        }

        // The editor opens on a click into the cell that already had focus.
        if (!wasFocusedCell) return false;

        // The editor is raised after this click has landed, or it would be dismissed by its own defocus.
        BeginInvoke(new Action(() => ShowEditor(hit.RowHandle, hit.Column!)));
        return true;
    }

    private bool EditKeyDown(KeyEventArgs e)
    {
        if (!Editable || _focused < 0 || IsGroupRow(_focused)) return false;

        var shown = Columns.Shown.ToList();
        if (shown.Count == 0) return false;
        _focusedColumn ??= shown[0];

        if ((e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) && !e.Control)
        {
            var at = Math.Max(0, shown.IndexOf(_focusedColumn));
            _focusedColumn = shown[Math.Clamp(at + (e.KeyCode == Keys.Right ? 1 : -1), 0, shown.Count - 1)];
            Invalidate();
            return true;
        }

        if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.F2) && CanEdit(_focused, _focusedColumn))
        {
            if (KindOf(_focusedColumn) == GridEditorKind.Check) ToggleCheck(_focused, _focusedColumn);
            else ShowEditor(_focused, _focusedColumn);
            return true;
        }

        // Space toggles a focused check box.
        if (e.KeyCode == Keys.Space && KindOf(_focusedColumn) == GridEditorKind.Check && CanEdit(_focused, _focusedColumn))
        {
            ToggleCheck(_focused, _focusedColumn);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Typing a character opens the focused cell's editor and starts it there, as a spreadsheet
    /// does. A date, a check box or a list has no text for a keystroke to go into, so it is left alone.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (e.Handled || char.IsControl(e.KeyChar) || _focusedColumn == null || !CanEdit(_focused, _focusedColumn)) return;
        if (KindOf(_focusedColumn) is GridEditorKind.Date or GridEditorKind.Check or GridEditorKind.List) return;

        ShowEditor(_focused, _focusedColumn, typed: e.KeyChar.ToString());
        e.Handled = true;
    }

    /// <summary>A check box sits in the middle of the cell, most rows having little else in them.</summary>
    private static Rectangle CheckBox(Rectangle cell) =>
        new(cell.X + (cell.Width - 13) / 2, cell.Y + (cell.Height - 13) / 2, 12, 12);

    /// <summary>A check cell is its value and nothing else.</summary>
    internal void DrawCheckCell(StratumGridCustomDrawCellEventArgs e)
    {
        var g = e.Graphics;
        if (e.CellBackOverridden)
        {
            using var ground = new SolidBrush(e.Appearance.BackColor);
            g.FillRectangle(ground, e.Bounds);
        }

        var box = CheckBox(e.Bounds);
        var enabled = CanEdit(e.RowHandle, e.Column);
        using (var fill = new SolidBrush(StratumTheme.EditorBack))
            g.FillRectangle(fill, box);
        using (var frame = new Pen(enabled ? StratumTheme.Border : StratumTheme.DisabledText))
            g.DrawRectangle(frame, box);

        if (e.CellValue is true)
        {
            using var mark = new Pen(enabled ? StratumTheme.Accent : StratumTheme.Glyph, 2f);
            var smoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawLines(mark, new[]
            {
                new PointF(box.Left + 2.5f, box.Top + 6f),
                new PointF(box.Left + 5f, box.Top + 8.5f),
                new PointF(box.Left + 9.5f, box.Top + 3.5f)
            });
            g.SmoothingMode = smoothing;
        }
    }

    /// <summary>Clicking a check box toggles the row, without opening anything.</summary>
    private void ToggleCheck(int row, StratumGridColumn column)
    {
        if (!MayEdit(row, column)) return;
        var value = GetRowCellValue(row, column);
        var now = value is bool b && b;
        Commit(row, column, !now);
    }

    // Opening

    public void ShowEditor(int row, StratumGridColumn column, string? typed = null)
    {
        CloseEditor(accept: true);
        if (!MayEdit(row, column)) return;

        MakeVisible(row);
        var cell = CellBounds(row, column);
        if (cell.IsEmpty) return;

        var value = GetRowCellValue(row, column);
        Control editor;
        Func<object?> reader;
        switch (KindOf(column))
        {
            case GridEditorKind.Number:
            {
                var spin = new StratumSpin
                {
                    Minimum = column.MinValue ?? -999999999M,
                    Maximum = column.MaxValue ?? 999999999M,
                    Increment = column.Increment,
                    DecimalPlaces = column.DecimalPlaces,
                    Value = value == null ? 0M : Convert.ToDecimal(value)
                };
                if (typed != null)
                {
                    spin.Inner.Text = typed;
                    spin.Inner.SelectionStart = typed.Length;
                }
                reader = () => spin.Value;
                editor = spin;
                break;
            }

            case GridEditorKind.Date:
            {
                var format = column.FormatString;
                var date = new StratumDate { Format = !string.IsNullOrEmpty(format) && !format.Contains('{') ? format : "yyyy-MM-dd" };
                if (column.MaxDate is { } max) date.MaxDate = max;
                date.Value = value as DateTime?;
                reader = () => date.Value;
                editor = date;
                break;
            }

            case GridEditorKind.List:
            {
                var combo = new StratumCombo { TextEditable = column.ListAllowsTyping };
                foreach (var item in column.Items ?? [])
                    combo.Items.Add(item);
                combo.Text = column.Format(value);
                // No list is consulted over user text: the committed value is the text itself.
                reader = () => combo.Text;
                editor = combo;
                break;
            }

            default:
            {
                var box = new StratumTextBox { Text = typed ?? column.Format(value) };
                if (column.MaxLength > 0) box.MaxLength = column.MaxLength;
                reader = () => box.Text;
                editor = box;
                if (typed != null) box.Inner.SelectionStart = box.Text.Length;
                else box.SelectAll();
                break;
            }
        }

        // The editor covers the cell and not the grid line under it, so a row edit is still a row edit.
        editor.Bounds = cell;
        _editor = editor;
        _editRow = row;
        _editColumn = column;
        _readEditor = reader;

        editor.KeyDown += EditorKeyDown;
        // The close on leaving is deferred until the input queue has drained, so a focus move is
        // judged once it has landed and an editor that still holds the focus stays open.
        var mine = editor;
        editor.Leave += (_, _) => BeginInvoke(() => { if (_editor == mine) CloseEditor(accept: true); });
        Controls.Add(editor);
        editor.BringToFront();
        editor.Focus();
    }

    // Closing

    /// <summary>Closes the open editor, keeping or discarding its value.</summary>
    public void CloseEditor(bool accept)
    {
        if (_editor == null) return;

        var control = _editor;
        var read = _readEditor;
        var row = _editRow;
        var column = _editColumn;
        object? value = null;

        // The fields are cleared before the editor is removed, so the leave it receives as it
        // goes does not commit it a second time.
        if (accept && read != null) value = read();
        _editor = null;
        _readEditor = null;
        _editColumn = null;
        _editRow = -1;

        _editTip.Hide(this);
        Controls.Remove(control);
        control.Dispose();

        if (accept && column != null && row >= 0 && !SameValue(GetRowCellValue(row, column), value))
            Commit(row, column, value);
        Invalidate();
    }

    /// <summary>
    /// Whether an editor holding <paramref name="b"/> would change a cell holding <paramref name="a"/>.
    /// An absent value only matches another absent value; anything else is compared as the view compares values.
    /// </summary>
    private static bool SameValue(object? a, object? b)
    {
        if (IsBlank(a) || IsBlank(b)) return IsBlank(a) == IsBlank(b);
        return GridDataView.CompareValues(a, b) == 0;
    }

    private void EditorKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Escape:
                e.Handled = true;
                CloseEditor(accept: false);
                break;
            case Keys.F9:
                // An F9 from an editor would otherwise stop at the editor and never open the drilldown.
                if (TryHandleF9()) e.Handled = true;
                break;
            case Keys.Tab:
                e.Handled = true;
                MoveToNextEditable(back: e.Shift);
                break;
            case Keys.Enter:
                if (sender is not StratumSpin)
                    CloseEditor(accept: true);
                break;
        }
    }

    /// <summary>
    /// Moves on from a committed cell, as pressing Tab from it would have: to the next editable
    /// cell, wrapping through the whole row once and stopping where it started.
    /// </summary>
    private void MoveToNextEditable(bool back)
    {
        var row = _editRow;
        var source = row >= 0 ? View.Rows[row].SourceIndex : -1;
        var shown = Columns.Shown.ToList();
        var at = _editColumn == null ? -1 : shown.IndexOf(_editColumn);
        CloseEditor(accept: true);
        // The commit can re-sort or regroup rows, so the row is found again by its record.
        row = RowOfSource(source);

        for (var step = 1; step <= shown.Count; step++)
        {
            var next = shown[(at + (back ? -step : step) + shown.Count * 2) % shown.Count];
            // A check box takes its click and Space, not Tab: editing another column does not
            // also toggle this one.
            if (!CanEdit(row, next) || KindOf(next) == GridEditorKind.Check) continue;
            _focusedColumn = next;
            ShowEditor(row, next);
            return;
        }

        Focus();
    }

    // Committing

    private void Commit(int row, StratumGridColumn column, object? value)
    {
        var item = GetRow(row);
        if (item == null) return;

        var validating = new StratumGridValidatingEventArgs(row, column, value);
        ValidatingEditor?.Invoke(this, validating);
        if (!validating.Valid)
        {
            ShowRefusal(row, column, validating.ErrorText ?? "That value is not allowed here.");
            return;
        }
        value = validating.Value;

        if (column.Field is { CanWrite: true })
        {
            var written = View.SetValue(item, column.FieldName, value);
            if (written != null)
            {
                ShowRefusal(row, column, written);
                return;
            }
        }

        CellValueChanged?.Invoke(this, new StratumGridCellValueEventArgs(row, column, value));

        if (column.Field is { CanWrite: true })
        {
            // A column that is sorted or filtered may move with its value.
            var sourceIndex = View.Rows[row].SourceIndex;
            View.Refresh();
            var moved = RowOfSource(sourceIndex);
            if (moved >= 0) FocusedRowHandle = moved;
        }

        Invalidate();
    }

    /// <summary>The display row that shows the record at <paramref name="source"/>, or -1 when none does.</summary>
    private int RowOfSource(int source)
    {
        for (var display = 0; display < RowCount; display++)
            if (!IsGroupRow(display) && View.Rows[display].SourceIndex == source)
                return display;
        return -1;
    }

    /// <summary>
    /// Shows why a value was refused, as a balloon under the cell.
    /// </summary>
    private void ShowRefusal(int row, StratumGridColumn column, string text)
    {
        var cell = CellBounds(row, column);
        _editTip.Show(text, this, cell.Left, cell.Bottom + 2, 4000);
    }

    /// <summary>Whether the row of typed filters is shown under the column headers.</summary>
    public bool ShowAutoFilterRow
    {
        get => _showAutoFilterRow;
        set
        {
            _showAutoFilterRow = value;
            CloseFilterEditor(true);
            UpdateScrollBars();
            Invalidate();
        }
    }

    /// <summary>Raised after any filter is changed, whichever of the three places it was changed from.</summary>
    public event EventHandler? FilterChanged;

    public bool FindPanelAlwaysVisible
    {
        get => _findAlwaysVisible;
        set
        {
            _findAlwaysVisible = value;
            if (value) ShowFindPanel();
        }
    }

    /// <summary>Whether any filter is in force, which is what puts the bottom bar up.</summary>
    public bool IsFiltered => View.Filters.Count > 0 || View.FindText.Length > 0;

    /// <summary>Whether there is anything for the panel and its switch to stand for.</summary>
    private bool HasAnyFilter => View.Filters.Count > 0 || _suspended is { Count: > 0 };

    private int FindSpace => _findBar is { Visible: true } ? FindBarHeight : 0;

    private int FilterRowSpace => ShowAutoFilterRow ? RowHeight : 0;

    private int FilterPanelSpace => HasAnyFilter ? FilterPanelHeight : 0;

    /// <summary>Aligns with the first data row: below the column headers when they are shown, else against them.</summary>
    private int FilterRowTop => HeaderTop + (ShowColumnHeaders ? HeaderHeight : 0);

    private Rectangle FilterPanelBounds =>
        new(0, ClientSize.Height - FilterPanelSpace, ClientSize.Width, FilterPanelSpace);

    /// <summary>The funnel sits at the header cell's right end, centred vertically.</summary>
    private static Rectangle FunnelBox(Rectangle headerCell) =>
        new(headerCell.Right - 15, headerCell.Y + (headerCell.Height - 12) / 2, 12, 12);

    private bool ShowsFunnel(StratumGridColumn column) =>
        AllowHeaderFilter && column.AllowFilter && (column == _hoverColumn || View.FilterOn(column.FieldName) != null);

    /// <summary>Sets or clears a column's filter from code rather than from the menu that opens here.</summary>
    public void SetColumnFilter(StratumGridColumn column, GridFilter? filter)
    {
        ResumeFilters();
        View.SetFilter(column.FieldName, filter);
        // A value-list filter carries no text, so nothing is left for the row to show back;
        // a text one keeps the text already there rather than being tidied up beneath it.
        if (filter == null || filter.Kind == GridFilterKind.AnyOf) _typed.Remove(column.FieldName);
        OnFiltersChanged();
    }

    /// <summary>Sets a column's filter from code in the same form a user would have typed it into that column's row.</summary>
    public void SetAutoFilterText(StratumGridColumn column, string text) => ApplyTyped(column, text);

    /// <summary>Shows the Find bar with <paramref name="text"/> in it, and searches for it.</summary>
    public void Find(string text)
    {
        ShowFindPanel();
        _findBox!.Text = text;
        ApplyFind();
    }

    /// <summary>Clears every filter on the control — value lists, typed filters and the find text.</summary>
    public void ClearFilters()
    {
        CloseFilterEditor(false);
        _suspended = null;
        _typed.Clear();
        View.ClearFilters();
        if (_findBox != null) _findBox.Text = string.Empty;
        OnFiltersChanged();
    }

    // Typed filters

    /// <summary>
    /// Applies one column's text as a filter, keeping the raw text.
    /// </summary>
    private void ApplyTyped(StratumGridColumn column, string text)
    {
        ResumeFilters();

        var filter = GridFilter.Parse(text, column.Field);
        if (filter == null)
        {
            _typed.Remove(column.FieldName);
        }
        else
        {
            _typed[column.FieldName] = text;
        }

        View.SetFilter(column.FieldName, filter);
        OnFiltersChanged();
    }

    /// <summary>Puts the suspended filters back, as if they had never been set aside.</summary>
    private void ResumeFilters()
    {
        if (_suspended == null) return;

        var suspended = _suspended;
        _suspended = null;
        foreach (var (field, filter) in suspended)
            View.SetFilter(field, filter);
    }

    /// <summary>The panel's switch: every active filter, any kind, set aside without any of them being forgotten.</summary>
    private void ToggleFiltersEnabled()
    {
        if (_suspended != null)
        {
            ResumeFilters();
        }
        else
        {
            _suspended = View.Filters.Count == 0
                ? null
                : Columns.Select(c => (c.FieldName, Filter: View.FilterOn(c.FieldName)))
                    .Where(x => x.Filter != null)
                    .ToDictionary(x => x.FieldName, x => x.Filter!, StringComparer.OrdinalIgnoreCase);
            foreach (var field in _suspended?.Keys.ToList() ?? [])
                View.SetFilter(field, null);
        }

        OnFiltersChanged();
    }

    // The filter a column's funnel opens.

    /// <summary>
    /// The filter a Date column's funnel opens: the column's dates as a year, month and day tree,
    /// and beside it a list of named periods, which win over the dates when any is ticked.
    /// </summary>
    private void ShowDateFilter(StratumGridColumn column, Rectangle headerCell, bool alignLeft)
    {
        var current = View.FilterOn(column.FieldName);
        // The column's distinct values give the dates for the tree and whether any of them is blank.
        var distinct = View.DistinctValues(column.FieldName);
        var days = distinct.OfType<DateTime>().ToList();
        var hasBlanks = distinct.Any(v => v == null || v is DBNull);

        // The leaves under a node, or the node itself when it has no children.
        IEnumerable<TreeNode> Leaves(TreeNode n) =>
            n.Nodes.Count == 0 ? new[] { n } : n.Nodes.Cast<TreeNode>().SelectMany(Leaves);

        var panel = new StratumPanel { Size = new Size(498, 370), ShowBorder = true, BackColor = StratumTheme.WindowBack };
        var tree = new TreeView
        {
            Bounds = new Rectangle(6, 6, 230, panel.Height - 6 - 40),
            CheckBoxes = true,
            BorderStyle = BorderStyle.FixedSingle,
            ShowLines = false,
            HideSelection = false,
            Font = this.Font,
        };
        var periodsLabel = new StratumLabel { Text = "Periods", Bounds = new Rectangle(242, 6, 250, 20) };
        var periods = new CheckedListBox
        {
            Bounds = new Rectangle(242, 30, 250, panel.Height - 30 - 40 - 34),
            CheckOnClick = true,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
            Font = this.Font,
        };
        var periodsNote = new StratumLabel
        {
            Text = "A ticked period wins over the dates on the left.",
            Bounds = new Rectangle(242, periods.Bottom + 2, 250, 32),
            ForeColor = StratumTheme.DisabledText,
            WordWrap = true,
        };
        var ok = new StratumButton { Text = "OK", Bounds = new Rectangle(panel.Width - 6 - 70 - 6 - 70, panel.Height - 34, 70, 26) };
        var cancel = new StratumButton { Text = "Cancel", Bounds = new Rectangle(panel.Width - 6 - 70, panel.Height - 34, 70, 26) };
        panel.Controls.AddRange(new Control[] { tree, periodsLabel, periods, periodsNote, ok, cancel });

        var all = new TreeNode("(Select All)");
        var culture = CultureInfo.CurrentCulture;
        foreach (var year in days.GroupBy(d => d.Year).OrderBy(g => g.Key))
        {
            var yearNode = new TreeNode(year.Key.ToString(culture));
            foreach (var month in year.GroupBy(d => d.Month).OrderBy(g => g.Key))
            {
                var dates = month.GroupBy(d => d.Date).OrderBy(g => g.Key).ToList();
                var name = culture.DateTimeFormat.GetMonthName(month.Key);
                if (dates.Count == 1 && dates[0].Key.Day == 1)
                    yearNode.Nodes.Add(new TreeNode(name) { Tag = new DateLeaf(dates[0].Cast<object?>().ToList()) });
                else
                {
                    var monthNode = new TreeNode(name);
                    foreach (var day in dates)
                        monthNode.Nodes.Add(new TreeNode(day.Key.ToString("d  dddd", culture)) { Tag = new DateLeaf(day.Cast<object?>().ToList()) });
                    yearNode.Nodes.Add(monthNode);
                }
            }
            all.Nodes.Add(yearNode);
        }
        if (hasBlanks) all.Nodes.Add(new TreeNode("(Blanks)") { Tag = new DateLeaf(new List<object?> { null }) });
        tree.Nodes.Add(all);
        var leaves = Leaves(all).Where(n => n.Tag is DateLeaf).ToList();

        void Settle(TreeNode n)
        {
            if (n.Nodes.Count == 0) return;
            foreach (TreeNode q in n.Nodes) Settle(q);
            n.Checked = n.Nodes.Cast<TreeNode>().All(q => q.Checked);
        }
        var settling = true;
        foreach (var leaf in leaves)
        {
            var values = ((DateLeaf)leaf.Tag!).Values;
            // The current filter carries the date half here; the period items below carry the other.
            leaf.Checked = current?.Kind switch
            {
                GridFilterKind.AnyOf => values.Any(v => current.Values.Any(w => GridDataView.CompareValues(w, v) == 0)),
                GridFilterKind.IsEmpty => values.Any(v => v == null),
                GridFilterKind.IsNotEmpty => values.Any(v => v != null),
                _ => true,
            };
        }
        Settle(all);
        settling = false;

        foreach (var period in DatePeriods.All)
            periods.Items.Add(new PeriodItem(period), current != null && current.Kind == GridFilterKind.InPeriods && current.Values.Contains(period));

        // Which side was ticked last: the dates, or the periods.
        var datesLast = false;

        // A tick on a year or month reaches every date below it; a parent is ticked when all below it are.
        void DateChanged(object? sender, TreeViewEventArgs e)
        {
            if (settling || e.Action == TreeViewAction.Unknown || e.Node is null) return;
            settling = true;
            foreach (var leaf in Leaves(e.Node)) leaf.Checked = e.Node.Checked;
            Settle(all);
            settling = false;
            datesLast = true;
            Changed();
        }

        // OK is offered once anything at all is ticked; the periods' own tick lands after ItemCheck.
        void Changed() => BeginInvoke(new Action(() =>
            ok.Enabled = periods.CheckedItems.Count > 0 || leaves.Any(n => n.Checked)));

        // Dates ticked after a period take its place.
        void SyncPeriods()
        {
            if (!datesLast) return;
            for (var i = 0; i < periods.Items.Count; i++) periods.SetItemChecked(i, false);
        }

        tree.AfterCheck += DateChanged;
        periods.ItemCheck += (_, _) => datesLast = false;
        periods.ItemCheck += (_, _) => Changed();
        all.Expand();
        if (all.Nodes.Count > 0) all.Nodes[all.Nodes.Count - (hasBlanks && all.Nodes.Count > 1 ? 2 : 1)].Expand();
        Changed();

        var host = new ToolStripControlHost(panel)
        {
            AutoSize = false,
            Size = panel.Size,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        var drop = new ToolStripDropDown { Padding = Padding.Empty, AutoSize = true, DropShadowEnabled = true };
        drop.Items.Add(host);

        ok.Click += (_, _) =>
        {
            if (settling) return;
            // A period and hand-ticked dates are their union: the period is picked up wherever the date
            // tree below it was changed since then, and the boxes are consulted in that order.
            SyncPeriods();
            if (periods.CheckedItems.Count > 0)
                SetColumnFilter(column, GridFilter.InPeriods(periods.CheckedItems.Cast<PeriodItem>().Select(i => i.Name).ToList()));
            else
            {
                var chosen = leaves.Where(n => n.Checked)
                    .SelectMany(n => ((DateLeaf)n.Tag!).Values).ToList();
                SetColumnFilter(column, chosen.Count == 0 || leaves.All(n => n.Checked)
                    ? null
                    : chosen.Any(v => v == null || v is DBNull)
                        ? chosen.All(v => v == null || v is DBNull) ? GridFilter.Blanks() : GridFilter.AnyOf(chosen)
                        : GridFilter.AnyOf(chosen));
            }
            drop.Close();
        };
        cancel.Click += (_, _) => drop.Close();
        // Deferred: the drop-down isn't disposed from inside its own Closed.
        drop.Closed += (_, _) => BeginInvoke(() => drop.Dispose());

        var location = new Point(alignLeft ? headerCell.X : Math.Max(0, headerCell.Right - panel.Width), headerCell.Bottom + HeaderTop);
        drop.Show(this, location);
        tree.Focus();
    }
}
