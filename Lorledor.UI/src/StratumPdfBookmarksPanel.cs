/*
 * Shows a PDF's bookmark outline as a toolbar, a debounced search row and a custom-drawn tree, all
 * drawn from a BookmarkModel that the bound StratumPdf supplies. User actions don't edit the
 * model: toolbar clicks, menu items, keys and mouse gestures become string commands that Command
 * passes to the document's BookmarkAsync. The document raises BookmarksChanged, and Reload then
 * fetches a fresh model, lays out and repaints. The nested bar and list read the owner's model
 * field on each paint and hit-test, so they see a new model as soon as Reload swaps it in. Rename
 * requests from the document and double clicks both open the list's inline text box, which sends a
 * "set" command when it closes with a kept, non-empty title.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lorledor.UI;

/// <summary>
/// The Bookmarks tool window: a toolbar, a search box with a match count, and the outline tree. Everything draws in
/// our own palette, and the toolbar buttons grey out when they don't apply. Right-clicking a row selects it and opens
/// a context menu with the same commands.
/// </summary>
[ToolboxItem(false)]
public class StratumPdfBookmarksPanel : StratumPdfPanelBase
{
    private readonly Panel filterRow = new() { Dock = DockStyle.Top };
    private readonly StratumTextBox filterBox = new() { PlaceholderText = "Search bookmarks" };
    private readonly Label countLabel = new() { TextAlign = ContentAlignment.MiddleRight };
    private readonly BookmarkBar bar;
    private readonly StratumScroll scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly BookmarkList list;
    /// <summary>
    /// Debounce for the search box: each keystroke restarts the 150 ms countdown, so typing four
    /// letters quickly sends a single filter command carrying all four.
    /// </summary>
    private readonly System.Windows.Forms.Timer filterTimer = new() { Interval = 150 };
    /// <summary>
    /// Replaced whole by Reload; the bar and list reach it through the owner instead of keeping
    /// their own reference.
    /// </summary>
    private BookmarkModel model = new();
    /// <summary>
    /// True while Reload writes the engine's filter into the box, so that programmatic change
    /// doesn't restart the timer and send the same filter back as a command.
    /// </summary>
    private bool syncingFilter;
    /// <summary>
    /// Built again on each ShowMenu so item states match the current toolbar flags; the previous
    /// menu is disposed at that point.
    /// </summary>
    private ContextMenuStrip? menu;

    public StratumPdfBookmarksPanel()
    {
        // Created here rather than in a field initializer because it needs this panel as its
        // owner; the list below is made the same way.
        bar = new BookmarkBar(this) { Dock = DockStyle.Top };
        filterRow.Height = Dpi.Units(this, 30);
        filterRow.Controls.AddRange(new Control[] { filterBox, countLabel });
        filterRow.Resize += (_, _) => LayoutFilterRow();
        filterBox.TextChanged += (_, _) =>
        {
            if (syncingFilter) return;
            // Stopping before starting makes the interval count from the latest keystroke, not the
            // first.
            filterTimer.Stop();
            filterTimer.Start();
        };
        filterTimer.Tick += (_, _) =>
        {
            // Stopped first so one pause sends one filter command instead of one every 150 ms.
            filterTimer.Stop();
            Command("filter", arg: filterBox.Text);
        };
        // Esc clears a live filter.
        filterBox.KeyDown += (_, e) =>
        {
            // Clearing the text raises TextChanged, so after the debounce an empty filter command
            // goes to the document; with an empty box Escape is left alone.
            if (e.KeyCode == Keys.Escape && filterBox.Text.Length > 0) { e.SuppressKeyPress = true; filterBox.Text = ""; }
        };

        list = new BookmarkList(this);
        scroll.Controls.Add(list);
        scroll.Resize += (_, _) => LayoutList();
        // Docked controls added later take their edge first, so the bar ends up topmost, the
        // filter row under it, and the scroll area fills what remains.
        Controls.Add(scroll);
        Controls.Add(filterRow);
        Controls.Add(bar);
        Themed();
    }

    /// <summary>
    /// Only the count label needs a colour set here; the bar and list take StratumTheme colours
    /// each time they paint.
    /// </summary>
    protected override void Themed() =>
        countLabel.ForeColor = StratumTheme.DisabledText;

    internal BookmarkModel Model => model;
    internal BookmarkList List => list;
    internal StratumTextBox FilterBox => filterBox;
    internal string CountText => countLabel.Text;
    internal BookmarkBar Bar => bar;

    protected override void Bind(StratumPdf pdf)
    {
        pdf.BookmarksChanged += OnModelChanged;
        pdf.BookmarkRenameRequested += OnRenameRequested;
    }

    /// <summary>
    /// Detaches exactly the two handlers Bind attached, so a document that is no longer bound stops
    /// driving this panel.
    /// </summary>
    protected override void Unbind(StratumPdf pdf)
    {
        pdf.BookmarksChanged -= OnModelChanged;
        pdf.BookmarkRenameRequested -= OnRenameRequested;
    }

    private void OnModelChanged(object? _, EventArgs __) => Reload();

    // Defer the rename until the pending model updates have been processed.
    private void OnRenameRequested(object? _, StratumPdfPanelEventArgs e) => BeginInvoke(new Action(() => list.StartRename(e.Panel)));

    protected override void Reload()
    {
        // With no document bound, a fresh empty model is used, which makes the list paint its
        // "Open a document" message.
        model = Pdf?.Bookmarks ?? new BookmarkModel();
        // The count shows only while a filter is active, e.g. "3 of 12"; with no filter the label
        // is cleared and LayoutFilterRow gives it zero width.
        countLabel.Text = model.Filter.Length == 0 ? "" : $"{model.Listed} of {model.Total}";
        // The engine is the owner of the filter text, but on the countdown of a debounce it may trail what's typed
        // — only re-sync while the box isn't focused and isn't counting down to keep its own answer.
        if (!filterTimer.Enabled && !filterBox.ContainsFocus && filterBox.Text != model.Filter)
        {
            syncingFilter = true;
            try { filterBox.Text = model.Filter; } finally { syncingFilter = false; }
        }
        // Layout follows the model swap because the label width and the list height both depend on
        // the new data.
        LayoutFilterRow();
        LayoutList();
        bar.Invalidate();
        list.Invalidate();
    }

    private void LayoutFilterRow()
    {
        // Right-aligns the count at its measured width and gives the search box the rest: in a 200
        // px row with a 40 px label and a 3 px gap, the label sits at x=157 and the box is 151 px
        // wide.
        var gap = Dpi.Units(this, 3);
        var width = countLabel.Text.Length == 0 ? 0 : System.Windows.Forms.TextRenderer.MeasureText(countLabel.Text, Font).Width + Dpi.Units(this, 6);
        countLabel.SetBounds(filterRow.Width - gap - width, gap, width, filterRow.Height - 2 * gap);
        // The box is centred vertically but kept at least one gap from the top, and never narrower
        // than 30.
        filterBox.SetBounds(gap, Math.Max(gap, (filterRow.Height - filterBox.Height) / 2), Math.Max(30, filterRow.Width - 3 * gap - width), filterBox.Height);
    }

    /// <summary>The tree always spans the scroll viewport's full width (so highlight and hit-testing never stop short)
    /// and at least as tall as its rows, wheel offset included.</summary>
    private void LayoutList()
    {
        // With no rows, three rows of height are reserved, which matches the three-row box the
        // empty-state message is drawn in.
        var rows = Math.Max(1, model.Rows.Count == 0 ? 3 : model.Rows.Count); // empty states get a few rows of height
        // The vertical scrollbar's width is taken off when it shows, so rows end at the bar
        // instead of under it; the width never drops below 10.
        var width = Math.Max(10, scroll.ClientSize.Width - (scroll.VerticalScroll.Visible ? scroll.VerticalScroll.Bar.Width : 0));
        // Placing the list at AutoScrollPosition.Y, which is zero or negative, keeps the current
        // scroll offset across relayouts; e.g. 20 rows of 22 units need 444 units unless the
        // viewport is taller.
        list.SetBounds(0, scroll.AutoScrollPosition.Y, width, Math.Max(scroll.ClientSize.Height, rows * list.RowHeight + Dpi.Units(this, 4)));
    }

    /// <summary>
    /// Every UI action goes through here; with no document bound it returns a finished task holding
    /// false.
    /// </summary>
    internal Task<bool> Command(string cmd, string id = "", object? arg = null) =>
        Pdf?.BookmarkAsync(cmd, id, arg) ?? Task.FromResult(false);

    internal void ShowMenu(Point screen)
    {
        // Menu items are enabled from the same Toolbar flags as the toolbar buttons, so the two
        // agree for a given model.
        var bar = model.Toolbar;
        menu?.Dispose();
        menu = new ContextMenuStrip { Font = StratumTheme.Font };
        // Rename is enabled by any selected row instead of by a toolbar flag.
        Item("Rename", "rename", model.Rows.Any(r => r.Selected));
        menu.Items.Add(new ToolStripSeparator());
        Item("Add Entry", "add", bar.Add);
        Item("Add Child", "child", bar.Child);
        menu.Items.Add(new ToolStripSeparator());
        Item("Duplicate", "setdest", bar.Setdest, "Ctrl+D");
        Item("Delete Entry", "del", bar.Del, "Del");
        menu.Items.Add(new ToolStripSeparator());
        Item("Move Up", "up", bar.Up);
        Item("Move Down", "down", bar.Down);
        Item("Indent", "indent", bar.Indent);
        Item("Outdent", "outdent", bar.Outdent);
        menu.Items.Add(new ToolStripSeparator());
        Item("Copy Entry", "setdest", bar.Setdest);
        menu.Show(screen);

        // Each item sends its command with an empty id; the right click that opens this menu has
        // already sent focus for its row.
        void Item(string text, string cmd, bool enabled, string shortcut = "")
        {
            var it = new ToolStripMenuItem(text) { Enabled = enabled, ShortcutKeyDisplayString = shortcut };
            it.Click += (_, _) => Command(cmd);
            menu.Items.Add(it);
        }
    }

    /// <summary>
    /// The menu and timer aren't child controls, so they are disposed here; the bar and list are
    /// disposed with the panel's child controls in the base call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            menu?.Dispose();
            filterTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>The toolbar strip: a row of icon(+label) buttons that grey out when they don't apply.</summary>
    internal sealed class BookmarkBar : Control
    {
        private readonly StratumPdfBookmarksPanel owner;
        /// <summary>
        /// Index of the button under the mouse, or -1; only a change of index updates the tooltip
        /// and repaints.
        /// </summary>
        private int hover = -1;
        private readonly ToolTip toolTip = new();

        public BookmarkBar(StratumPdfBookmarksPanel owner)
        {
            this.owner = owner;
            // Fully owner-drawn and double-buffered, with a repaint on every resize.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Dpi.Units(this, 28);
        }

        /// <summary>
        /// Built from the model's Toolbar flags on each read, so enabled states follow the latest
        /// Reload; Boxes and OnPaint pair entries with rectangles by index, so order matters.
        /// </summary>
        internal (string Icon, string Label, string Tip, bool Enabled, string Cmd)[] Buttons
        {
            get
            {
                var t = owner.model.Toolbar;
                return new[]
                {
                    ("add",    "Add", "Add Entry (Ctrl+B)", t.Add,     "add"),
                    ("child",  "", "Add Child (Ctrl+hyphen)", t.Child, "child"),
                    ("set",    "", "Rename (F2)", t.Rename, "rename"),
                    ("del",    "", "Delete Entry (Del)", t.Del, "del"),
                    ("up",     "", "Move Up", t.Up,     "up"),
                    ("down",   "", "Move Down", t.Down,   "down"),
                    ("indent", "", "Indent", t.Indent, "indent"),
                    ("outdent","", "Outdent", t.Outdent, "outdent"),
                    ("setdest","", "Copy Entry (Ctrl+D)", t.Setdest, "setdest"),
                };
            }
        }

        internal System.Collections.Generic.List<Rectangle> Boxes()
        {
            var r = new System.Collections.Generic.List<Rectangle>();
            // Buttons run left to right from x=3 with 1-unit gaps; an icon-only button is 16 + 2×4
            // = 24 units wide, and a labelled one adds its text width plus another 4.
            var x = Dpi.Units(this, 3);
            var icon = Dpi.Units(this, 16);
            var pad = Dpi.Units(this, 4);
            // Each box is inset 3 units from the top and leaves 3 at the bottom.
            var h = Height - Dpi.Units(this, 6);
            foreach (var b in Buttons)
            {
                var w = icon + 2 * pad + (b.Label.Length > 0 ? System.Windows.Forms.TextRenderer.MeasureText(b.Label, Font).Width + pad : 0);
                r.Add(new Rectangle(x, Dpi.Units(this, 3), w, h));
                x += w + Dpi.Units(this, 1);
            }
            return r;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(StratumTheme.WindowBack);
            // Bottom border separating the toolbar from the filter row.
            using (var p = new Pen(StratumTheme.Border)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            var boxes = Boxes();
            var buttons = Buttons;
            var icon = Dpi.Units(this, 16);
            var pad = Dpi.Units(this, 4);
            for (int i = 0; i < boxes.Count; i++)
            {
                var b = buttons[i];
                var box = boxes[i];
                // Only enabled buttons show the hover fill, so a greyed button gives no hover cue.
                if (i == hover && b.Enabled) using (var brush = new SolidBrush(StratumTheme.ButtonHover)) g.FillRectangle(brush, box);
                LayerIcons.Draw(g, b.Icon, new Rectangle(box.X + pad, box.Y + (box.Height - icon) / 2, icon, icon), b.Enabled ? 1f : 0.35f);
                if (b.Label.Length > 0)
                    TextRenderer.DrawText(g, b.Label, Font, new Rectangle(box.X + pad + icon + pad, box.Y, box.Width - icon - 2 * pad, box.Height),
                        b.Enabled ? StratumTheme.Text : StratumTheme.DisabledText, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // FindIndex gives -1 outside every box, which clears the hover and removes the
            // tooltip.
            var i = Boxes().FindIndex(b => b.Contains(e.Location));
            if (i == hover) return;
            hover = i;
            toolTip.SetToolTip(this, i >= 0 ? Buttons[i].Tip : null);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Commands fire on the left press, not on release.
            if (e.Button != MouseButtons.Left) return;
            var i = Boxes().FindIndex(b => b.Contains(e.Location));
            // A hit on a greyed button does nothing.
            if (i >= 0 && Buttons[i].Enabled) owner.Command(Buttons[i].Cmd);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) toolTip.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>The outline tree: fixed-height rows, twisties at the indent, a highlight band behind selected rows,
    /// keyboard (F2 / Del), and mouse — single click selects, double click renames in place, right click opens the menu.</summary>
    internal sealed class BookmarkList : Control
    {
        private readonly StratumPdfBookmarksPanel owner;
        /// <summary>
        /// Set and cleared together with renamingId; while renamingId matches a row, OnPaint skips
        /// that row's title so it isn't drawn under the box.
        /// </summary>
        private StratumTextBox? renameBox;
        private string? renamingId;

        public BookmarkList(StratumPdfBookmarksPanel owner)
        {
            this.owner = owner;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            // Lets the tree take keyboard focus so F2 and Del reach it.
            TabStop = true;
        }

        /// <summary>
        /// At least 22 units, or the font height plus 6, whichever is larger.
        /// </summary>
        internal int RowHeight => Math.Max(Dpi.Units(this, 22), FontHeights.Of(Font) + Dpi.Units(this, 6));

        private System.Collections.Generic.List<BookmarkRowModel> Rows => owner.model.Rows;

        /// <summary>
        /// Rows stack below a 2-unit top margin: at 22 units a row, row 3 starts at y = 2 + 66 =
        /// 68.
        /// </summary>
        internal Rectangle RowRect(int i) => new(0, Dpi.Units(this, 2) + i * RowHeight, Width, RowHeight);

        internal Rectangle TwistyRect(int i)
        {
            var r = RowRect(i);
            // The twisty moves right 16 units per depth level: depth 2 puts it at x = 4 + 32 = 36,
            // and it is 12 units wide.
            return new Rectangle(Dpi.Units(this, 4) + Rows[i].Depth * Dpi.Units(this, 16), r.Y, Dpi.Units(this, 12), r.Height);
        }

        private Rectangle TitleRect(int i)
        {
            var t = TwistyRect(i);
            var icon = Dpi.Units(this, 16);
            var gap = Dpi.Units(this, 3);
            // The title follows the twisty, a gap, the 16-unit icon and another gap, and is never
            // narrower than 10.
            return new Rectangle(t.Right + gap + icon + gap, t.Y, Math.Max(10, Width - t.Right - icon - 2 * gap - Dpi.Units(this, 4)), t.Height);
        }

        internal int RowAt(Point p)
        {
            // A linear scan; points in the top margin or below the last row give -1.
            for (int i = 0; i < Rows.Count; i++) if (RowRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(StratumTheme.EditorBack);
            var m = owner.model;
            if (!m.Open || Rows.Count == 0)
            {
                // Without a document, that message wins over the filter message; with an empty
                // filter, the no-bookmarks message is shown.
                var msg = !m.Open ? "Open a document to see its bookmarks."
                    : m.Filter.Length > 0 ? $"No bookmark matches \u201C{m.Filter}\u201D."
                    : "This document has no bookmarks. Add entries here, or Import from a template.";
                TextRenderer.DrawText(g, msg, Font, new Rectangle(Dpi.Units(this, 8), Dpi.Units(this, 8), Width - Dpi.Units(this, 16), RowHeight * 3),
                    StratumTheme.DisabledText, TextFormatFlags.WordBreak | TextFormatFlags.Top | TextFormatFlags.Left);
                return;
            }
            var icon = Dpi.Units(this, 16);
            for (int i = 0; i < Rows.Count; i++)
            {
                var row = Rows[i];
                var rowRect = RowRect(i);
                // Rows outside the invalidated area are skipped.
                if (!e.ClipRectangle.IntersectsWith(rowRect)) continue;
                if (row.Selected) using (var brush = new SolidBrush(StratumTheme.Selection)) g.FillRectangle(brush, rowRect);
                var twisty = TwistyRect(i);
                // Only rows with children get a twisty: ">" when collapsed, "v" when expanded.
                if (row.Kids)
                    TextRenderer.DrawText(g, row.Collapsed ? ">" : "v", Font, twisty, StratumTheme.DisabledText, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                LayerIcons.Draw(g, "bookmark", new Rectangle(twisty.Right + Dpi.Units(this, 3), rowRect.Y + (rowRect.Height - icon) / 2, icon, icon), row.Dead ? 0.45f : 1f);
                // A font is made for each row and disposed at the end of that loop pass by the
                // using declaration.
                using var font = new Font(Font, row.Dead ? FontStyle.Italic : FontStyle.Regular);
                if (renamingId != row.Id)
                    TextRenderer.DrawText(g, row.Title, font, TitleRect(i),
                        row.Match && !row.Dead ? StratumTheme.Text : StratumTheme.DisabledText,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus on any press, even below the last row, so keys go to the tree
            // afterwards.
            Focus();
            var i = RowAt(e.Location);
            if (i < 0) return;
            var row = Rows[i];
            if (e.Button == MouseButtons.Right)
            {
                // Focus first (which selects the row), then pop the menu where the cursor is.
                var at = PointToScreen(e.Location);
                // The continuation runs on the UI thread after the focus command finishes,
                // whatever its result, and BeginInvoke defers the menu one more message; the menu
                // builds its items from whichever model is current then.
                owner.Command("focus", row.Id).ContinueWith(_ => BeginInvoke(new Action(() => owner.ShowMenu(at))),
                    System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            // A left press on the twisty of a row with children toggles it without sending select.
            if (row.Kids && TwistyRect(i).Contains(e.Location)) { owner.Command("toggle", row.Id); return; }
            // The first click of a double click has already sent select.
            if (e.Clicks >= 2)
            {
                // Focus the row first, then start editing it on the next idle turn.
                owner.Command("focus", row.Id).ContinueWith(_ => BeginInvoke(new Action(() => StartRename(row.Id))),
                    System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }
            owner.Command("select", row.Id);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var i = RowAt(e.Location);
            // Shows the hand cursor only over a twisty that can toggle.
            Cursor = i >= 0 && Rows[i].Kids && TwistyRect(i).Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        }

        // F2 / Del are this tree's keyboard verbs.
        protected override bool IsInputKey(Keys keyData) =>
            keyData == Keys.F2 || keyData == Keys.Delete || base.IsInputKey(keyData);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Both keys go to the document as commands with an empty id, and are marked handled.
            if (e.KeyCode == Keys.F2) { owner.Command("rename"); e.Handled = true; }
            else if (e.KeyCode == Keys.Delete) { owner.Command("del"); e.Handled = true; }
        }

        // ─── Inline rename: a text box placed over the title's position. Enter confirms, Esc abandons, focus loss confirms.

        internal void StartRename(string id)
        {
            var index = Rows.FindIndex(r => r.Id == id);
            // An id that isn't in the current rows is ignored, e.g. when a reload removed it
            // before this deferred call ran.
            if (index < 0) return;
            // Closes any open box without refocusing the tree, so only one rename box exists at a
            // time.
            EndRename(false);
            renamingId = id;
            var box = new StratumTextBox { Text = Rows[index].Title, Bounds = Rectangle.Inflate(TitleRect(index), 0, -1) };
            renameBox = box;
            // Enter, Escape and Leave can each call Finish for the same box, so this flag lets
            // only the first call act.
            var done = false;
            void Finish(bool keep)
            {
                if (done) return;
                done = true;
                // The text is read before EndRename removes the box.
                var title = box.Text.Trim();
                EndRename(commit: true);
                // Escape passes keep as false; a blank or whitespace-only title sends nothing.
                if (keep && title.Length > 0) owner.Command("set", id, title);
            }
            box.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Finish(true); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Finish(false); }
            };
            box.Leave += (_, _) => Finish(true);
            Controls.Add(box);
            Invalidate();
            // Focus moves only after the box is added to the tree.
            box.Focus();
            box.SelectAll();
        }

        private void EndRename(bool commit)
        {
            if (renameBox is null) return;
            var box = renameBox;
            renameBox = null;
            renamingId = null;
            Controls.Remove(box);
            BeginInvoke(new Action(box.Dispose)); // losing focus on the last keystroke is deferred a message or two; let it run out first
            // Committing returns focus to the tree so F2 and Del keep working; StartRename passes
            // false because a new box is about to take focus.
            if (commit) Focus();
            Invalidate();
        }

        internal StratumTextBox? RenameBox => renameBox;
    }
}
