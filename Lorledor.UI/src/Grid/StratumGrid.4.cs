/*
 * Provides in-cell editing, column filters, the AutoFilter row and the find entry points for the
 * grid. ShowEditor builds one editor control per column kind and records it, its row, its column
 * and a read delegate in the shared fields ewk, ewl, ewm and ewt. CloseEditor uses those fields to
 * take the value and pass it to CommitCellValue, which raises the validation and value events
 * before writing through View and refreshing. Filters live in View, typed AutoFilter texts are
 * kept in exe by field name, and exf holds filters set aside by ToggleFilters. Every filter change
 * ends in AfterAutoFilterChange, which clamps focus, lays out, repaints and raises FilterChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Lorledor.UI.Grid;

public partial class StratumGrid
{
    // ---- Editing ----

    /// <summary>Puts an editor over one cell, picked by the column's editor kind; <paramref name="typed"/> is the text the user started typing.</summary>
    public void ShowEditor(int row, StratumGridColumn column, string? typed = null)
    {
        // Any open editor is committed first, because the shared fields can hold only one editor
        // at a time.
        CloseEditor(true);
        if (!CanEditCell(row, column))
        {
            return;
        }
        // The row is scrolled in before its bounds are taken; if CellBounds still returns an empty
        // rectangle, no editor opens.
        ScrollRowIntoView(row);
        Rectangle bounds = CellBounds(row, column);
        if (bounds.IsEmpty)
        {
            return;
        }
        object? value = GetRowCellValue(row, column);

        Control editor;
        Func<object?> read;
        // Every branch sets both editor and read; read is the delegate that CloseEditor later
        // calls to get the new value.
        switch (KindOf(column))
        {
            case GridEditorKind.Number:
            {
                // When the column leaves a limit null, the range falls back to plus or minus
                // 999999999.
                var spin = new StratumSpin
                {
                    Minimum = column.MinValue ?? -999999999m,
                    Maximum = column.MaxValue ?? 999999999m,
                    Increment = column.Increment,
                    DecimalPlaces = column.DecimalPlaces
                };
                // A null cell starts at 0; any other value goes through Convert.ToDecimal.
                spin.Value = value == null ? 0m : Convert.ToDecimal(value);
                if (typed != null)
                {
                    // Typed text replaces the shown number and the caret moves to its end, so the
                    // keystroke that opened the editor isn't lost.
                    spin.Inner.Text = typed;
                    spin.Inner.SelectionStart = typed.Length;
                }
                read = () => spin.Value;
                editor = spin;
                break;
            }
            case GridEditorKind.Date:
            {
                string? format = column.FormatString;
                var date = new StratumDate
                {
                    Format = format != null && format.Length > 0 && !format.Contains('{') ? format : Module1.ʘ(285)
                };
                if (column.MaxDate is DateTime maxDate)
                {
                    date.MaxDate = maxDate;
                }
                // Values that aren't DateTime show as no date.
                date.Value = value as DateTime?;
                read = () => date.Value;
                editor = date;
                break;
            }
            case GridEditorKind.List:
            {
                // With a lookup list, the combo lists each pair's text and read maps the selected
                // index back to that pair's first item through ElementAt, so both rely on the same
                // enumeration order; no selection reads as null.
                var lookup = column.LookupList;
                if (lookup != null)
                {
                    var combo = new StratumCombo { TextEditable = false };
                    foreach (var (_, text) in lookup)
                    {
                        combo.Items.Add(text);
                    }
                    combo.SelectedIndex = column.LookupIndexOf(value);
                    read = () => combo.SelectedIndex < 0 ? null : lookup.ElementAt(combo.SelectedIndex).Item1;
                    editor = combo;
                }
                else
                {
                    // Without a lookup, the combo's text itself is written back, so the committed
                    // value is a string and not one of the list's item objects.
                    var combo = new StratumCombo { TextEditable = column.ListAllowsTyping };
                    foreach (object item in column.Items ?? new List<object>())
                    {
                        combo.Items.Add(item);
                    }
                    combo.Text = column.Format(value);
                    read = () => combo.Text;
                    editor = combo;
                }
                break;
            }
            default:
            {
                // Typed text starts the box with the caret at its end; otherwise the formatted
                // value is fully selected, so the first keystroke replaces it.
                var box = new StratumTextBox { Text = typed ?? column.Format(value) };
                if (column.MaxLength > 0)
                {
                    box.MaxLength = column.MaxLength;
                }
                read = () => box.Text;
                editor = box;
                if (typed != null)
                {
                    box.Inner.SelectionStart = box.Text.Length;
                }
                else
                {
                    box.SelectAll();
                }
                break;
            }
        }

        editor.Bounds = bounds;
        // CloseEditor, EditAdjacentCell and the Leave handler all read these four fields.
        ewk = editor;
        ewl = row;
        ewm = column;
        ewt = read;
        // Enter commits and Escape discards; both return focus to the grid and suppress the key so
        // the editor doesn't handle it too.
        editor.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                CloseEditor(true);
                Focus();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                CloseEditor(false);
                Focus();
                e.SuppressKeyPress = true;
            }
        };
        Control mine = editor;
        // Closing on Leave is posted with BeginInvoke so it runs after the focus change. The ewk
        // == mine check skips it when Enter, Escape or a newer ShowEditor has already closed or
        // replaced this editor.
        editor.Leave += (_, _) => BeginInvoke(new Action(() =>
        {
            if (ewk == mine)
            {
                CloseEditor(true);
            }
        }));
        Controls.Add(editor);
        editor.BringToFront();
        editor.Focus();
    }

    /// <summary>Removes the open cell editor; with <paramref name="keep"/> its value is written back when it changed.</summary>
    public void CloseEditor(bool keep)
    {
        if (ewk == null)
        {
            return;
        }
        Control editor = ewk;
        var read = ewt;
        int row = ewl;
        StratumGridColumn? column = ewm;
        object? value = null;
        // The value is read before the control is disposed, because the read delegate reads the
        // control.
        if (keep && read != null)
        {
            value = read();
        }
        // The fields are cleared before Remove and Dispose, so a Leave callback raised by them
        // finds no editor of its own and does nothing.
        ewk = null;
        ewt = null;
        ewm = null;
        ewl = -1;
        // This hides the message that ShowCellError shows through ewo.
        ewo.Hide(this);
        Controls.Remove(editor);
        editor.Dispose();
        // A commit happens only when keep is set and the value differs from the cell's current
        // one, so opening and closing without a change writes nothing.
        if (keep && column != null && row >= 0 && !ValuesEqual(GetRowCellValue(row, column), value))
        {
            CommitCellValue(row, column, value);
        }
        Invalidate();
    }

    private static bool ValuesEqual(object? a, object? b)
    {
        // Two null-like values count as equal, one null against a non-null counts as different,
        // and anything else goes to GridDataView.CompareValues.
        if (IsNullValue(a) || IsNullValue(b))
        {
            return IsNullValue(a) == IsNullValue(b);
        }
        return GridDataView.CompareValues(a, b) == 0;
    }

    /// <summary>Commits the open editor and opens one on the next (or previous) editable column of the same row.</summary>
    private void EditAdjacentCell(bool backward)
    {
        // Row, record index and column position are captured before CloseEditor, because it resets
        // ewl and ewm.
        int row = ewl;
        int source = row >= 0 ? View.Rows[row].SourceIndex : -1;
        List<StratumGridColumn> shown = Columns.Shown.ToList();
        int index = ewm == null ? -1 : shown.IndexOf(ewm);
        CloseEditor(true);
        if (row >= 0)
        {
            // The commit can re-sort or regroup rows, so the row is found again by its record.
            row = RowOfSource(source);
            if (row < 0)
            {
                Focus();
                return;
            }
        }
        for (int step = 1; step <= shown.Count; step++)
        {
            // Adding shown.Count * 2 keeps the operand non-negative. For example, with 5 columns,
            // index 0 and backward step 1, (0 - 1 + 10) % 5 = 4 picks the last column. The loop
            // runs Count steps, so the starting column is tried last.
            StratumGridColumn next = shown[(index + (backward ? -step : step) + shown.Count * 2) % shown.Count];
            // Check columns are skipped when walking to the next cell.
            if (IsEditableCell(row, next) && KindOf(next) != GridEditorKind.Check)
            {
                ewn = next;
                ShowEditor(row, next, null);
                return;
            }
        }
        // No editable column was found, so the keyboard goes back to the grid.
        Focus();
    }

    private void CommitCellValue(int row, StratumGridColumn column, object? value)
    {
        object? record = RecordAt(row);
        if (record == null)
        {
            return;
        }
        var validating = new StratumGridValidatingEventArgs(row, column, value);
        // Validation handlers may reject the value, which shows an error and writes nothing, or
        // may replace it; the replaced Value is what gets written.
        ewq?.Invoke(this, validating);
        if (!validating.Valid)
        {
            // When the handler gives no text, a fixed default message is shown.
            ShowCellError(row, column, validating.ErrorText ?? Module1.ʘ(2677));
            return;
        }
        value = validating.Value;
        // ews is raised before the write and ewr only after a write that succeeded, so a SetValue
        // error stops before ewr.
        ews?.Invoke(this, new StratumGridCellValueEventArgs(row, column, value));
        if (column.Field is { CanWrite: true })
        {
            // A non-null string returned by SetValue is the error message; the record keeps its
            // old value.
            string? error = View.SetValue(record, column.FieldName, value);
            if (error != null)
            {
                ShowCellError(row, column, error);
                return;
            }
        }
        ewr?.Invoke(this, new StratumGridCellValueEventArgs(row, column, value));
        if (column.Field is { CanWrite: true })
        {
            // The record index is taken before View.Refresh, which may re-sort or regroup, so
            // focus follows the edited record to its new row.
            int source = View.Rows[row].SourceIndex;
            View.Refresh();
            int moved = RowOfSource(source);
            if (moved >= 0)
            {
                FocusedRowHandle = moved;
            }
        }
        Invalidate();
    }

    /// <summary>The display row that shows the record at <paramref name="source"/>, or -1 when none does.</summary>
    private int RowOfSource(int source)
    {
        // This is a linear scan over the display rows that skips group rows; the first match wins.
        for (int i = 0; i < RowCount; i++)
        {
            if (!IsGroupRow(i) && View.Rows[i].SourceIndex == source)
            {
                return i;
            }
        }
        return -1;
    }

    private void ShowCellError(int row, StratumGridColumn column, string message)
    {
        Rectangle cell = CellBounds(row, column);
        // The message is anchored at the cell's left edge, 2 pixels below its bottom.
        ewo.Show(message, this, cell.Left, cell.Bottom + 2, 4000);
    }

    // ---- Filters and searching ----

    /// <summary>Fires after a column filter, the AutoFilter text or the find text changed.</summary>
    public event EventHandler? FilterChanged
    {
        add => exm += value;
        remove => exm -= value;
    }

    // ---- AutoFilter row ----

    [DefaultValue(false)]
    public bool ShowAutoFilterRow
    {
        get => exn;
        // An open AutoFilter box is applied and closed before the row is shown or hidden, because
        // its bounds depend on the row.
        set { exn = value; DismissAutoFilter(apply: true); LayoutColumns(); Invalidate(); }
    }

    // ---- Find panel ----

    [DefaultValue(false)]
    public bool FindPanelAlwaysVisible
    {
        get => exo;
        // Setting it to false leaves the find panel as it is.
        set { exo = value; if (value) ShowFindPanel(); }
    }

    /// <summary>A column filter or the find text is in effect.</summary>
    public bool IsFiltered => View.Filters.Count > 0 || View.FindText.Length > 0;

    /// <summary>A column filter is in effect, or filters are stashed away.</summary>
    private bool HasAnyFilter => View.Filters.Count > 0 || exf is { Count: > 0 };

    /// <summary>
    /// Vertical space in pixels: 40 for a visible find panel, one row for the AutoFilter row, 30
    /// for the filter panel at the bottom.
    /// </summary>
    private int FindSpace => exj is { Visible: true } ? 40 : 0;
    private int FilterRowSpace => ShowAutoFilterRow ? RowHeight : 0;
    private int FilterPanelSpace => HasAnyFilter ? 30 : 0;
    private int FilterRowTop => HeaderTop + (ShowColumnHeaders ? HeaderHeight : 0);

    private Rectangle FilterPanelBounds => new(0, ClientSize.Height - FilterPanelSpace, ClientSize.Width, FilterPanelSpace);

    /// <summary>
    /// A 12×12 box ending 3 pixels inside the cell's right edge and centred vertically; a cell with
    /// Right 200, Y 40 and Height 20 gives (185, 44, 12, 12).
    /// </summary>
    private static Rectangle HeaderFilterButton(Rectangle cell) => new(cell.Right - 15, cell.Y + (cell.Height - 12) / 2, 12, 12);

    /// <summary>The column's header filter button shows — the column is hot or already filtered.</summary>
    private bool ShowsHeaderFilter(StratumGridColumn column) => AllowHeaderFilter && column.AllowFilter && (column == exl || View.FilterOn(column.FieldName) != null);

    /// <summary>Sets (or, with <c>null</c>, clears) one column's filter.</summary>
    public void SetColumnFilter(StratumGridColumn column, GridFilter? filter)
    {
        // Stashed filters are put back first, so setting one column doesn't leave the others
        // hidden.
        ApplyPendingAutoFilters();
        View.SetFilter(column.FieldName, filter);
        // The typed AutoFilter text is dropped, because the filter no longer comes from it.
        exe.Remove(column.FieldName);
        AfterAutoFilterChange();
    }

    /// <summary>Numeric types.</summary>
    internal static bool IsNumberType(Type t) => t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte) || t == typeof(decimal) || t == typeof(double) || t == typeof(float);

    /// <summary>Sets (or, with empty text, clears) one column's AutoFilter text.</summary>
    public void SetAutoFilterText(StratumGridColumn column, string text)
    {
        SetAutoFilter(column, text);
    }

    public void Find(string text)
    {
        ShowFindPanel();
        exk!.Text = text;
        FindNext();
    }

    /// <summary>Clears every filter and the find text at once.</summary>
    public void ClearFilters()
    {
        DismissAutoFilter(apply: false);
        exf = null;
        exe.Clear();
        View.ClearFilters();
        if (exk != null) exk.Text = string.Empty;
        AfterAutoFilterChange();
    }

    /// <summary>Parses the text as the column's filter expression and applies it.</summary>
    private void SetAutoFilter(StratumGridColumn column, string text)
    {
        ApplyPendingAutoFilters();
        GridFilter? filter = GridFilter.Parse(text, column.Field);
        // When Parse yields null, the stored text and the view's filter are both cleared;
        // otherwise the text is kept so the AutoFilter row can redraw it.
        if (filter == null) exe.Remove(column.FieldName); else exe[column.FieldName] = text;
        View.SetFilter(column.FieldName, filter);
        AfterAutoFilterChange();
    }

    /// <summary>Puts the stashed filters back onto the view.</summary>
    private void ApplyPendingAutoFilters()
    {
        if (exf == null) return;
        var pending = exf;
        // The stash is cleared before the loop, so the view's filters become the only copy.
        exf = null;
        foreach (var (field, filter) in pending)
        {
            View.SetFilter(field, filter);
        }
    }

    /// <summary>Stashes the column filters away and lifts them from the view, or puts stashed ones back.</summary>
    private void ToggleFilters()
    {
        if (exf != null)
        {
            ApplyPendingAutoFilters();
        }
        else
        {
            // Filters are stashed only when the view has some. Keys are compared
            // case-insensitively, and the view's filter on each stashed field is then lifted. The
            // AutoFilter texts in exe are left untouched.
            exf = View.Filters.Count == 0
                ? null
                : Columns.Select(FilterEntry)
                    .Where(x => x.Item2 != null)
                    .ToDictionary(x => x.Item1, x => x.Item2!, StringComparer.OrdinalIgnoreCase);
            foreach (string field in exf?.Keys.ToList() ?? new List<string>())
            {
                View.SetFilter(field, null);
            }
        }
        AfterAutoFilterChange();
    }

    private void AfterAutoFilterChange()
    {
        // The row count may have shrunk. With euz at 10 and 3 rows left, euz becomes 2; with no
        // rows, it becomes -1 and no row gets focus.
        if (euz >= RowCount) euz = RowCount - 1;
        if (euz < 0 && RowCount > 0) FocusedRowHandle = 0;
        LayoutColumns();
        Invalidate();
        exm?.Invoke(this, EventArgs.Empty);
        ResumeAutoScroll();
    }

    private void PaintAutoFilterRow(Graphics g, List<(StratumGridColumn Column, int Left, int Right)> spans, int width)
    {
        // EndEllipsis cuts long filter text with an ellipsis, and NoPrefix keeps '&' literal.
        const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        int top = FilterRowTop;
        var bar = new Rectangle(0, top, width, RowHeight);
        using (var brush = new SolidBrush(BackColor)) g.FillRectangle(brush, bar);

        using var line = new Pen(GridLine);
        using var rule = new Pen(StratumTheme.Border);
        if (ShowIndicator)
        {
            g.DrawLine(rule, 0, top, 0, bar.Bottom);
            g.DrawLine(rule, IndicatorWidth - 1, top, IndicatorWidth - 1, bar.Bottom);
            DrawFunnel(g, new Rectangle(2, top + (RowHeight - 12) / 2, 12, 12), StratumTheme.Glyph, filled: false);
        }

        // The clip keeps cell text off the indicator column.
        g.SetClip(new Rectangle(IndicatorSpace, top, Math.Max(0, width - IndicatorSpace), RowHeight));
        foreach (var (column, left, right) in spans)
        {
            var cell = new Rectangle(left, top, right - left, RowHeight);
            var textBounds = new Rectangle(cell.X + 3, cell.Y, cell.Width - 7, cell.Height);
            // Typed AutoFilter text wins and is drawn in the normal colour; otherwise a list or
            // period filter is summarised in the disabled colour.
            if (exe.TryGetValue(column.FieldName, out string? text) && text.Length > 0)
            {
                TextRenderer.DrawText(g, text, Font, textBounds, ForeColor, flags);
            }
            else
            {
                GridFilter? filter = View.FilterOn(column.FieldName);
                if (filter != null && (filter.Kind == GridFilterKind.AnyOf || filter.Kind == GridFilterKind.InPeriods))
                {
                    // Periods are joined by their names, a single value is shown formatted, and
                    // several values show only their count between two fixed strings.
                    string summary = filter.Kind == GridFilterKind.InPeriods
                        ? string.Join(Module1.ʘ(475), filter.Values.OfType<string>().Select(DatePeriods.Name))
                        : filter.Values.Count == 1
                            ? column.Format(filter.Values.First())
                            : Module1.ʘ(1135) + filter.Values.Count + Module1.ʘ(2678);
                    TextRenderer.DrawText(g, summary, Font, textBounds, StratumTheme.DisabledText, flags);
                }
            }
            if (ShowVerticalLines)
            {
                g.DrawLine(line, cell.Right - 1, cell.Y, cell.Right - 1, cell.Bottom - 1);
            }
        }
        g.ResetClip();
        g.DrawLine(rule, 0, bar.Bottom - 1, width, bar.Bottom - 1);
    }

    /// <summary>Puts the AutoFilter text box over one column's cell and moves the keyboard there.</summary>
    private void BeginAutoFilterEdit(StratumGridColumn column)
    {
        DismissAutoFilter(apply: true);
        // A column missing from ColumnSpans yields a default tuple with a null column, and no box
        // opens.
        var (spanColumn, left, right) = ColumnSpans().FirstOrDefault(s => s.Item1 == column);
        if (spanColumn == null)
        {
            return;
        }
        // The left edge is clamped past the indicator, and the right and bottom stop 1 pixel short
        // so the grid lines stay visible.
        Rectangle bounds = Rectangle.FromLTRB(Math.Max(left, IndicatorSpace), FilterRowTop, right - 1, FilterRowTop + RowHeight - 1);
        exh = column;
        exg = new StratumTextBox
        {
            Bounds = bounds,
            Text = exe.TryGetValue(column.FieldName, out string? text) ? text : string.Empty
        };
        // The text at opening is kept for Escape. The timer may already have applied intermediate
        // text, so restoring it and applying reverts the filter.
        string before = exg.Text;
        exg.TextChanged += (_, _) =>
        {
            // Each keystroke stops and restarts exi, so the filter waits until typing pauses.
            exi.Stop();
            exi.Start();
        };
        exg.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                DismissAutoFilter(apply: true);
                Focus();
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                if (exg != null) exg.Text = before;
                DismissAutoFilter(apply: true);
                Focus();
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Down)
            {
                DismissAutoFilter(apply: true);
                Focus();
                if (RowCount > 0)
                {
                    // Down applies the text and moves focus to the first data row.
                    MoveFocus(0, false, false);
                }
                e.SuppressKeyPress = true;
            }
        };
        StratumTextBox mine = exg;
        // The same deferred Leave check as for cell editors: only this box, if it is still
        // current, is dismissed.
        exg.Leave += (_, _) => BeginInvoke(new Action(() =>
        {
            if (exg == mine)
            {
                DismissAutoFilter(apply: true);
            }
        }));
        Controls.Add(exg);
        exg.BringToFront();
        exg.Focus();
        exg.Inner.SelectionStart = exg.Text.Length;
    }

    /// <summary>Removes the AutoFilter text box; with <paramref name="apply"/> its text becomes the column's filter when it changed.</summary>
    private void DismissAutoFilter(bool apply)
    {
        // exi is stopped first, so a pending apply can't run after the box is gone.
        exi.Stop();
        if (exg == null)
        {
            return;
        }
        StratumTextBox box = exg;
        StratumGridColumn? column = exh;
        // The fields are cleared before the filter is set and the box is disposed, so the deferred
        // Leave check finds nothing to dismiss.
        exg = null;
        exh = null;
        if (apply && column != null)
        {
            string text = box.Text;
            string current = exe.TryGetValue(column.FieldName, out string? stored) ? stored : string.Empty;
            // Comparing with the stored text avoids re-filtering when nothing changed.
            if (text != current)
            {
                SetAutoFilter(column, text);
            }
        }
        Controls.Remove(box);
        box.Dispose();
        Invalidate();
    }

    /// <summary>Applies the AutoFilter text box's text while typing pauses.</summary>
    private void ApplyAutoFilterNow()
    {
        exi.Stop();
        if (exg != null && exh != null)
        {
            // The box stays open, so typing can go on after the filter updates.
            SetAutoFilter(exh, exg.Text);
        }
    }

    /// <summary>A small funnel glyph inside <paramref name="box"/> — outlined, or filled when <paramref name="filled"/>.</summary>
    internal static void DrawFunnel(Graphics g, Rectangle box, Color color, bool filled)
    {
        SmoothingMode smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Six points trace a wide top edge narrowing to a stem 3 pixels wide at the centre; the
        // stem's right side reaches 1.5 pixels lower than its left.
        PointF[] points =
        {
            new(box.Left + 1, box.Top + 2),
            new(box.Right - 1, box.Top + 2),
            new(box.Left + box.Width / 2f + 1.5f, box.Top + box.Height / 2f + 0.5f),
            new(box.Left + box.Width / 2f + 1.5f, box.Bottom - 1),
            new(box.Left + box.Width / 2f - 1.5f, box.Bottom - 2.5f),
            new(box.Left + box.Width / 2f - 1.5f, box.Top + box.Height / 2f + 0.5f)
        };
        if (filled)
        {
            using var brush = new SolidBrush(color);
            g.FillPolygon(brush, points);
        }
        else
        {
            using var pen = new Pen(color, 1.1f);
            g.DrawPolygon(pen, points);
        }
        // The caller's smoothing mode is restored after drawing.
        g.SmoothingMode = smoothing;
    }
}
