using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Sheets;

public partial class StratumSheetView
{
	/// <summary>
	/// The right-click menu for a range of rows or columns. Inserting and
	/// deleting work either way, and with the same meaning a spreadsheet gives,
	/// so one menu is right for both.
	/// </summary>
	internal SheetMenu HeaderMenu(Worksheet s, bool columns)
	{
		CellRange sel = s.Selection;
		// For example, columns 3 to 5 give n = 3.
		int first = columns ? sel.Left : sel.Top, last = columns ? sel.Right : sel.Bottom, n = last - first + 1;
		var menu = new SheetMenu();
		AddClipboardItems(menu);
		menu.Line();

		(Worksheet Sheet, int First, int Last, bool Cut)? lines = MarkedLines(s, columns);
		string insertName = columns ? "insert-sheet-columns" : "insert-sheet-rows";
		// This item only appears when the sheet is editable, so its enabled flag is simply true.
		if (lines is { } m && !_readOnly)
			menu.Add(m.Cut ? "Insert Cut C&ells" : "Insert Copi&ed Cells", insertName, () => Guard(() =>
			{
				// Once cut lines are inserted, their source has moved, so the mark is dropped. A
				// copy stays marked and can be inserted again.
				if (m.Cut) { s.InsertCut(m.First, m.Last, columns, first); _marked = null; }
				else s.InsertCopied(m.Sheet, m.First, m.Last, columns, first);
				Invalidate();
			}), true);
		else
			menu.Add("&Insert", insertName, () => Guard(() =>
			{
				if (columns) s.InsertColumns(first, n);
				else s.InsertRows(first, n);
			}), !_readOnly);

		menu.Add("&Delete", columns ? "delete-table-columns" : "delete-table-rows", () => Guard(() =>
		{
			if (columns) s.DeleteColumns(first, n);
			else s.DeleteRows(first, n);
		}), !_readOnly);
		// Read-only is checked again when the item runs, not only when the menu is built.
		menu.Add("Clear Co&ntents", "clear-all", () => { if (!_readOnly) s.ClearContents(Clip(sel)); }, !_readOnly);

		menu.Line();
		menu.Add("&Format Cells…", "format-cells", ShowFormatCells, !_readOnly);
		menu.Add(columns ? "Column &Width…" : "&Row Height…", null,
			() => AskSize(s, columns, first, last), !_readOnly && n <= 100000);
		menu.Add("&Hide", "hide", () => Guard(() =>
		{
			if (columns) s.HideColumns(first, last);
			else s.HideRows(first, last);
		}), !_readOnly && n <= 100000);
		// Unhide is enabled only if at least one hidden line lies inside the selection.
		bool any = (columns ? s.HiddenColumns : s.HiddenRows).Any(i => i >= first && i <= last);
		menu.Add("&Unhide", "show", () => Guard(() =>
		{
			// The indices are copied to a list before any is unhidden, so the loop never reads the
			// collection while it is being changed.
			foreach (int i in (columns ? s.HiddenColumns : s.HiddenRows).Where(i => i >= first && i <= last).OrderBy(i => i).ToList())
				if (columns) s.UnhideColumns(i, i); else s.UnhideRows(i, i);
		}), !_readOnly && any);
		return menu;
	}

	/// <summary>
	/// Freezing performs immediately. The frame it sets is the origin that
	/// existed before, floored at the new border, so the grid stays put and
	/// scrolling continues from there.
	/// </summary>
	public void Freeze(FreezeKind kind)
	{
		Worksheet? s = Sheet;
		if (s == null) return;
		// A pending edit is committed before the panes change.
		CommitEdit();
		var (orow, ocol) = TopLeft;
		// At the active cell, everything above and left of it is frozen. Any other kind maps to
		// (0, 0), which freezes nothing.
		var (rows, cols) = kind switch
		{
			FreezeKind.AtActiveCell => (Math.Max(0, s.ActiveCell.Row), Math.Max(0, s.ActiveCell.Column)),
			FreezeKind.TopRow => (1, 0),
			FreezeKind.FirstColumn => (0, 1),
			_ => (0, 0),
		};
		// Frozen panes are capped at 1000 rows and 100 columns, however far down or right the
		// active cell is.
		Guard(() => s.FreezePanes(Math.Min(rows, 1000), Math.Min(cols, 100)));
		// The scroll origin is the one from before, floored at the new border. Viewing from row 3
		// and freezing 10 rows gives origin row 10; viewing from row 40 stays at row 40.
		_scroll[s] = (Math.Max(orow, s.FrozenRows), Math.Max(ocol, s.FrozenColumns));
		UpdateScrollBars();
		Invalidate();
	}

	/// <summary>
	/// Asks how to combine the selected cells, then combines them.
	/// </summary>
	public void ShowCombine()
	{
		Worksheet? s = Sheet;
		if (s == null || _readOnly) return;
		CommitEdit();
		CellRange selected = Clip(s.Selection);
		// One cell cannot be combined, so the dialog is not opened.
		if (selected.IsSingleCell)
		{
			StratumMessageBox.Show(FindForm(), "Select the cells to combine first: two or more.", "Combine",
				MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			return;
		}
		using var dialog = new CombineForm(s, selected);
		if (dialog.ShowDialog(FindForm()) == System.Windows.Forms.DialogResult.OK) Combine(selected, dialog.Options);
	}
	public void ShowDuplicate()
	{
		Worksheet? s = Sheet;
		if (s == null || _readOnly) return;
		CommitEdit();
		// Either shape: drag over the rows and a column of numbers, or click
		// one cell of the data and its region is used.
		CellRange range = Clip(s.Selection);
		// A single clicked cell stands for its whole region. If the region is still one cell,
		// there is nothing to duplicate.
		if (range.IsSingleCell) range = s.CurrentRegion(s.ActiveCell);
		if (range.IsSingleCell)
		{
			StratumMessageBox.Show(FindForm(), "Select the rows to duplicate, with a column of numbers saying how many times.", "Duplicate",
				MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			return;
		}
		using var dialog = new DuplicateForm(s, range);
		if (dialog.ShowDialog(FindForm()) == System.Windows.Forms.DialogResult.OK) Duplicate(range, dialog.Options);
	}

	/// <summary>Does the duplicating, on its own. <see cref="ShowDuplicate"/> asks; scripts and tests call this.</summary>
	internal void Duplicate(CellRange range, DuplicateOptions options)
	{
		Worksheet? s = Sheet;
		if (s == null || _readOnly) return;
		Guard(() => s.Duplicate(range, options));
		UpdateScrollBars();
		Invalidate();
	}

	/// <summary>Does the combining, on its own. <see cref="ShowCombine"/> asks; scripts and tests call this.</summary>
	internal void Combine(CellRange range, CombineOptions options)
	{
		Worksheet? s = Sheet;
		if (s == null || _readOnly) return;
		Guard(() =>
		{
			System.Collections.Generic.IReadOnlyList<CellAddress> made = s.Combine(range, options);
			// The new cells are selected from the first made to the last, and nothing is selected
			// when none were made.
			if (made.Count > 0) s.Select(Expand(new CellRange(made[0], made[made.Count - 1])), made[0]);
		});
		UpdateScrollBars();
		Invalidate();
	}

	/// <summary>
	/// Paste Special: pastes what was last cut or copied, as the kind says.
	/// Anything else goes through the ordinary paste.
	/// </summary>
	public void PasteAs(PasteKind kind)
	{
		Worksheet? s = Sheet;
		(Worksheet Sheet, CellRange Range, CellRange Source, bool Cut, string Text)? marked = _marked;
		if (s == null || _readOnly) return;
		// Paste Special only applies to a mark whose sheet is still in the book. Kind All, no
		// mark, no book or a removed sheet go through the ordinary paste.
		if (kind == PasteKind.All || marked == null || _book == null || !_book.Sheets.Contains(marked.Value.Sheet))
		{ Paste(); return; }
		CommitEdit();
		// The paste lands at the top-left of the selection, whatever its size.
		CellAddress to = s.Selection.TopLeft;
		Guard(() => s.PasteCopy(marked.Value.Sheet, marked.Value.Range, to, kind));
		Invalidate();
	}
	private void ShowPasteSpecial()
	{
		if (_readOnly || Sheet == null) return;
		using var dialog = new PasteSpecialForm();
		if (dialog.ShowDialog(FindForm()) == System.Windows.Forms.DialogResult.OK) PasteAs(dialog.Kind);
	}

	public void ShowFormatCells()
	{
		Worksheet? s = Sheet;
		if (s == null || _readOnly) return;
		CommitEdit();
		using FormatCellsForm dialog = FormatCellsFor(s);
		if (dialog.ShowDialog(FindForm()) == System.Windows.Forms.DialogResult.OK)
			ApplyFormatCells(s, dialog);
	}
	/// <summary>
	/// The dialog, with its state read off the current cell.
	/// </summary>
	internal FormatCellsForm FormatCellsFor(Worksheet s)
	{
		CellAddress cell = s.ActiveCell;
		var form = new FormatCellsForm(s.GetStyle(cell), s.GetValue(cell))
		{ MergedNow = s.MergeAt(cell) is { } m && m == s.Selection };
		return form;
	}
	internal void ApplyFormatCells(Worksheet s, FormatCellsForm form)
	{
		CellRange range = Clip(s.Selection);
		Guard(() => form.Apply(s, range));
		UpdateScrollBars();
		Invalidate();
	}

	// A whole row or column range that was cut or copied and is still marked;
	// a cut only counts on its own sheet.
	private (Worksheet Sheet, int First, int Last, bool Cut)? MarkedLines(Worksheet s, bool columns)
	{
		if (_marked is not { } m || _book == null || !_book.Sheets.Contains(m.Sheet)) return null;
		CellRange r = m.Source;
		// A marked range counts as whole columns only when it runs from row 0 to row 1048575, and
		// as whole rows only when it runs from column 0 to column 16383; anything narrower gives
		// null, and the header menu falls back to plain Insert.
		if (columns ? r.Top != 0 || r.Bottom != 1048575 : r.Left != 0 || r.Right != 16383) return null;
		// A copy can be inserted on any sheet of the book, but a cut only on the sheet it was cut
		// from.
		if (m.Cut && m.Sheet != s) return null;
		return (m.Sheet, columns ? r.Left : r.Top, columns ? r.Right : r.Bottom, m.Cut);
	}

	private void AskSize(Worksheet s, bool columns, int first, int last)
	{
		var culture = CultureInfo.CurrentCulture;
		// Column widths are in characters (Excel's unit); rows are in points.
		string now = columns
			? PixelsToCharacters(s.ColumnWidth(first)).ToString("0.##", culture)
			: (s.RowHeight(first) * 0.75).ToString("0.##", culture);
		string? text = StratumInputBox.Show(FindForm(),
			columns ? "Column width:" : "Row height:", columns ? "Column Width" : "Row Height", now);
		if (text == null) return;
		// The current culture is tried first, then the invariant one, so "1.5" is still accepted
		// where the decimal mark is a comma.
		if (!double.TryParse(text, NumberStyles.Float, culture, out double value)
			&& !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
		{
			StratumMessageBox.Show(FindForm(), "Type a number.", "StratumSheets",
				MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			return;
		}
		// The limits are 255 characters for a width and 409 points for a height. Zero is allowed.
		double max = columns ? 255 : 409;
		if (value < 0 || value > max)
		{
			StratumMessageBox.Show(FindForm(), $"Type a number from 0 to {max}.", "StratumSheets",
				MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			return;
		}
		// This is the reverse of the conversion above: 15 points gives 20 px.
		int px = columns ? CharactersToPixels(value) : (int)Math.Round(value / 0.75);
		Guard(() =>
		{
			if (columns) s.SetColumnWidth(first, last, px);
			else s.SetRowHeight(first, last, px);
		});
		UpdateScrollBars();
		Invalidate();
	}
	/// <summary>
	/// Draws a chart of the current selection: clicking a cell of it is enough, the
	/// region is found. The new chart becomes the selected picture and is scrolled
	/// into view.
	/// </summary>
	/// <param name="kind">The kind to draw it as.</param>
	/// <returns>The chart made, or <c>null</c> if there was nothing to chart.</returns>
	public SheetChart? InsertChart(ChartKind kind)
	{
		Worksheet? s = Sheet;
		if (s == null || _readOnly) return null;
		CommitEdit();
		// A single selected cell stands for its current region.
		CellRange range = s.Selection.IsSingleCell ? s.CurrentRegion(s.ActiveCell) : Clip(s.Selection);
		SheetChart? added = null;
		// added is only set inside the guarded call. Null means there is no chart to select or
		// scroll to.
		Guard(() => added = s.AddChart(range, kind));
		if (added != null) { _pictureName = added.Name; EnsureVisible(added.Cell); }
		Invalidate();
		return added;
	}

	/// <summary>
	/// Asks for the chart to draw over the selection, or the region around the
	/// active cell, and adds it as the selected picture.
	/// </summary>
	public void ShowInsertChart()
	{
		Worksheet? s = Sheet;
		if (s == null || _readOnly) return;
		CommitEdit();
		CellRange range = s.Selection.IsSingleCell ? s.CurrentRegion(s.ActiveCell) : Clip(s.Selection);
		if (range.IsSingleCell)
		{
			StratumMessageBox.Show(FindForm(), "Select the data to chart first: names and numbers.", "Insert Chart",
				MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			return;
		}
		using var form = new ChartForm(s, range, null);
		if (form.ShowDialog(FindForm()) != System.Windows.Forms.DialogResult.OK) return;
		SheetChart? added = null;
		// One workbook change: the chart is added and given the dialog's settings together.
		Guard(() => s.Workbook.Batch(() =>
		{
			SheetChart made = s.AddChart(form.Chart.Data, form.Chart.Kind);
			// The name comes from the chart just made, so applying the dialog's settings never
			// renames it.
			added = s.UpdateChart(made, form.Chart with { Name = made.Name });
		}));
		if (added != null) { _pictureName = added.Name; EnsureVisible(added.Cell); }
		Invalidate();
	}

	/// <summary>
	/// Opens the chart dialog on an existing chart and applies what was chosen to it.
	/// </summary>
	public void ShowEditChart(SheetChart chart)
	{
		Worksheet? s = Sheet;
		if (s == null || _readOnly) return;
		SheetChart? current = s.Chart(chart.Name);
		if (current == null) return;
		using var form = new ChartForm(s, current.Data, current);
		if (form.ShowDialog(FindForm()) != System.Windows.Forms.DialogResult.OK) return;
		// The existing name is kept whatever the dialog returns.
		Guard(() => s.UpdateChart(current, form.Chart with { Name = current.Name }));
		Invalidate();
	}

	// The right-click menu on a chart: edit it, change its kind, or delete it.
	// The checkmark marks what the chart now is.
	private void ShowChartMenu(Worksheet s, SheetChart chart, Point at)
	{
		// Right-clicking a chart selects it.
		_pictureName = chart.Name;
		Invalidate();
		var menu = new SheetMenu();
		menu.Add("&Edit Chart…", "chart", () => ShowEditChart(chart), !_readOnly);
		// The parent item does nothing itself and stays enabled so the submenu can open. Read-only
		// disables each kind instead.
		var convert = menu.Add("Change Chart &Type", null, () => { }, true);
		foreach (ChartKind k in Enum.GetValues<ChartKind>())
		{
			ChartKind kind = k;
			ToolStripMenuItem item = new(ChartForm.KindName(kind), null, (_, _) => Guard(() =>
			{
				// Fresh read: the chart may have changed since the menu was built.
				if (s.Chart(chart.Name) is { } c)
					s.UpdateChart(c, c with { Kind = kind });
			})) { Checked = chart.Kind == kind, Enabled = !_readOnly };
			convert.DropDownItems.Add(item);
		}
		menu.Line();
		menu.Add("&Delete Chart", "delete", () => DeleteSelectedPicture(), !_readOnly);
		menu.Show(this, at);
	}

	// The right-click menu on a picture. Reset Size keeps the picture where it
	// is and gives it back its drawing's own size in pixels.
	private void ShowPictureMenu(Worksheet s, SheetPicture picture, Point at)
	{
		_pictureName = picture.Name;
		Invalidate();
		var menu = new SheetMenu();
		menu.Add("&Delete Picture", "delete", () => DeleteSelectedPicture(), !_readOnly);
		menu.Add("&Reset Size", "image", () => Guard(() =>
		{
			if (s.Picture(picture.Name) is { } p)
				s.MovePicture(p, p.Cell, p.OffsetX, p.OffsetY, p.PixelWidth, p.PixelHeight);
		}), !_readOnly);
		menu.Show(this, at);
	}
	/// <summary>
	/// The box to press on a filtered column: a square at the bottom right of its
	/// heading cell, at least 9 pixels across.
	/// </summary>
	private Rectangle? FilterButtonRect(int column)
	{
		if (Sheet?.FilterRange is not { } f || column < f.Left || column > f.Right) return null;
		int w = ColW(column), h = RowH(f.Top);
		if (w <= 0 || h <= 0) return null;
		// The side is min(w, h) less S(2), capped at S(16) and never below 9 px, so in a very
		// small cell the button can be larger than the cell.
		int size = Math.Max(9, Math.Min(S(16), Math.Min(w, h) - S(2)));
		return new Rectangle(XOf(column) + w - size - S(2), YOf(f.Top) + h - size - S(2), size, size);
	}

	private int? FilterButtonAt(Point p)
	{
		if (Sheet?.FilterRange is not { } f || !CellArea.Contains(p)) return null;
		if (CellAt(p) is not { } cell || cell.Row != f.Top || cell.Column < f.Left || cell.Column > f.Right) return null;
		// The hit area is one pixel wider on every side than the drawn box.
		return FilterButtonRect(cell.Column) is { } r && Rectangle.Inflate(r, 1, 1).Contains(p) ? cell.Column : null;
	}

	private void DrawFilterButtons(Graphics g, Worksheet s, List<int> rows, List<int> cols)
	{
		// Nothing is drawn unless the heading row is among the rows being painted.
		if (s.FilterRange is not { } f || !rows.Contains(f.Top)) return;
		StratumPalette t = StratumTheme.Current;
		foreach (int c in cols)
		{
			if (c < f.Left || c > f.Right || FilterButtonRect(c) is not { } r) continue;
			// Highlighted when the column has a filter or a text condition.
			bool on = s.ColumnFilter(c) != null || s.ColumnCondition(c) != null;
			using (var fill = new SolidBrush(on ? t.Selection : t.WindowBack)) g.FillRectangle(fill, r);
			using (var border = new Pen(on ? t.Accent : t.Border)) g.DrawRectangle(border, r.X, r.Y, r.Width - 1, r.Height - 1);
			// The smoothing mode is put back in finally, so drawing that follows is not left
			// antialiased.
			System.Drawing.Drawing2D.SmoothingMode smoothing = g.SmoothingMode;
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			using var arrow = new SolidBrush(on ? t.Accent : t.Glyph);
			try
			{
				if (on)
				{
					// A funnel, when the column is filtered.
					float l = r.X + r.Width * 0.12f, rr = r.X + r.Width * 0.62f, mid = (l + rr) / 2, top = r.Y + r.Height * 0.22f;
					float waist = r.Y + r.Height * 0.5f, bottom = r.Bottom - r.Height * 0.2f;
					g.FillPolygon(arrow, [new PointF(l, top), new PointF(rr, top), new PointF(mid + 1, waist), new PointF(mid + 1, bottom),
						new PointF(mid - 1, bottom - 1.5f), new PointF(mid - 1, waist)]);
					// With a small drop-down arrow beside it.
					float dl = r.Right - r.Width * 0.3f, dt = r.Y + r.Height * 0.55f, d = r.Width * 0.14f;
					g.FillPolygon(arrow, [new PointF(dl - d, dt - d / 2), new PointF(dl + d, dt - d / 2), new PointF(dl, dt + d)]);
				}
				else
				{
					float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f + 1, e = r.Width * 0.22f;
					g.FillPolygon(arrow, [new PointF(cx - e, cy - e / 2), new PointF(cx + e, cy - e / 2), new PointF(cx, cy + e * 0.75f)]);
				}
			}
			finally { g.SmoothingMode = smoothing; }
		}
	}

	/// <summary>
	/// Opens the drop-down under a filtered column's button.
	/// </summary>
	public void ShowFilter(int column)
	{
		if (FilterPanelFor(column) is not { } panel || FilterButtonRect(column) is not { } button) return;
		// Right-aligned to the button, so the drop-down grows down and left from
		// the column's corner rather than off the right of the control.
		int left = Math.Max(0, Math.Min(button.Right - panel.Width, Width - panel.Width));
		panel.ShowAt(this, new Point(left, button.Bottom + 1));
	}

	private void SortFilter(int column, bool descending)
	{
		CellRange? area = Sheet?.FilterRange;
		if (Sheet is not { } s || area is not { } f || _readOnly) return;
		// One workbook change for the sort and the refilter together.
		Guard(() => s.Workbook.Batch(() => { s.Sort(f, column, descending, hasHeader: true); s.ReapplyFilter(); }));
		Invalidate();
	}

	/// <summary>
	/// The Filter toolbar button: draws the header's drop-downs on a sheet that has
	/// none, or takes them off, the selection's first row being the headings.
	/// </summary>
	public void ToggleFilter()
	{
		Worksheet? s = Sheet;
		if (s == null) return;
		CommitEdit();
		Guard(() => s.ToggleAutoFilter(s.Selection));
		UpdateScrollBars();
		Invalidate();
	}

	/// <summary>
	/// Clears every column filter at once: the toolbar's Clear.
	/// </summary>
	public void ClearFilters()
	{
		if (Sheet is not { } s) return;
		Guard(s.ClearFilters);
		UpdateScrollBars();
		Invalidate();
	}

	/// <summary>
	/// The Reapply toolbar button: runs the sheet's filters again.
	/// </summary>
	public void ReapplyFilter()
	{
		Worksheet? s = Sheet;
		if (s == null) return;
		CommitEdit();
		Guard(s.ReapplyFilter);
		UpdateScrollBars();
		Invalidate();
	}
}
