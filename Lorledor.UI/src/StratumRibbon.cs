/*
 * Draws and runs an Office-style ribbon. A strip of page tabs, optionally led by a File tab, sits
 * above a body where the selected page's groups are laid out from left to right. LayoutGroups does
 * the measuring for the whole ribbon: painting, editor placement, key tips and accessibility all
 * call it. OnPaint and RefreshBoxes store its item boxes in fBoxes, and GetItemFromPoint and BoxOf
 * read them from there. Mouse, key tip, command search and accessible clicks all end in Press,
 * which also opens folded groups through one shared fold menu. At design time, a selection-service
 * hook, add tiles and an edit arrow create and choose pages, groups and items inside designer
 * transactions. At run time, a message filter handles Ctrl+F1 and closes a dropped page when the
 * user clicks elsewhere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Media;
using System.Windows.Forms;

namespace Lorledor.UI {

    /// <summary>An Office-style ribbon: a stack of titled pages, each a row of labelled groups.</summary>
    [ToolboxBitmap(typeof(StratumRibbon))]
    public class StratumRibbon : Control {

        /// <summary>Identifies the control in the Visual Studio property grid.</summary>
        [Category("Design"), Browsable(true), Description("Lorledor.UI 26.1, Windows Forms controls by Lorledor. Version 26.1.0. © 2026 Lorledor. All rights reserved."), ReadOnly(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), ParenthesizePropertyName(true)]
        public string About => StratumAbout.Stamp;

        /// <summary>
        /// Edge lengths in pixels of a large item's icon and of a small item's icon; DrawItem and
        /// KeyTipPoint both position things from them.
        /// </summary>
        const int fImageSize = 32, fSmallIconSize = 16;

        /// <summary>
        /// What the mouse is over, as GetItemFromPoint returns it: a page, an item, a design slot,
        /// a group, FileTabMarker or null. It is compared by reference so OnPaint can shade the hot
        /// tab, item or File tab.
        /// </summary>
        object fHot;
        /// <summary>
        /// The item held down between OnMouseDown and OnMouseUp; Press only runs if the button
        /// comes up over this same item, and leaving the control clears it.
        /// </summary>
        StratumRibbonItem fPressed;
        /// <summary>
        /// The tooltip text currently shown, kept so that moving within one item, or between items
        /// with the same tip, does not show it again.
        /// </summary>
        string fTipShown;
        EventHandler fSelectedPageChanged;
        ISelectionService fSelection;
        /// <summary>
        /// The page, group or item last chosen through the designer, framed by OnPaint; only
        /// ShowDesignChosen changes it.
        /// </summary>
        object fDesignChosen;
        /// <summary>
        /// Set while the ribbon itself changes the designer selection, so the SelectionChanged that
        /// change raises returns from OnDesignSelection at once instead of being handled again.
        /// </summary>
        bool fSimplePass;
        EventHandler fDesignChoiceChanged;
        /// <summary>
        /// The pages in order; PageCollection wraps it and is the only thing that adds or removes
        /// entries.
        /// </summary>
        readonly List<StratumRibbonPage> fPages = [];
        /// <summary>
        /// Item boxes from the latest layout, in layout order. OnPaint and RefreshBoxes replace the
        /// whole list, and hit tests, BoxOf and key tips read it.
        /// </summary>
        List<(StratumRibbonItem Item, Rectangle Box)> fBoxes = [];
        /// <summary>
        /// Design-time tiles and their boxes. LayoutGroups clears and refills the list on every
        /// layout, and OnPaint puts the edit arrow first so it wins the hit test over anything
        /// beneath it.
        /// </summary>
        readonly List<(DesignSlot Action, Rectangle Box)> fDesignSlots = [];
        /// <summary>
        /// Group boxes from the latest paint, used at design time to hit-test a click on a group's
        /// empty space.
        /// </summary>
        List<(StratumRibbonGroup Group, Rectangle Box)> fGroupBoxes = [];
        /// <summary>
        /// fSelectedIndex is -1 while no page is selected; PageCollection sets it directly when
        /// pages move so the selected page stays the same.
        /// </summary>
        readonly StratumToolTip fTip = new StratumToolTip { ShowAlways = true }; int fSelectedIndex = -1;
        /// <summary>
        /// The start of a multi-character key tip typed so far; SetKeyTips empties it on every
        /// call, even when the level does not change.
        /// </summary>
        string fKeyTipsTyped = "";
        /// <summary>
        /// Groups shown as a single button in the latest layout; OnPaint skips their captions
        /// because the button already shows the name.
        /// </summary>
        readonly HashSet<StratumRibbonGroup> fFolded = [];
        /// <summary>
        /// One fold button per group, created the first time the group folds and then reused. The
        /// button keeps the same identity across layouts, so hover, pressed state and Press can
        /// find it by reference.
        /// </summary>
        readonly Dictionary<StratumRibbonGroup, StratumRibbonButton> fFoldButtons = [];
        /// <summary>
        /// The one drop-down shared by every fold button; BuildFoldMenu refills it with a group's
        /// entries just before it is shown.
        /// </summary>
        readonly ContextMenuStrip fFoldMenu = new();
        bool fHideSingleTab = true;
        /// <summary>
        /// fDropped only matters while fMinimized is set: it says whether the page body is dropped
        /// open under the tabs.
        /// </summary>
        bool fMinimized, fDropped;
        /// <summary>
        /// The application-wide message filter, installed once the handle exists outside the
        /// designer and removed with the handle.
        /// </summary>
        RibbonDropFilter? fDropFilter;
        string? fFileTabText;
        /// <summary>
        /// None shows no key tips, Tabs shows page tabs and the reserved File and search tips, and
        /// Items shows the selected page's items.
        /// </summary>
        KeyTipLevel fKeyTipLevel;
        const int SmallRow = 12;
        /// <summary>
        /// Edge length of the square design-time Add item and Add page tiles.
        /// </summary>
        internal const int AddItemSize = 14;
        /// <summary>
        /// Width of the design-time Add group tile placed after the last group.
        /// </summary>
        const int AddGroupWidth = 78;
        internal enum DesignAction { AddPage, AddGroup, AddItem, EditItem }
        /// <summary>
        /// What the design-time add menu can create; ContextAdd maps each kind to a component type
        /// and its settings.
        /// </summary>
        internal enum DesignItemKind { LargeButton, SmallButton, Toggle, MenuButton, Text, EditorText, EditorCombo, EditorDate, EditorSpin }
        internal enum KeyTipLevel { None, Tabs, Items }
        /// <summary>
        /// Key tips reserved ahead of the page tips at the Tabs level, so AssignKeyTips never hands
        /// these letters to a page.
        /// </summary>
        internal const string SearchKeyTip = "Q", FileKeyTip = "F";
        /// <summary>
        /// Last-resort key tip characters, tried in this order once a target's own words and text
        /// have none free.
        /// </summary>
        const string FallbackKeyTips = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        /// <summary>
        /// Being a record, two slots with the same action and target compare equal; DesignClick
        /// relies on that to find a hit slot's box again in fDesignSlots.
        /// </summary>
        internal sealed record DesignSlot(DesignAction Action, object? Target);

        /// <summary>The marker the File tab's hit test and key tip stand for.</summary>
        static readonly object FileTabMarker = new object();

        /// <summary>The font the ribbon starts out using: the system message font, or the theme font
        /// where there is none.</summary>
        public static Font RibbonFont { get; } = SystemFonts.MessageBoxFont ?? StratumTheme.Font;

        /// <summary>Whether a design-time Add item tile opens its menu.</summary>
        internal static bool ShowAddItemMenu { get; set; } = true;

        /// <summary>
        /// Size of the on/off switch drawn at the right of a toggle item; SmallWidth and DrawItem
        /// leave room for it.
        /// </summary>
        internal const int SwitchWidth = 30, SwitchHeight = 14;
        /// <summary>
        /// Created on first use from the current Font and dropped in OnFontChanged, so it always
        /// matches the current font.
        /// </summary>
        Font fBoldFont;
        const int GroupCaptionHeight = 12;
        public const int FixedHeight = 128;

        /// <summary>
        /// The height set here passes through SetBoundsCore, which replaces it with TotalHeight, so
        /// the ribbon's height always follows from its font and state. No page exists yet, so
        /// HidesTabs is false and the strip counts. UserPaint together with AllPaintingInWmPaint
        /// and OptimizedDoubleBuffer leaves all drawing to OnPaint, done off-screen. The fold
        /// menu's Closed handler is attached only once, here.
        /// </summary>
        public StratumRibbon() {
            Font = RibbonFont;
            BackColor = StratumTheme.WindowBack;
            ForeColor = StratumTheme.Text;
            Dock = DockStyle.Top;
            Height = StripHeight + BodyHeight;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Pages = new PageCollection(this);
            TitleBarItems = new TitleBarItemCollection(this);
            QuickAccessItems = new QuickAccessCollection(this);
            fFoldMenu.Closed += UnbuildFoldMenu;
        }

        /// <summary>
        /// Overridden only so the ShouldSerializeFont method below goes with it; under the WinForms
        /// convention the designer writes the value only when that method returns true.
        /// </summary>
        public override Font Font {
            get => base.Font;
            set => base.Font = value;
        }
        /// <summary>
        /// The font is written out only when it differs from the starting RibbonFont.
        /// </summary>
        bool ShouldSerializeFont() => !Equals(Font, RibbonFont);

        public override Color BackColor {
            get => base.BackColor;
            set => base.BackColor = value;
        }
        /// <summary>
        /// Written out only when the back colour differs from the theme's window colour set in the
        /// constructor.
        /// </summary>
        bool ShouldSerializeBackColor() => BackColor != StratumTheme.WindowBack;

        public override Color ForeColor {
            get => base.ForeColor;
            set => base.ForeColor = value;
        }
        /// <summary>
        /// Written out only when the text colour differs from the theme's text colour set in the
        /// constructor.
        /// </summary>
        bool ShouldSerializeForeColor() => ForeColor != StratumTheme.Text;

        [DefaultValue(true), Category("Appearance"), Description("Hide the tab row when the ribbon has a single page (and no File tab).")]
        public bool HideSingleTab {
            get => fHideSingleTab;
            // A change alters HidesTabs and so the strip height, which is why it lays out again
            // rather than just repainting.
            set {
                if (fHideSingleTab == value) return;
                fHideSingleTab = value;
                ReLayout();
            }
        }
        /// <summary>
        /// The tabs are hidden only when all of these hold. Example: at run time, with one visible
        /// page, no File tab text and the ribbon not minimized, StripHeight becomes 0. A minimized
        /// ribbon always keeps its tabs, because the tabs are all it shows.
        /// </summary>
        internal bool HidesTabs => fHideSingleTab && !DesignTime && !fMinimized && string.IsNullOrEmpty(fFileTabText) && fPages.Count(p => p.Visible) == 1;
        /// <summary>
        /// For example, FontHeight 15 gives max(28, 27) = 28 pixels, and FontHeight 20 gives 32.
        /// </summary>
        int StripHeight => HidesTabs ? 0 : Math.Max(28, FontHeight + 12);

        /// <summary>The band under the groups their captions are drawn on.</summary>
        int CaptionHeight => Math.Max(20, FontHeight + 4);
        /// <summary>
        /// Height of one small-item row; three of these stack in one column of a group.
        /// </summary>
        int SmallHeight => Math.Max(24, FontHeight + 8);
        /// <summary>
        /// Worked through for FontHeight 15: CaptionHeight = 20, SmallHeight = 24, max(72, 67) + 20
        /// + 8 = 100, so BodyHeight is 100 and LargeHeight is 72. For FontHeight 20: caption 24,
        /// small 28, max(84, 77) + 24 + 8 = 116, and LargeHeight is 84, exactly three small rows.
        /// </summary>
        int BodyHeight => Math.Max(100, Math.Max(3 * SmallHeight, 37 + 2 * FontHeight) + CaptionHeight + 8);
        int FontHeight => FontHeights.Of(Font);
        /// <summary>
        /// The height of a large item box: the body less the caption band and 8 pixels of padding.
        /// </summary>
        int LargeHeight => BodyHeight - CaptionHeight - 8;
        internal int StripSpace => StripHeight;
        internal int CaptionSpace => CaptionHeight;                                            // the band the group captions are drawn on
        static Color BodyBack => StratumTheme.RibbonBack;                                                  // the page colour the groups sit on
        /// <summary>
        /// Linear blend per channel: t = 0 gives a and t = 1 gives b. For example, red 240 blended
        /// towards 40 at t = 0.45 gives 240 - 90 = 150. The three-argument FromArgb makes the
        /// result opaque.
        /// </summary>
        static Color Mix(Color a, Color b, double t) => Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * t),
                                                                       (int)Math.Round(a.G + (b.G - a.G) * t),
                                                                       (int)Math.Round(a.B + (b.B - a.B) * t));
        /// <summary>
        /// The colour of the strip's bottom line, the ribbon's bottom line and the lines between
        /// groups and between item sets.
        /// </summary>
        static Color Divider => Mix(BodyBack, StratumTheme.Border, 0.45);
        /// <summary>A button's hover/pressed/active shade, pulled slightly off the page colour towards
        /// the text colour so the highlight still reads when the page colour and the border colour
        /// are the same.</summary>
        static Color HoverBack => Mix(BodyBack, StratumTheme.Text, 0.08);
        /// <summary>
        /// Stronger than HoverBack, so an item held down reads darker than one merely hovered.
        /// </summary>
        static Color PressedBack => Mix(BodyBack, StratumTheme.Text, 0.16);
        /// <summary>
        /// Background for a checked non-toggle item; DrawItem also outlines it in a deeper accent.
        /// </summary>
        static Color CheckedBack => Mix(BodyBack, StratumTheme.Accent, 0.16);
        /// <summary>
        /// Four quarter arcs of diameter 2 × radius, one in each corner, joined into a closed
        /// figure. The -1 on the right and bottom arcs keeps them on the box's last pixel column
        /// and row, the same Width - 1 convention DrawRectangle uses elsewhere.
        /// </summary>
        static GraphicsPath Rounded(Rectangle r, int radius) {
            var path = new GraphicsPath();
            int d = radius * 2;
            path.AddArc(r.X, r.Y, d, d, 180, 90);
            path.AddArc(r.Right - d - 1, r.Y, d, d, 270, 90);
            path.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - d - 1, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }
        /// <summary>
        /// Switches to anti-aliasing only for this fill and then restores the caller's
        /// SmoothingMode.
        /// </summary>
        static void FillRounded(Graphics g, Color c, Rectangle r) {
            var previous = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(c);
            using var path = Rounded(r, radius: 4);
            g.FillPath(brush, path);
            g.SmoothingMode = previous;
        }
        /// <summary>Show rich text tags - &lt;b&gt;, &lt;br&gt;, &lt;color&gt; and &lt;image&gt; - in the ribbon's button tooltips.</summary>
        [DefaultValue(false), Category("Appearance"), Description("Format button tooltips with tags such as <b>, <br>, <color=accent> and <image=name>.")]
        public bool AllowHtmlToolTips {
            // Passes straight through to the shared tooltip, which does the tag formatting.
            get => fTip.AllowHtml;
            set => fTip.AllowHtml = value;
        }
        public event EventHandler SelectedPageChanged { add => fSelectedPageChanged += value; remove => fSelectedPageChanged -= value; }

        [Category("Ribbon"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Editor("System.ComponentModel.Design.CollectionEditor, System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public PageCollection Pages { get; }

        /// <summary>
        /// Implements both the generic and the non-generic IList, so the collection editor named
        /// above can work with it. Every change funnels through Insert or RemoveAt, which keep page
        /// ownership, the selected index and the layout in step.
        /// </summary>
        public sealed class PageCollection : IList<StratumRibbonPage>, IList {
            readonly StratumRibbon fOwner;
            internal PageCollection(StratumRibbon owner) { fOwner = owner; }

            public int Count => fOwner.fPages.Count;
            public StratumRibbonPage this[int index] {
                get => fOwner.fPages[index];
                // Replacing is a removal followed by an insertion, so both keep their ownership
                // and selection rules.
                set { RemoveAt(index); Insert(index, value); }
            }
            public void Add(StratumRibbonPage page) => Insert(fOwner.fPages.Count, page);
            public void AddRange(params StratumRibbonPage[] pages) {
                ArgumentNullException.ThrowIfNull(pages);
                foreach (var page in pages) Add(page);
            }
            /// <summary>
            /// Remembers the selected page by reference and recomputes its index after insertion.
            /// Example: selected index 2, insert at 0, and the same page is now at index 3, so
            /// SelectedPageChanged does not fire. When nothing was selected, the new page becomes
            /// selected and the event fires.
            /// </summary>
            public void Insert(int index, StratumRibbonPage page) {
                ArgumentNullException.ThrowIfNull(page);
                // Adding a page already in this ribbon does nothing, so duplicates never appear.
                if (fOwner.fPages.Contains(page)) return;
                // Takes the page out of any other ribbon first, so a page has only one owner.
                page.Owner?.Pages.Remove(page);
                page.Owner = fOwner;
                var kept = fOwner.SelectedPage;
                // Out-of-range indexes are clamped: -5 inserts at the front, and anything past the
                // end appends.
                fOwner.fPages.Insert(Math.Clamp(index, 0, fOwner.fPages.Count), page);
                // Lays out before fixing the selection, because the visible page count feeds
                // HidesTabs and so the height.
                fOwner.ReLayout();
                fOwner.fSelectedIndex = kept == null ? -1 : fOwner.fPages.IndexOf(kept);
                if (fOwner.fSelectedIndex < 0) fOwner.SelectedPage = page;
                fOwner.OnItemsChanged();
            }
            public bool Remove(StratumRibbonPage page) {
                int i = fOwner.fPages.IndexOf(page);
                if (i < 0) return false;
                RemoveAt(i);
                return true;
            }
            /// <summary>
            /// Throws from the list indexer for a bad index. When the removed page was selected,
            /// the page now at the same index takes over, or the last page if it was last. Example:
            /// removing selected index 2 of three selects min(2, 1) = 1. fSelectedIndex is cleared
            /// first so the setter sees a change and raises SelectedPageChanged.
            /// </summary>
            public void RemoveAt(int index) {
                var kept = fOwner.SelectedPage;
                var page = fOwner.fPages[index];
                fOwner.fPages.RemoveAt(index);
                fOwner.ReLayout();
                // The owner is cleared only after removal, so the page can be added elsewhere
                // without first being pulled out of this ribbon again.
                page.Owner = null;
                if (ReferenceEquals(kept, page)) {
                    fOwner.fSelectedIndex = -1;
                    fOwner.SelectedPage = fOwner.fPages.Count > 0 ? fOwner.fPages[Math.Min(index, fOwner.fPages.Count - 1)] : null;
                } else fOwner.fSelectedIndex = kept == null ? -1 : fOwner.fPages.IndexOf(kept);
                fOwner.OnItemsChanged();
            }
            /// <summary>
            /// Removes from the end one page at a time; each removal goes through RemoveAt, so
            /// selection events and ItemsChanged fire once per page.
            /// </summary>
            public void Clear() { while (fOwner.fPages.Count > 0) RemoveAt(fOwner.fPages.Count - 1); }
            public int IndexOf(StratumRibbonPage page) => fOwner.fPages.IndexOf(page);
            public bool Contains(StratumRibbonPage page) => fOwner.fPages.Contains(page);
            public void CopyTo(StratumRibbonPage[] array, int arrayIndex) => fOwner.fPages.CopyTo(array, arrayIndex);
            public bool IsReadOnly => false;
            public IEnumerator<StratumRibbonPage> GetEnumerator() => fOwner.fPages.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
            /// <summary>
            /// A value that is not a page fails the cast with an exception rather than being
            /// ignored.
            /// </summary>
            object IList.this[int index] { get => this[index]; set => this[index] = (StratumRibbonPage)value!; }
            bool IList.IsFixedSize => false;
            /// <summary>
            /// Returns the page's index, which for a duplicate is where the page already was, since
            /// Insert ignores it.
            /// </summary>
            int IList.Add(object? value) { Add((StratumRibbonPage)value!); return IndexOf((StratumRibbonPage)value!); }
            bool IList.Contains(object? value) => value is StratumRibbonPage p && Contains(p);
            int IList.IndexOf(object? value) => value is StratumRibbonPage p ? IndexOf(p) : -1;
            void IList.Insert(int index, object? value) => Insert(index, (StratumRibbonPage)value!);
            void IList.Remove(object? value) { if (value is StratumRibbonPage p) Remove(p); }
            bool System.Collections.ICollection.IsSynchronized => false;
            object System.Collections.ICollection.SyncRoot => this;
            void System.Collections.ICollection.CopyTo(Array array, int index) => ((System.Collections.ICollection)fOwner.fPages).CopyTo(array, index);
        }

        /// <summary>Hooks the designer's selection service while the ribbon is sited on a design surface.</summary>
        public override ISite? Site {
            get => base.Site;
            set {
                if (fSelection != null) fSelection.SelectionChanged -= OnDesignSelection;
                base.Site = value;
                // Hooks are attached only when this returns a service; with no site or no service
                // the ribbon does no design-time selection work.
                fSelection = StratumDesign.Selection(value);
                if (fSelection != null) {
                    fSelection.SelectionChanged += OnDesignSelection;
                    Application.Idle += OnDesignSelectionResolved;
                }
            }
        }

        /// <summary>Once the designer has placed the ribbon, build the title bar's add menu, a pinned
        /// menu and an item panel once, so they are ready before they are first needed.</summary>
        void OnDesignSelectionResolved(object? sender, EventArgs e) {
            Application.Idle -= OnDesignSelectionResolved;
            if (IsDisposed || !DesignTime) return;
            try {
                using (var menu = AddTitleBarItemMenu()) { menu.CreateControl(); menu.PerformLayout(); }
                // The pinned menu and item panel need an item to show, so they are warmed up only
                // on a ribbon form and only when some group holds an item.
                if (FindForm() is StratumRibbonForm form && Pages.SelectMany(p => p.Groups).SelectMany(g => g.Items).FirstOrDefault() is { } item) {
                    using (var pin = form.PinnedMenu(item)) { pin.CreateControl(); pin.PerformLayout(); }
                    using var panel = new StratumRibbonItemPanel(item); panel.CreateControl();
                }
            } catch (Exception) { }
        }

        /// <summary>Drive the ribbon selection from the design surface: a click on the ribbon chooses
        /// the page, group or item under the mouse, and a page, group or item chosen elsewhere is
        /// brought into view.</summary>
        void OnDesignSelection(object? sender, EventArgs e) {
            if (fSimplePass || fSelection == null) return;
            object? chosen = fSelection.PrimarySelection;
            object? answer = null;
            // MousePosition is in screen coordinates, so it is converted before the bounds test
            // and before DesignClick.
            if (chosen == this && ClientRectangle.Contains(PointToClient(Control.MousePosition))) {
                if (DesignClick(PointToClient(Control.MousePosition)) is { Site: not null } owned) {
                    fSimplePass = true;
                    try { StratumDesign.Select(fSelection, owned); }
                    finally { fSimplePass = false; }
                    answer = owned;
                }
            } else if (chosen is StratumRibbonPage page && page.Owner == this) {
                SelectedPage = page;
                answer = page;
            } else if (chosen is StratumRibbonGroup group && group.Page?.Owner == this) {
                SelectedPage = group.Page;
                answer = group;
            } else if (chosen is StratumRibbonItem item && item.Group?.Page?.Owner == this) {
                SelectedPage = item.Group.Page;
                answer = item;
            } else if (chosen is StratumRibbonItem titleItem && titleItem.TitleOwner == this) {
                // A title bar item has no page to switch to; it is only framed.
                answer = titleItem;
            } else if ((chosen is Form formPick && formPick == FindForm())
                       || (chosen is StratumCaptionBar barPick && barPick.Parent == FindForm())) {
                // the form or its caption bar: a title bar item under the mouse takes the selection,
                // otherwise a click on the caption bar passes it on to the form
                if (FindForm() is StratumRibbonForm form && form.TitleBarDesignClick(Control.MousePosition) is { Site: not null } owned) {
                    fSimplePass = true;
                    try { StratumDesign.Select(fSelection, owned); }
                    finally { fSimplePass = false; }
                    answer = owned;
                } else if (chosen is StratumCaptionBar bar && bar.Parent == FindForm()) {
                    // A click on the caption bar with no title bar item under it hands the
                    // selection to the form itself.
                    if (bar.Parent is Control { Site: { } } formControl) {
                        fSimplePass = true;
                        try { StratumDesign.Select(fSelection, formControl); }
                        finally { fSimplePass = false; }
                    }
                }
            }
            // Called for every branch, so a choice that is not the ribbon's own clears the frame.
            ShowDesignChosen(answer);
        }

        /// <summary>The component the designer last chose on the ribbon - a page, a group or an item -
        /// or null.</summary>
        internal object? DesignChosen => fDesignChosen;
        internal event EventHandler DesignChoiceChanged { add => fDesignChoiceChanged += value; remove => fDesignChoiceChanged -= value; }
        void ShowDesignChosen(object? item) {
            // Skips the repaint and the event when the same object is chosen again.
            if (ReferenceEquals(item, fDesignChosen)) return;
            fDesignChosen = item; Invalidate();
            fDesignChoiceChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The items shown in the form's title bar.</summary>
        [Category("Ribbon"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Editor("System.ComponentModel.Design.CollectionEditor, System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public TitleBarItemCollection TitleBarItems { get; }

        /// <summary>
        /// The items shown above the tab row in a form's title bar.
        /// </summary>
        public sealed class TitleBarItemCollection : StratumRibbonList<StratumRibbonItem> {
            readonly StratumRibbon fOwner;
            internal TitleBarItemCollection(StratumRibbon ribbon) { fOwner = ribbon; }
            protected override void Adopt(StratumRibbonItem item) => item.TitleOwner = fOwner;
            protected override void Release(StratumRibbonItem item) { if (ReferenceEquals(item.TitleOwner, fOwner)) item.TitleOwner = null; }
            protected override void Changed() => fOwner.OnItemsChanged();
        }

        /// <summary>The form's quick access toolbar items.</summary>
        [Category("Ribbon"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public QuickAccessCollection QuickAccessItems { get; }

        /// <summary>For the form's quick access toolbar.</summary>
        public sealed class QuickAccessCollection : StratumRibbonList<StratumRibbonItem> {
            readonly StratumRibbon fOwner;
            internal QuickAccessCollection(StratumRibbon ribbon) { fOwner = ribbon; }
            protected override void Adopt(StratumRibbonItem item) { }
            protected override void Release(StratumRibbonItem item) { }
            protected override void Changed() => fOwner.OnItemsChanged();
        }

        /// <summary>
        /// False whenever the ribbon is not sited, so all design-time branches are skipped at run
        /// time.
        /// </summary>
        bool DesignTime => Site?.DesignMode ?? false;

        internal IReadOnlyList<(DesignSlot, Rectangle)> DesignSlots => fDesignSlots;
        internal IReadOnlyList<(StratumRibbonGroup, Rectangle)> GroupBoxes => fGroupBoxes;

        /// <summary>The design-time click: an item's edit arrow opens its settings panel, a group's
        /// Add item tile its add menu, an Add page or Add group tile adds one; a page tab selects its
        /// page. Returns the component the click chose, if any.</summary>
        internal IComponent? DesignClick(Point p) {
            object? hit = GetItemFromPoint(p);
            if (hit is DesignSlot { Action: DesignAction.EditItem, Target: StratumRibbonItem edited } arrow) {
                // Compares whole DesignSlot records, so this finds the very arrow that was hit
                // even though the list is rebuilt on every paint.
                var box = fDesignSlots.First(s => s.Action == arrow).Box;
                var at = PointToScreen(new Point(box.Right + 2, box.Top));
                // deferred so the designer's own click handling completes before the panel opens
                if (IsHandleCreated) BeginInvoke(new Action(() => StratumRibbonItemPanel.Show(edited, at)));
                else StratumRibbonItemPanel.Show(edited, at);
                return edited;
            }
            if (hit is DesignSlot { Action: DesignAction.AddItem, Target: StratumRibbonGroup forGroup } tile) {
                var box = fDesignSlots.First(s => s.Action == tile).Box;
                var at = new Point(box.Left, box.Bottom + 2);
                if (IsHandleCreated && ShowAddItemMenu) BeginInvoke(new Action(() => AddItemMenu(forGroup).Show(this, at)));
                return forGroup;
            }
            if (hit is DesignSlot slot) return ContextAdd(slot, DesignItemKind.LargeButton);
            if (hit is StratumRibbonPage page) SelectedPage = page;
            // A page tab also selects its page; a group or item returns itself, and a hit that is
            // not a component returns null.
            return hit as IComponent;
        }

        internal ContextMenuStrip AddItemMenu(StratumRibbonGroup group) => AddPanelMenu(group);
        internal ContextMenuStrip AddTitleBarItemMenu() => AddPanelMenu(this);
        /// <summary>
        /// group is either a ribbon group or the ribbon itself, meaning the title bar. The title
        /// bar gets a single Button entry in place of the large and small pair. Every entry calls
        /// ContextAdd, then selects and frames what it created.
        /// </summary>
        ContextMenuStrip AddPanelMenu(object group) {
            var menu = new ContextMenuStrip { ShowImageMargin = true };
            void Add(string text, DesignItemKind kind, StratumGlyph? glyph, ToolStripMenuItem? under = null) {
                var item = new ToolStripMenuItem(text, glyph is { } stock ? StratumIcons.Get(stock, fSmallIconSize, StratumBadge.None) : null);
                item.Click += (s, e) => {
                    var created = ContextAdd(new DesignSlot(DesignAction.AddItem, group), kind);
                    if (created != null && fSelection != null) {
                        fSimplePass = true;
                        try { StratumDesign.Select(fSelection, created); }
                        finally { fSimplePass = false; }
                        ShowDesignChosen(created);
                    }
                };
                if (under != null) under.DropDownItems.Add(item); else menu.Items.Add(item);
            }
            StratumDesign.CloseOnClickOutside(menu);
            // The bold heading font is owned by the menu and disposed with it.
            var headingFont = new Font(menu.Font, FontStyle.Bold);
            menu.Disposed += (s, e) => headingFont.Dispose();
            menu.Items.Add(new ToolStripLabel("Add to the ribbon") { Font = headingFont });
            menu.Items.Add(new ToolStripSeparator());
            if (group is StratumRibbon) Add("Button (whole group)", DesignItemKind.SmallButton, null); else {
                Add("Large button", DesignItemKind.LargeButton, null);
                Add("Small button", DesignItemKind.SmallButton, null);
            }
            Add("Toggle", DesignItemKind.Toggle, null);
            Add("Button with menu", DesignItemKind.MenuButton, null);
            Add("Text", DesignItemKind.Text, null);
            if (group is StratumRibbonGroup or StratumRibbon) {
                var editors = new ToolStripMenuItem("Editor box");
                menu.Items.Add(editors);
                Add("Text box", DesignItemKind.EditorText, null, editors);
                Add("Combo box", DesignItemKind.EditorCombo, null, editors);
                Add("Date box", DesignItemKind.EditorDate, null, editors);
                Add("Number box", DesignItemKind.EditorSpin, null, editors);
            }
            // Disposal is posted rather than done inside Closed, so the menu outlives the message
            // that closed it, including any click being handled.
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            return menu;
        }

        /// <summary>Create a page, group or item through the designer host, in one designer
        /// transaction, and add it to its owner's collection - a group for an item, or the ribbon's
        /// title bar items. Returns null when no designer host is around or the slot fits nothing.</summary>
        IComponent? ContextAdd(DesignSlot slot, DesignItemKind kind = DesignItemKind.LargeButton) {
            if (GetService(typeof(IDesignerHost)) is not IDesignerHost host) return null;
            var changes = GetService(typeof(IComponentChangeService)) as IComponentChangeService;

            // Takes a name from the name creation service when there is one. Otherwise it
            // lowercases the type name's first letter and adds the first free number, for example
            // stratumRibbonPage1, then stratumRibbonPage2 if that is taken. CreateComponent sites
            // the result in the host's container.
            T Made<T>() where T : IComponent {
                var names = GetService(typeof(INameCreationService)) as INameCreationService;
                string? name = names?.CreateName(host.Container, typeof(T));
                if (string.IsNullOrEmpty(name)) {
                    string stem = char.ToLowerInvariant(typeof(T).Name[0]) + typeof(T).Name[1..];
                    for (int n = 1; ; n++) if (host.Container.Components[stem + n] == null) { name = stem + n; break; }
                }
                return (T)host.CreateComponent(typeof(T), name!);
            }
            // the owner's collection property is announced as changing around the edit
            void Notify(IComponent owner, string property, Action edit) {
                // Looks up the owner's collection property by name, so the changing and changed
                // notices name the exact property the designer must write again.
                var descriptor = TypeDescriptor.GetProperties(owner)[property];
                changes?.OnComponentChanging(owner, descriptor);
                edit();
                changes?.OnComponentChanged(owner, descriptor, null, null);
            }
            using var transaction = host.CreateTransaction(slot.Action switch {
                DesignAction.AddPage => "Add page", DesignAction.AddGroup => "Add group", _ => "Add item" });
            IComponent? created = null;
            switch (slot.Action) {
                case DesignAction.AddPage: {
                    var page = Made<StratumRibbonPage>();
                    Notify(this, nameof(Pages), () => Pages.Add(page));
                    // The new page is selected at once so its empty body, with its Add group tile,
                    // is what the designer shows next.
                    SelectedPage = page;
                    created = page;
                    break;
                }
                case DesignAction.AddGroup when slot.Target is StratumRibbonPage onPage: {
                    var group = Made<StratumRibbonGroup>();
                    Notify(onPage, nameof(StratumRibbonPage.Groups), () => onPage.Groups.Add(group));
                    created = group;
                    break;
                }
                case DesignAction.AddItem when slot.Target is StratumRibbonGroup or StratumRibbon: {
                    StratumRibbonItem item;
                    switch (kind) {
                        case DesignItemKind.Text:
                            item = Made<StratumRibbonText>();
                            break;
                        case DesignItemKind.MenuButton: {
                            // Two components are created for a menu button, the drop-down first,
                            // and both are sited, so the designer writes out the menu with the
                            // button that uses it.
                            var drop = Made<ContextMenuStrip>();
                            var button = Made<StratumRibbonButton>();
                            button.DropDown = drop;
                            item = button;
                            break;
                        }
                        case DesignItemKind.Toggle:
                            item = Made<StratumRibbonToggle>();
                            break;
                        case DesignItemKind.EditorText or DesignItemKind.EditorCombo or DesignItemKind.EditorDate or DesignItemKind.EditorSpin: {
                            var editor = Made<StratumRibbonEditor>();
                            editor.EditorKind = kind switch { DesignItemKind.EditorCombo => StratumEditorKind.Combo, DesignItemKind.EditorDate => StratumEditorKind.Date, DesignItemKind.EditorSpin => StratumEditorKind.Spin, _ => StratumEditorKind.Text };
                            item = editor;
                            break;
                        }
                        default:
                            item = Made<StratumRibbonButton>();
                            // Only the small kind clears Large; the large kind keeps the button's
                            // own default.
                            if (kind == DesignItemKind.SmallButton) item.Large = false;
                            break;
                    }
                    // A group target adds to the group's items; the ribbon as target means the
                    // title bar items.
                    if (slot.Target is StratumRibbonGroup onGroup) Notify(onGroup, nameof(StratumRibbonGroup.Items), () => onGroup.Items.Add(item));
                    else Notify(this, nameof(TitleBarItems), () => TitleBarItems.Add(item));
                    created = item;
                    break;
                }
            }
            if (created == null) {
                transaction.Cancel();
                return null;
            }
            transaction.Commit();
            Invalidate();
            return created;
        }

        /// <summary>The design-time edit arrow on the chosen item's top right corner.</summary>
        static void DrawEditArrow(Graphics g, Rectangle box) {
            // A right-pointing triangle 4 pixels either side of the centre, on an editor-coloured
            // square with an accent outline.
            using (var fill = new SolidBrush(StratumTheme.EditorBack)) g.FillRectangle(fill, box);
            using (var pen = new Pen(StratumTheme.Accent)) g.DrawRectangle(pen, box.X, box.Y, box.Width - 1, box.Height - 1);
            int cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
            using var arrow = new SolidBrush(StratumTheme.Text);
            g.FillPolygon(arrow, [new Point(cx - 2, cy - 4), new Point(cx + 2, cy), new Point(cx - 2, cy + 4)]);
        }
        /// <summary>Paint the design-time "add an item here" tile - the accent plate with its plus - at
        /// <paramref name="box"/>.</summary>
        internal static void DrawAddItemTile(Graphics g, Rectangle box) {
            // A white plus with arms 4 pixels long, drawn on a rounded accent square.
            FillRounded(g, StratumTheme.Accent, box);
            int cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
            using var plus = new Pen(Color.White, 2);
            g.DrawLine(plus, cx - 4, cy, cx + 4, cy);
            g.DrawLine(plus, cx, cy - 4, cx, cy + 4);
        }

        /// <summary>Dashed "add a group" around its plus, with a caption under it when one is given.</summary>
        void DrawAddGroupTile(Graphics g, Rectangle box, string? caption) {
            var previous = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Rounded(box, radius: 4))
                using (var pen = new Pen(Mix(BodyBack, StratumTheme.Accent, 0.7)) { DashStyle = DashStyle.Dash }) g.DrawPath(pen, path);
            g.SmoothingMode = previous;
            var colour = StratumTheme.Accent;
            // With a caption, the plus rises 8 pixels and the caption starts 8 pixels below the
            // plus's centre, so the pair stays centred in the tile.
            int cx = box.X + box.Width / 2, cy = caption == null ? box.Y + box.Height / 2 : box.Y + box.Height / 2 - 8;
            using (var thin = new Pen(colour, 2)) { g.DrawLine(thin, cx - 5, cy, cx + 5, cy); g.DrawLine(thin, cx, cy - 5, cx, cy + 5); }
            if (caption != null) TextRenderer.DrawText(g, caption, Font, new Rectangle(box.X, cy + 8, box.Width, FontHeight), colour, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }

        /// <summary>Draw the dashed frame around the designer's chosen item or group.</summary>
        void DrawDesignChosenFrame(Graphics g, List<(StratumRibbonItem, Rectangle)> items, List<(StratumRibbonGroup, Rectangle)> groups) {
            // Items and groups are matched by reference; a chosen page, or an object that is not
            // laid out, gives no box and no frame.
            Rectangle? box = fDesignChosen switch {
                StratumRibbonItem chosenItem => items.Where(x => ReferenceEquals(x.Item1, chosenItem)).Select(x => (Rectangle?)x.Item2).FirstOrDefault(),
                StratumRibbonGroup chosenGroup => groups.Where(x => ReferenceEquals(x.Item1, chosenGroup)).Select(x => (Rectangle?)x.Item2).FirstOrDefault(),
                _ => null };
            if (box is not { } rect) return;
            using var pen = new Pen(StratumTheme.Accent) { DashStyle = DashStyle.Dash };
            g.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public StratumRibbonPage? SelectedPage {
            // An index of -1, or one left past the end, reads as no page.
            get => fSelectedIndex < 0 || fSelectedIndex >= fPages.Count ? null : fPages[fSelectedIndex];
            set {
                // A page not in this ribbon maps to -1, the same as null. Setting it repaints,
                // moves the editor controls to the new page and then raises SelectedPageChanged,
                // in that order.
                int index = value == null ? -1 : fPages.IndexOf(value);
                if (index == fSelectedIndex) return;
                fSelectedIndex = index;
                Invalidate();
                SyncEditors();
                fSelectedPageChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        [DefaultValue(false), Category("Behavior"), Description("Only the tabs show; a page opens when its tab is clicked. Double-click a tab or press Ctrl+F1 to switch.")]
        public bool Minimized {
            get => fMinimized;
            set {
                if (fMinimized == value) return;
                fMinimized = value;
                // Every switch starts with the page put away, and ReLayout picks up the new
                // TotalHeight.
                fDropped = false;
                ReLayout();
                MinimizedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler? MinimizedChanged;

        /// <summary>Whether a minimized ribbon has its page dropped open under the tabs.</summary>
        [Browsable(false)]
        public bool IsPageDropped => fMinimized && fDropped;

        /// <summary>
        /// The designer always shows the body, so pages stay editable on a minimized ribbon.
        /// </summary>
        bool ShowsBody => !fMinimized || fDropped || DesignTime;

        void SetDropped(bool dropped) {
            if (fDropped == dropped) return;
            fDropped = dropped;
            ReLayout();
            // The dropped body takes more height, so the ribbon is raised to the top of its
            // parent's z-order after the height change.
            BringToFront();
        }

        void ReLayout() {
            // Any value assigned here is replaced by TotalHeight in SetBoundsCore; the assignment
            // just triggers the bounds update.
            Height = TotalHeight;
            Invalidate();
            SyncEditors();
        }

        /// <summary>
        /// Editors need a handle to be placed, so they are synced here. The message filter is
        /// installed only outside the designer and only if one is not already in place.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            SyncEditors();
            if (DesignTime || fDropFilter != null) return;
            fDropFilter = new RibbonDropFilter(this);
            Application.AddMessageFilter(fDropFilter);
        }

        protected override void OnHandleDestroyed(EventArgs e) {
            // Clearing the field lets a recreated handle install a fresh filter.
            if (fDropFilter != null) {
                Application.RemoveMessageFilter(fDropFilter);
                fDropFilter = null;
            }
            base.OnHandleDestroyed(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            // Only a left double-click on a page tab toggles Minimized; in the designer it does
            // nothing.
            if (e.Button == MouseButtons.Left && !DesignTime && GetItemFromPoint(e.Location) is StratumRibbonPage)
                Minimized = !Minimized;
        }

        public StratumRibbonPage AddPage(string text) {
            var page = new StratumRibbonPage(text);
            Pages.Add(page);
            return page;
        }

        internal void OnItemsChanged() {
            Invalidate();
            SyncEditors();
            ItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Lay the selected page out and put its editor controls where their items are.</summary>
        void SyncEditors() {
            if (!IsHandleCreated) return;
            using var g = CreateGraphics();
            PlaceEditors(LayoutGroups(g).Items);
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            SyncEditors();
        }

        protected override void OnEnabledChanged(EventArgs e) {
            base.OnEnabledChanged(e);
            SyncEditors();
        }

        public event EventHandler? ItemsChanged;

        /// <summary>The page tabs along the strip, after the File tab when there is one.</summary>
        List<(StratumRibbonPage Page, Rectangle Box)> TabBoxes(Graphics g) {
            var tabs = new List<(StratumRibbonPage Page, Rectangle Box)>();
            int x = 6;
            if (!string.IsNullOrEmpty(FileTabText) && !DesignTime) x = FileTabBox(g).Right + 2;
            foreach (var page in fPages) {
                if (!page.Visible && !DesignTime) continue;
                int width = TextRenderer.MeasureText(g, page.Text, Font, Size.Empty, TextFormatFlags.NoPrefix).Width + 20;
                tabs.Add((page, new Rectangle(x, 2, width, StripHeight - 4)));
                x += width + 2;
            }
            return tabs;
        }

        [DefaultValue((string?)null), Category("Ribbon"), Description("The caption of the File tab before the pages, which opens the File page. Empty for none.")]
        public string? FileTabText {
            get => fFileTabText;
            set {
                // ReLayout follows because the File tab text feeds HidesTabs and so the strip
                // height.
                fFileTabText = value;
                OnItemsChanged();
                ReLayout();
            }
        }

        public event EventHandler? FileTabClick;

        /// <summary>
        /// The File tab is the text width plus 24, placed at the strip's left like the first page
        /// tab.
        /// </summary>
        Rectangle FileTabBox(Graphics g) =>
            new Rectangle(6, 2, TextRenderer.MeasureText(g, FileTabText ?? "", Font, Size.Empty, TextFormatFlags.NoPrefix).Width + 24, StripHeight - 4);

        public void PerformFileTabClick() => FileTabClick?.Invoke(this, EventArgs.Empty);

        internal void OnPageVisibleChanged(StratumRibbonPage page) {
            // Hiding the selected page moves the selection to the first visible page, or to none.
            // Showing a page while nothing is selected selects it. Key tips are dropped because
            // the set of targets has changed.
            if (!page.Visible && ReferenceEquals(SelectedPage, page)) SelectedPage = fPages.FirstOrDefault(p => p.Visible);
            else if (page.Visible && SelectedPage == null) SelectedPage = page;
            ReLayout();
            HideKeyTips();
            OnItemsChanged();
        }

        /// <summary>Every visible command on the ribbon, for a command search.</summary>
        public List<StratumCommand> Commands() {
            var commands = new List<StratumCommand>();
            foreach (var page in fPages.Where(p => p.Visible))
                foreach (var group in page.Groups.Where(g => g.Visible))
                    foreach (var item in group.Items.Where(i => i.Visible)) {
                        if (!(item is StratumRibbonButton || item is StratumRibbonToggle || item.HasClick)) continue;
                        if (string.IsNullOrWhiteSpace(item.Text)) continue;
                        string description = StratumMarkup.PlainText(item.ToolTip ?? "", false).Trim();
                        if (description.StartsWith(item.Text, StringComparison.OrdinalIgnoreCase)) description = description.Substring(item.Text.Length).Trim();
                        // Toggles report On or Off in the shortcut slot. Running a command goes
                        // through RunFromSearch, so it behaves like a click on the ribbon.
                        commands.Add(new StratumCommand(item.Text, () => RunFromSearch(page, item), page.Text + " > " + group.Text) {
                            Description = description.Length > 0 ? description : null,
                            Image = item.Image,
                            Enabled = item.Enabled && Enabled,
                            Shortcut = item is StratumRibbonToggle ? (item.Checked ? "On" : "Off") : null
                        });
                    }
            return commands;
        }

        internal void RunFromSearch(StratumRibbonPage page, StratumRibbonItem item) {
            SelectedPage = page;
            // The page has just changed, so the boxes are refreshed before Press needs BoxOf to
            // place a drop-down.
            RefreshBoxes();
            Press(item);
        }

        void RefreshBoxes() {
            if (!IsHandleCreated) return;
            using var g = CreateGraphics();
            fBoxes = LayoutGroups(g).Items;
        }

        /// <summary>The box an item was laid out in - or its folded group's button's box, or the
        /// body's left edge.</summary>
        Rectangle BoxOf(StratumRibbonItem item) {
            foreach (var (laid, box) in fBoxes) if (laid == item) return box;
            var group = item.Group;
            if (group != null && fFoldButtons.TryGetValue(group, out var fold))
                foreach (var (laid, box) in fBoxes) if (laid == fold) return box;
            return new Rectangle(0, StripHeight, 0, BodyHeight);
        }

        internal KeyTipLevel KeyTips => fKeyTipLevel;

        [Browsable(false)]
        public bool KeyTipsShown => fKeyTipLevel != KeyTipLevel.None;

        internal event EventHandler? KeyTipsChanged;

        internal Action? KeyTipSearch { get; set; }

        public void ShowKeyTips() => SetKeyTips(KeyTipLevel.Tabs);
        public void HideKeyTips() => SetKeyTips(KeyTipLevel.None);

        void SetKeyTips(KeyTipLevel level) {
            // The designer never shows key tips, whatever level is asked for.
            if (DesignTime) level = KeyTipLevel.None;
            fKeyTipsTyped = "";
            if (fKeyTipLevel == level) return;
            fKeyTipLevel = level;
            Invalidate();
            KeyTipsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// At the Tabs level, File and search tips are reserved ahead of the visible pages. At the
        /// Items level, the layout is refreshed first so fold buttons are included and tips follow
        /// layout order. Any other level has no tips.
        /// </summary>
        internal List<(string Tip, object Target)> CurrentKeyTips() {
            if (fKeyTipLevel == KeyTipLevel.Tabs) {
                var reserved = new List<(string Tip, object Target)>();
                if (!string.IsNullOrEmpty(FileTabText)) reserved.Add((FileKeyTip, FileTabMarker));
                if (KeyTipSearch != null) reserved.Add((SearchKeyTip, KeyTipSearch));
                return AssignKeyTips(fPages.Where(p => p.Visible).Select(p => ((object)p, p.Text, p.KeyTip)), reserved);
            }
            if (fKeyTipLevel == KeyTipLevel.Items) {
                RefreshBoxes();
                return AssignKeyTips(fBoxes.Select(b => b.Item)
                                           .Where(i => i is StratumRibbonButton || i is StratumRibbonToggle || i is StratumRibbonEditor || i.HasClick)
                                           .Select(i => ((object)i, i.Text, i.KeyTip)), []);
            }
            return [];
        }

        /// <summary>Give each target a key tip: its own when it is free, else the first free letter of
        /// its words, then of its text, then of the alphabet and digits.</summary>
        internal static List<(string Tip, object Target)> AssignKeyTips(IEnumerable<(object Target, string Text, string KeyTip)> targets, List<(string Tip, object Target)> reserved) {
            var list = targets.ToList();
            var result = new List<(string Tip, object Target)>(reserved);
            var used = new HashSet<string>(reserved.Select(r => r.Tip), StringComparer.OrdinalIgnoreCase);
            var tips = new string?[list.Count];
            for (int i = 0; i < list.Count; i++) {
                string own = list[i].KeyTip;
                if (!string.IsNullOrEmpty(own) && used.Add(own.ToUpperInvariant())) tips[i] = own.ToUpperInvariant();
            }
            for (int i = 0; i < list.Count; i++) {
                if (tips[i] != null) continue;
                string text = (list[i].Text ?? "").ToUpperInvariant();
                foreach (char c in text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w[0]).Concat(text).Concat(FallbackKeyTips)) {
                    if (!char.IsLetterOrDigit(c)) continue;
                    // Only A to Z and digits can be tips; letters beyond 'Z' after uppercasing,
                    // such as accented ones, are skipped.
                    if (c > 'Z' && !char.IsDigit(c)) continue;
                    if (used.Add(c.ToString())) {
                        tips[i] = c.ToString();
                        break;
                    }
                }
            }
            for (int i = 0; i < list.Count; i++)
                if (tips[i] != null) result.Add((tips[i]!, list[i].Target));
            return result;
        }

        /// <summary>Feed a key to the key tips while they show; true when the key was used.</summary>
        public bool ProcessKeyTipKey(Keys keyData) {
            if (fKeyTipLevel == KeyTipLevel.None) return false;
            var key = keyData & Keys.KeyCode;
            if ((keyData & (Keys.Control | Keys.Alt)) != 0 && key is not (Keys.ControlKey or Keys.Menu)) {
                HideKeyTips();
                return false;
            }
            if (key == Keys.Escape) {
                SetKeyTips(fKeyTipLevel == KeyTipLevel.Items ? KeyTipLevel.Tabs : KeyTipLevel.None);
                return true;
            }
            if (key == Keys.Back && fKeyTipsTyped.Length > 0) {
                fKeyTipsTyped = fKeyTipsTyped[..^1];
                Invalidate();
                return true;
            }
            // Maps A to Z and both digit rows to characters: Keys.C gives 'A' + 2 = 'C', and
            // NumPad7 gives '7'.
            char? letter = key >= Keys.A && key <= Keys.Z ? (char)('A' + (key - Keys.A))
                         : key >= Keys.D0 && key <= Keys.D9 ? (char)('0' + (key - Keys.D0))
                         : key >= Keys.NumPad0 && key <= Keys.NumPad9 ? (char)('0' + (key - Keys.NumPad0))
                         : (char?)null;
            if (letter == null) {
                if (key is Keys.ShiftKey or Keys.ControlKey or Keys.Menu) return true;
                HideKeyTips();
                return false;
            }
            string typed = fKeyTipsTyped + letter;
            var tips = CurrentKeyTips();
            // With no match, the default tuple has a null Target, which is how the exact-match
            // branch is skipped.
            var hit = tips.FirstOrDefault(t => t.Tip.Equals(typed, StringComparison.OrdinalIgnoreCase));
            if (hit.Target != null) {
                RunKeyTip(hit.Target);
                return true;
            }
            // Example: with tips FP and FN, F is stored as typed and the next key N runs FN.
            if (tips.Any(t => t.Tip.StartsWith(typed, StringComparison.OrdinalIgnoreCase))) {
                fKeyTipsTyped = typed;
                Invalidate();
                return true;
            }
            // A key that matches nothing is still consumed, so it never reaches the focused
            // control while tips show.
            SystemSounds.Beep.Play();
            return true;
        }

        internal string KeyTyped => fKeyTipsTyped;

        internal List<(StratumRibbonPage Page, Rectangle Box)> TabRects {
            get {
                using var g = CreateGraphics();
                return TabBoxes(g);
            }
        }

        internal List<(string Tip, object Target, Point At)> KeyTipPlacesNow {
            get {
                using var g = CreateGraphics();
                return KeyTipPlaces(g);
            }
        }

        void RunKeyTip(object target) {
            // A page chains to its item tips. An Action is the search callback. The editor case
            // comes before the general item case, so an editor gets focus instead of being
            // pressed. Only the File marker is left for default.
            switch (target) {
                case StratumRibbonPage page:
                    SelectedPage = page;
                    SetKeyTips(KeyTipLevel.Items);
                    return;
                case Action action:
                    HideKeyTips();
                    action();
                    return;
                case StratumRibbonEditor editor:
                    HideKeyTips();
                    editor.Editor.Focus();
                    return;
                case StratumRibbonItem item:
                    HideKeyTips();
                    if (item.Enabled && Enabled) Press(item);
                    return;
                default:
                    if (target == FileTabMarker) {
                        HideKeyTips();
                        PerformFileTabClick();
                    }
                    return;
            }
        }

        internal static Rectangle DrawKeyTip(Graphics g, string tip, Point centre, Font font, string typed = "") {
            var size = TextRenderer.MeasureText(g, tip, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // A pill centred on the point, 8 pixels wider than the text (at least 16) and 4
            // taller. Colours are the reverse of normal text, and the text turns accent once the
            // typed prefix matches.
            var box = new Rectangle(centre.X - (size.Width + 8) / 2, centre.Y - (size.Height + 4) / 2, Math.Max(size.Width + 8, 16), size.Height + 4);
            var back = StratumTheme.Text;
            var fore = StratumTheme.EditorBack;
            var previous = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(back))
                using (var path = Rounded(box, radius: 3)) g.FillPath(brush, path);
            g.SmoothingMode = previous;
            TextRenderer.DrawText(g, tip, font, box, typed.Length > 0 && tip.StartsWith(typed, StringComparison.OrdinalIgnoreCase) ? StratumTheme.Accent : fore,
                                  TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            return box;
        }

        /// <summary>Where each key tip that still matches what was typed is drawn.</summary>
        internal List<(string Tip, object Target, Point At)> KeyTipPlaces(Graphics g) {
            var places = new List<(string Tip, object Target, Point At)>();
            foreach (var (tip, target) in CurrentKeyTips()) {
                if (fKeyTipsTyped.Length > 0 && !tip.StartsWith(fKeyTipsTyped, StringComparison.OrdinalIgnoreCase)) continue;
                Point? at = null;
                if (target is StratumRibbonPage page)
                    at = TabBoxes(g).Where(t => t.Page == page).Select(t => (Point?)new Point(t.Box.X + t.Box.Width / 2, t.Box.Bottom + 6)).FirstOrDefault();
                else if (target is StratumRibbonItem item && fBoxes.Any(b => b.Item == item))
                    at = KeyTipPoint(item, BoxOf(item));
                else if (target == FileTabMarker) {
                    var file = FileTabBox(g);
                    at = new Point(file.X + file.Width / 2, file.Bottom + 6);
                }
                if (at is { } point) places.Add((tip, target, point));
            }
            return places;
        }

        /// <summary>
        /// Small items put their tip near the bottom-left corner, large ones under the icon's right
        /// side. Example: a large box at X = 10, 60 wide, gives x = 10 + 92 / 2 + 1 = 57 and y =
        /// box.Y + 34.
        /// </summary>
        static Point KeyTipPoint(StratumRibbonItem item, Rectangle box) =>
            !IsLarge(item) ? new Point(box.X + 7, box.Bottom - 4)
                           : new Point(box.X + (box.Width + fImageSize) / 2 + 1, box.Y + 5 + fImageSize - 3);

        /// <summary>Lay the selected page's groups out left to right, folding groups into single
        /// buttons (lowest fold order first, then right to left) until the page fits.</summary>
        (List<(StratumRibbonItem Item, Rectangle Box)> Items, List<(StratumRibbonGroup Group, Rectangle Box)> Groups) LayoutGroups(Graphics g) {
            var items = new List<(StratumRibbonItem Item, Rectangle Box)>();
            var groups = new List<(StratumRibbonGroup Group, Rectangle Box)>();
            fDesignSlots.Clear();
            var page = SelectedPage;
            if (page == null) return (items, groups);
            int top = StripHeight + 3;
            var visible = page.Groups.Where(gr => gr.Visible).ToList();
            var full = visible.Select(gr => LayoutGroup(g, gr, 0, top, new List<(StratumRibbonItem Item, Rectangle Box)>())).ToList();
            var folded = visible.Select(gr => FoldedWidth(g, gr)).ToList();
            var fold = new bool[visible.Count];
            // A 4-pixel left margin plus each group's full or folded width, plus 8 pixels between
            // groups.
            int Needed() => 4 + Enumerable.Range(0, visible.Count).Sum(i => fold[i] ? folded[i] : full[i]) + 8 * Math.Max(0, visible.Count - 1);
            foreach (int i in Enumerable.Range(0, visible.Count).OrderBy(i => visible[i].FoldOrder).ThenByDescending(i => i).ToList()) {
                if (DesignTime) break;
                if (Needed() <= ClientSize.Width) break;
                fold[i] = true;
            }
            fFolded.Clear();
            int x = 4;
            for (int i = 0; i < visible.Count; i++) {
                var group = visible[i];
                int start = x;
                if (fold[i]) {
                    var button = FoldButton(group);
                    // A folded group becomes one large-height box holding its fold button, which
                    // then takes part in hit tests, painting and key tips like any item.
                    items.Add((button, new Rectangle(x, top, folded[i], LargeHeight)));
                    x += folded[i];
                    fFolded.Add(group);
                } else x = LayoutGroup(g, group, x, top, items);
                // The group box reaches 2 pixels past the group's contents on each side and covers
                // the body; its bottom CaptionHeight pixels are the caption band.
                var box = new Rectangle(start - 2, StripHeight + 1, x - start + 4, BodyHeight - 2);
                groups.Add((group, box));
                if (DesignTime)
                    fDesignSlots.Add((new DesignSlot(DesignAction.AddItem, group),
                                      new Rectangle(box.Right - AddItemSize - 3, box.Bottom - (CaptionHeight + AddItemSize) / 2 - 1, AddItemSize, AddItemSize)));
                x += 8;
            }
            if (DesignTime) fDesignSlots.Add((new DesignSlot(DesignAction.AddGroup, page), new Rectangle(x, top, AddGroupWidth, LargeHeight)));
            return (items, groups);
        }

        /// <summary>Lay one group's items out from <paramref name="x"/> - large items one column each,
        /// small ones three to a column - and return the group's right edge.</summary>
        int LayoutGroup(Graphics g, StratumRibbonGroup group, int x, int top, List<(StratumRibbonItem Item, Rectangle Box)> boxes) {
            int start = x, row = 0, columnWidth = 0;
            foreach (var item in group.Items.Where(i => i.Visible)) {
                if (item.BeginGroup && x > start) {
                    if (row > 0) { x += columnWidth + 2; row = 0; columnWidth = 0; }
                    x += 6;
                }
                if (IsLarge(item)) {
                    if (row > 0) { x += columnWidth + 2; row = 0; columnWidth = 0; }
                    boxes.Add((item, new Rectangle(x, top, LargeWidth(g, item), LargeHeight)));
                    x += LargeWidth(g, item) + 2;
                } else {
                    int width = SmallWidth(g, item);
                    boxes.Add((item, new Rectangle(x, top + row * SmallHeight, width, SmallHeight)));
                    columnWidth = Math.Max(columnWidth, width);
                    if (++row == 3) { x += columnWidth + 2; row = 0; columnWidth = 0; }
                }
            }
            if (row > 0) x += columnWidth + 2;
            int caption = TextRenderer.MeasureText(g, group.Text, Font).Width + 12;
            // Leaves room in the caption band for the design-time Add item tile.
            if (DesignTime) caption += 36;
            return Math.Max(x, start + caption);
        }

        /// <summary>
        /// At least 48 pixels, else the best two-line text width plus 12. Another 16 is added when
        /// a button with a menu has a space in its text, because the arrow is then drawn beside the
        /// second line.
        /// </summary>
        int LargeWidth(Graphics g, StratumRibbonItem item) =>
            Math.Max(48, TwoLineWidth(g, item.Text, item.Bold ? BoldFont : Font)
                         + 12 + (item is StratumRibbonButton { DropDown: not null } && item.Text.Contains(' ') ? 16 : 0));

        /// <summary>
        /// The group caption width plus 12, at least 48, plus 2 more pixels.
        /// </summary>
        int FoldedWidth(Graphics g, StratumRibbonGroup group) =>
            Math.Max(48, TextRenderer.MeasureText(g, group.Text, Font, Size.Empty, TextFormatFlags.NoPrefix).Width + 12) + 2;

        /// <summary>The large button a folded group shows as, its menu the group's items.</summary>
        StratumRibbonButton FoldButton(StratumRibbonGroup group) {
            if (!fFoldButtons.TryGetValue(group, out var button)) {
                button = new StratumRibbonButton(group.Text) { Large = true, DropDown = fFoldMenu };
                fFoldButtons[group] = button;
            }
            button.Text = group.Text;
            var sample = group.Items.Where(i => i.Visible && i.Image != null).OrderByDescending(i => i.Large).FirstOrDefault();
            button.Image = StratumImages.Get(group.ImageName, fImageSize, StratumBadge.None) ?? sample?.Image;
            button.ToolTip = group.Text;
            return button;
        }

        /// <summary>Fill the shared fold menu with a folded group's items.</summary>
        void BuildFoldMenu(StratumRibbonGroup group) {
            // Entries from the previous build borrowed buttons' own menus; they are detached
            // first, so those menus are no longer attached to entries about to be discarded.
            foreach (var entry in fFoldMenu.Items.OfType<ToolStripMenuItem>()) entry.DropDown = null;
            fFoldMenu.Items.Clear();
            foreach (var item in group.Items.Where(i => i.Visible)) {
                if (item.BeginGroup && fFoldMenu.Items.Count > 0) fFoldMenu.Items.Add(new ToolStripSeparator());
                // A progress item with no click becomes a FoldBarItem, which draws its caption and
                // bar inside the menu.
                if (item is StratumRibbonProgress bar && !item.HasClick) {
                    fFoldMenu.Items.Add(new FoldBarItem(this, bar));
                    continue;
                }
                // A text or editor item with no click cannot work from a menu, so it shows as a
                // disabled caption, or nothing when its text is empty.
                if ((item is StratumRibbonText || item is StratumRibbonEditor) && !item.HasClick) {
                    if (item.Text.Length > 0) fFoldMenu.Items.Add(new ToolStripMenuItem(item.Text) { Enabled = false });
                    continue;
                }
                var menuItem = new ToolStripMenuItem(item.Text, item.Image) { Enabled = item.Enabled, Checked = item.Checked, ToolTipText = item.ToolTip };
                if (item is StratumRibbonButton { DropDown: { } drop }) {
                    menuItem.DropDown = drop;
                    // Opening the borrowed submenu fires the button's click first, matching the
                    // click-then-drop order Press uses on the ribbon.
                    menuItem.DropDownOpening += (s, e) => item.PerformClick();
                } else menuItem.Click += (s, e) => item.PerformClick();
                fFoldMenu.Items.Add(menuItem);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public ContextMenuStrip FoldMenuFor(StratumRibbonGroup group) {
            BuildFoldMenu(group);
            return fFoldMenu;
        }

        /// <summary>The width of a caption broken over two lines at its best word break.</summary>
        int TwoLineWidth(Graphics g, string text, Font font) {
            string[] words = text.Split(' ');
            if (words.Length < 2) return TextRenderer.MeasureText(g, text, font).Width;
            int best = int.MaxValue;
            for (int i = 1; i < words.Length; i++) {
                int left = TextRenderer.MeasureText(g, string.Join(' ', words[..i]), font).Width;
                int right = TextRenderer.MeasureText(g, string.Join(' ', words[i..]), font).Width;
                best = Math.Min(best, Math.Max(left, right));
            }
            return best;
        }

        /// <summary>
        /// The same search as TwoLineWidth, returning the lines, so the drawn text fits the width
        /// LargeWidth reserved. On a tie the earliest break is kept, since only a strictly smaller
        /// width replaces it.
        /// </summary>
        static string[] SplitTwoLines(Graphics g, string text, Font font) {
            string[] words = text.Split(' ');
            if (words.Length < 2) return [text];
            int best = int.MaxValue, at = 1;
            for (int i = 1; i < words.Length; i++) {
                int left = TextRenderer.MeasureText(g, string.Join(' ', words[..i]), font).Width;
                int right = TextRenderer.MeasureText(g, string.Join(' ', words[i..]), font).Width;
                if (Math.Max(left, right) < best) {
                    best = Math.Max(left, right);
                    at = i;
                }
            }
            return [string.Join(' ', words[..at]), string.Join(' ', words[at..])];
        }

        /// <summary>
        /// Text width, or a progress item's caption width if larger, plus 22 for an icon and 12 of
        /// padding, plus room for whatever the item draws at its right. Example: text 50 pixels
        /// with an image on a toggle gives 50 + 22 + 12 + 38 = 122.
        /// </summary>
        int SmallWidth(Graphics g, StratumRibbonItem item) {
            int text = TextRenderer.MeasureText(g, item.Text, item.Bold ? BoldFont : Font, Size.Empty, TextFormatFlags.NoPrefix).Width;
            int width = Math.Max(text, item is StratumRibbonProgress { CaptionWidth: > 0 } captioned ? captioned.CaptionWidth : 0) + (item.Image != null ? 22 : 0) + 12;
            width += item is StratumRibbonButton { DropDown: not null } ? 12 : 0;
            width += item is StratumRibbonToggle ? 38 : 0;
            width += item is StratumRibbonEditor editor ? editor.EditorWidth + 8 : 0;
            width += item is StratumRibbonProgress bar ? bar.BarWidth + 8 : 0;
            return width;
        }

        /// <summary>
        /// Toggles, editors and progress items always lay out small, whatever their Large setting.
        /// </summary>
        static bool IsLarge(StratumRibbonItem item) =>
            item.Large && item is not (StratumRibbonToggle or StratumRibbonEditor or StratumRibbonProgress);

        /// <summary>
        /// A pill made of two half-circles as wide as the box is high, with a knob 6 pixels smaller
        /// inset by 3. Example: height 14 gives an 8-pixel knob. On: accent fill with a white knob
        /// at the right. Off: editor background with an outline and an accent knob at the left;
        /// disabled swaps in the disabled colour.
        /// </summary>
        internal static void DrawSwitch(Graphics g, Rectangle at, bool on, bool enabled) {
            var previous = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = new GraphicsPath()) {
                int d = at.Height;
                path.AddArc(at.X, at.Y, d, d, 90, 180);
                path.AddArc(at.Right - d, at.Y, d, d, 270, 180);
                path.CloseFigure();
                var colour = enabled ? StratumTheme.Accent : StratumTheme.DisabledText;
                if (on) {
                    using var fill = new SolidBrush(colour);
                    g.FillPath(fill, path);
                } else {
                    using var fill = new SolidBrush(StratumTheme.EditorBack);
                    using var pen = new Pen(enabled ? StratumTheme.Border : StratumTheme.DisabledText);
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                int knob = d - 6;
                int x = on ? at.Right - knob - 3 : at.X + 3;
                using (var knobBrush = new SolidBrush(on ? Color.White : colour)) g.FillEllipse(knobBrush, x, at.Y + 3, knob, knob);
                g.SmoothingMode = previous;
            }
        }

        /// <summary>
        /// The bold font is created from the font in use, and made again after the font changes.
        /// </summary>
        Font BoldFont => fBoldFont ??= new Font(Font, FontStyle.Bold);

        protected override void OnFontChanged(EventArgs e) {
            // Dropped before the base raises FontChanged, so a handler that paints gets a bold
            // font made from the new font.
            fBoldFont?.Dispose();
            fBoldFont = null;
            base.OnFontChanged(e);
        }

        /// <summary>
        /// Paint order is background and body, dividers, File tab, tabs, then the layout, which
        /// also places editors and stores boxes for hit tests. After that come design tiles, group
        /// captions and dividers, item separators, items, the chosen frame and edit arrow, and
        /// finally key tips on top.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(BackColor);
            using var divider = new Pen(Divider);
            using (var body = new SolidBrush(BodyBack)) g.FillRectangle(body, new Rectangle(0, StripHeight, ClientSize.Width, BodyHeight));
            g.DrawLine(divider, 0, StripHeight, ClientSize.Width, StripHeight);
            g.DrawLine(divider, 0, ClientSize.Height - 1, ClientSize.Width, ClientSize.Height - 1);
            string? fileText = FileTabText;
            if (!string.IsNullOrEmpty(fileText) && !DesignTime) {
                var file = FileTabBox(g);
                // A hot File tab darkens its accent by 15 percent towards black.
                FillRounded(g, fHot == FileTabMarker ? Mix(StratumTheme.Accent, Color.Black, 0.15) : StratumTheme.Accent, file);
                TextRenderer.DrawText(g, fileText, Font, file, Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            }
            foreach (var (page, tab) in StripHeight > 0 ? TabBoxes(g) : new List<(StratumRibbonPage Page, Rectangle Box)>()) {
                bool selected = page == SelectedPage;
                bool hot = ReferenceEquals(fHot, page);
                var context = page.ContextColor;
                if (!context.IsEmpty) {
                    // A contextual page gets a tinted tab, stronger when selected, and a 3-pixel
                    // band in its colour along the top.
                    using (var tint = new SolidBrush(Mix(BackColor, context, selected ? 0.22 : 0.14))) g.FillRectangle(tint, tab.X, 0, tab.Width, StripHeight);
                    using (var band = new SolidBrush(context)) g.FillRectangle(band, tab.X, 0, tab.Width, 3);
                }
                if (hot && !selected) FillRounded(g, HoverBack, tab);
                TextRenderer.DrawText(g, page.Text, selected ? BoldFont : Font, tab, ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                if (selected) {
                    // The underline is measured with the regular font, even though the selected
                    // caption is drawn bold.
                    int width = TextRenderer.MeasureText(g, page.Text, Font, Size.Empty, TextFormatFlags.NoPrefix).Width;
                    int x = tab.X + (tab.Width - width) / 2;
                    using var underline = new SolidBrush(context.IsEmpty ? StratumTheme.Accent : context);
                    g.FillRectangle(underline, x, tab.Bottom - 3, width, 3);
                }
            }
            // Laying out during paint keeps the boxes in step with the current size and selected
            // page before any item is drawn.
            var (items, groups) = LayoutGroups(g);
            fBoxes = items;
            PlaceEditors(items);
            fGroupBoxes = groups;
            if (DesignTime) {
                if (AddPageTile(g) is { } addPage) DrawAddItemTile(g, addPage);
                foreach (var (slot, box) in fDesignSlots) {
                    if (slot.Action == DesignAction.AddItem) DrawAddItemTile(g, box);
                    else DrawAddGroupTile(g, box, "Add group");
                }
            }
            foreach (var (group, box) in groups) {
                var caption = new Rectangle(box.X, box.Bottom - CaptionHeight, box.Width, CaptionHeight);
                // A folded group's name is already on its button, so the caption is skipped.
                if (!fFolded.Contains(group))
                    TextRenderer.DrawText(g, group.Text, Font, caption, StratumTheme.Glyph,
                                          TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                g.DrawLine(divider, box.Right + 2, box.Top + 6, box.Right + 2, box.Bottom - 6);
            }
            for (int i = 0; i < items.Count; i++) {
                var (item, box) = items[i];
                // A separator is drawn only where an earlier box ends left of this one, so no line
                // appears between small items sharing a column.
                if (item.BeginGroup && i > 0 && items[i - 1].Box.Right < box.Left && items[i - 1].Box.Top >= StripHeight) {
                    int x = box.Left - 4;
                    g.DrawLine(divider, x, StripHeight + 8, x, StripHeight + BodyHeight - CaptionHeight - 6);
                }
                DrawItem(g, item, box);
            }
            if (fDesignChosen != null) DrawDesignChosenFrame(g, items, groups);
            if (DesignTime && fDesignChosen is StratumRibbonItem chosenItem
                && items.Where(x => x.Item == chosenItem).Select(x => (Rectangle?)x.Box).FirstOrDefault() is { } chosenBox) {
                // A 12-pixel square just inside the chosen item's top-right corner. It is put
                // first in the slots so a click there opens the item panel before any other hit.
                var arrow = new Rectangle(chosenBox.Right - 12 - 1, chosenBox.Top + 1, 12, 12);
                fDesignSlots.Insert(0, (new DesignSlot(DesignAction.EditItem, chosenItem), arrow));
                DrawEditArrow(g, arrow);
            }
            if (fKeyTipLevel != KeyTipLevel.None)
                foreach (var (tip, _, at) in KeyTipPlaces(g)) DrawKeyTip(g, tip, at, Font, fKeyTipsTyped);
        }

        /// <summary>Show, place and enable the editor controls of the laid-out editor items; hide the
        /// rest, and drop those whose item has left the ribbon.</summary>
        void PlaceEditors(List<(StratumRibbonItem Item, Rectangle Box)> items) {
            var placed = new HashSet<Control>();
            foreach (var (item, box) in items) {
                if (item is not StratumRibbonEditor editorItem) continue;
                var editor = editorItem.Editor;
                if (editor.Parent != this) Controls.Add(editor);
                int height = StratumTheme.EditorHeight;
                var bounds = new Rectangle(box.Right - editorItem.EditorWidth - 4, box.Y + (box.Height - height) / 2, editorItem.EditorWidth, height);
                if (editor.Bounds != bounds) editor.Bounds = bounds;
                bool enabled = editorItem.Enabled && Enabled;
                if (editor.Enabled != enabled) editor.Enabled = enabled;
                if (!editor.Visible) editor.Visible = true;
                placed.Add(editor);
            }
            foreach (var control in Controls.Cast<Control>().Where(c => c.Tag is StratumRibbonEditor).ToList()) {
                if (placed.Contains(control)) continue;
                if (control.Visible) control.Visible = false;
                if (((StratumRibbonEditor)control.Tag!).Group?.Page?.Owner != this) Controls.Remove(control);
            }
        }

        internal IEnumerable<Control> EditorControls => Controls.Cast<Control>().Where(c => c.Tag is StratumRibbonEditor);

        /// <summary>
        /// Hover and pressed shading is only for clickable, enabled items. Checked non-toggles get
        /// a fill and outline, since a toggle shows its state on its switch. An item's own
        /// ForeColor overrides the ribbon's.
        /// </summary>
        void DrawItem(Graphics g, StratumRibbonItem item, Rectangle box) {
            bool clickable = item is StratumRibbonButton || item is StratumRibbonToggle || item.HasClick;
            bool enabled = item.Enabled && Enabled;
            bool checkedLook = item.Checked && item is not StratumRibbonToggle;
            if (clickable && enabled && (fHot == item || fPressed == item)) FillRounded(g, fPressed == item ? PressedBack : HoverBack, box);
            else if (checkedLook) FillRounded(g, CheckedBack, box);
            if (checkedLook) {
                var previous = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Mix(BodyBack, StratumTheme.Accent, 0.55)))
                    using (var path = Rounded(box, radius: 4)) g.DrawPath(pen, path);
                g.SmoothingMode = previous;
            }
            bool hasDrop = item is StratumRibbonButton { DropDown: not null };
            Color colour = !enabled ? StratumTheme.DisabledText : item.ForeColor ?? ForeColor;
            var font = item.Bold ? BoldFont : Font;
            if (IsLarge(item)) {
                // Large items show a 32-pixel icon 5 pixels from the top, or initials when there
                // is no image, then up to two lines each a pixel closer than the font height.
                var icon = new Rectangle(box.X + (box.Width - fImageSize) / 2, box.Y + 5, fImageSize, fImageSize);
                if (item.Image != null) DrawItemImage(g, item.Image, icon, enabled);
                else DrawInitials(g, icon, item.Text, enabled);
                var lines = SplitTwoLines(g, item.Text, font);
                int lineHeight = FontHeights.Of(font);
                int y = icon.Bottom + 4;
                foreach (var line in lines) {
                    TextRenderer.DrawText(g, line, font, new Rectangle(box.X, y, box.Width, lineHeight), colour, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter);
                    y += lineHeight - 1;
                }
                // With two lines the arrow follows the last line's text; with one it sits under
                // the text, kept at least 4 pixels above the box bottom.
                if (hasDrop && lines.Length > 1) {
                    int width = TextRenderer.MeasureText(g, lines[^1], font, Size.Empty, TextFormatFlags.NoPrefix).Width;
                    DrawDropArrow(g, new Point(box.X + (box.Width + width) / 2 + 5, y - lineHeight / 2), colour);
                } else if (hasDrop) DrawDropArrow(g, new Point(box.X + box.Width / 2, Math.Min(y + 4, box.Bottom - 4)), colour);
            } else {
                int x = box.X + 4;
                if (item.Image != null) {
                    DrawItemImage(g, item.Image, new Rectangle(x, box.Y + (box.Height - fSmallIconSize) / 2, fSmallIconSize, fSmallIconSize), enabled);
                    x += 20;
                }
                // The text stops short of whatever the item draws at its right, and ends with an
                // ellipsis when it does not fit.
                int right = hasDrop ? box.Right - 12
                          : item is StratumRibbonToggle ? box.Right - SwitchWidth - 8
                          : item is StratumRibbonEditor editor ? box.Right - editor.EditorWidth - 8
                          : item is StratumRibbonProgress progress ? box.Right - progress.BarWidth - 8
                          : box.Right;
                if (item is StratumRibbonProgress bar)
                    DrawItemProgress(g, bar, new Rectangle(box.Right - bar.BarWidth - 4, box.Y + 3, bar.BarWidth, box.Height - 6), enabled);
                TextRenderer.DrawText(g, item.Text, font, new Rectangle(x, box.Y, right - x, box.Height), colour,
                                      TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                if (hasDrop) DrawDropArrow(g, new Point(box.Right - 6 - 2, box.Y + box.Height / 2), colour);
                if (item is StratumRibbonToggle)
                    DrawSwitch(g, new Rectangle(box.Right - SwitchWidth - 6, box.Y + (box.Height - SwitchHeight) / 2, SwitchWidth, SwitchHeight), item.Checked, enabled);
            }
        }

        void DrawItemProgress(Graphics g, StratumRibbonProgress item, Rectangle at, bool enabled) =>
            DrawProgress(g, item, at, enabled, BodyBack, ForeColor);

        /// <summary>
        /// Value is used as a fraction of the width: 0.37 on a 100-pixel track fills 37 pixels. The
        /// fill is clipped to the rounded track, and the earlier clip is restored afterwards. At or
        /// above WarnAt the fill uses the negative colour. Figure text is centred on top.
        /// </summary>
        internal void DrawProgress(Graphics g, StratumRibbonProgress item, Rectangle at, bool enabled, Color backColour, Color foreColour) {
            var previous = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Rounded(at, radius: 3)) {
                using (var track = new SolidBrush(Mix(backColour, foreColour, 0.08))) g.FillPath(track, path);
                if (item.Value > 0d) {
                    var fill = !enabled ? StratumTheme.DisabledText : item.Value >= item.WarnAt ? StratumTheme.Negative : StratumTheme.Accent;
                    var clip = g.Clip;
                    g.SetClip(path);
                    using (var brush = new SolidBrush(Mix(backColour, fill, 0.75)))
                        g.FillRectangle(brush, at.X, at.Y, (int)Math.Round(at.Width * item.Value), at.Height);
                    g.Clip = clip;
                }
                using var outline = new Pen(Mix(backColour, foreColour, 0.3));
                g.DrawPath(outline, path);
            }
            g.SmoothingMode = previous;
            TextRenderer.DrawText(g, item.Figure, Font, at, enabled ? foreColour : StratumTheme.DisabledText,
                                  TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }

        static void DrawDropArrow(Graphics g, Point at, Color colour) {
            using var brush = new SolidBrush(colour);
            // A downward triangle 7 pixels wide and 4 tall, its tip at the given point's x.
            g.FillPolygon(brush, [new Point(at.X - 3, at.Y - 1), new Point(at.X + 4, at.Y - 1), new Point(at.X, at.Y + 3)]);
        }

        /// <summary>Draw an image centred in the box, shrunk to fit, greyed when disabled.</summary>
        static void DrawItemImage(Graphics g, Image image, Rectangle box, bool enabled) {
            // Images are only ever shrunk. Example: 48 × 24 in a 32 × 32 box scales by min(0.667,
            // 1.333) to 32 × 16, centred 8 pixels down.
            var size = image.Size;
            if (size.Width > box.Width || size.Height > box.Height) {
                double scale = Math.Min((double)box.Width / size.Width, (double)box.Height / size.Height);
                size = new Size((int)(size.Width * scale), (int)(size.Height * scale));
            }
            var at = new Rectangle(box.X + (box.Width - size.Width) / 2, box.Y + (box.Height - size.Height) / 2, size.Width, size.Height);
            if (enabled) {
                g.DrawImage(image, at);
                return;
            }
            if (size == image.Size) {
                ControlPaint.DrawImageDisabled(g, image, at.X, at.Y, Color.Transparent);
                return;
            }
            // Drawn disabled from a temporary scaled copy, because DrawImageDisabled takes only a
            // position and draws the image at its own size.
            using var scaled = new Bitmap(image, size);
            ControlPaint.DrawImageDisabled(g, scaled, at.X, at.Y, Color.Transparent);
        }

        /// <summary>A large item without an image: the initials of its first two words on an accent plate.</summary>
        void DrawInitials(Graphics g, Rectangle box, string text, bool enabled) {
            // Takes the first letters of the first two words: "Print Preview" gives PP and "Save"
            // gives S. The corner arcs have a fixed 12-pixel diameter.
            string initials = string.Concat(text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = new GraphicsPath();
            path.AddArc(box.X, box.Y, 12, 12, 180, 90);
            path.AddArc(box.Right - 12, box.Y, 12, 12, 270, 90);
            path.AddArc(box.Right - 12, box.Bottom - 12, 12, 12, 0, 90);
            path.AddArc(box.X, box.Bottom - 12, 12, 12, 90, 90);
            path.CloseFigure();
            using (var brush = new SolidBrush(enabled ? StratumTheme.Accent : StratumTheme.DisabledText)) g.FillPath(brush, path);
            g.SmoothingMode = SmoothingMode.Default;
            TextRenderer.DrawText(g, initials, BoldFont, box, Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }

        /// <summary>What lies under a point: the File tab marker, a page tab, a design slot, an item or
        /// (at design time) a group.</summary>
        object? GetItemFromPoint(Point p) {
            if (p.Y < StripHeight) {
                using var g = CreateGraphics();
                if (!string.IsNullOrEmpty(FileTabText) && !DesignTime && FileTabBox(g).Contains(p)) return FileTabMarker;
                foreach (var (page, tab) in TabBoxes(g)) if (tab.Contains(p)) return page;
                // The Add page hit area is the tile grown by 4 pixels on every side, so the small
                // tile is easier to click.
                if (DesignTime && AddPageHitBox(g) is { } add && add.Contains(p)) return new DesignSlot(DesignAction.AddPage, null);
                return null;
            }
            if (DesignTime)
                foreach (var (slot, box) in fDesignSlots) if (box.Contains(p)) return slot;
            foreach (var (item, box) in fBoxes) if (box.Contains(p)) return item;
            if (DesignTime)
                foreach (var (group, box) in fGroupBoxes) if (box.Contains(p)) return group;
            return null;
        }

        /// <summary>The design-time Add page tile after the last tab.</summary>
        Rectangle? AddPageTile(Graphics g) {
            var tabs = TabBoxes(g);
            // Sits 6 pixels past the last tab, or at x = 6 with no tabs, centred vertically in the
            // strip.
            int x = tabs.Count != 0 ? tabs[^1].Box.Right + 6 : 6;
            return new Rectangle(x, (StripHeight - AddItemSize) / 2, AddItemSize, AddItemSize);
        }

        Rectangle? AddPageHitBox(Graphics g) =>
            AddPageTile(g) is { } tile ? Rectangle.Inflate(tile, 4, 4) : null;

        internal Rectangle DesignAddPageBox {
            get {
                using var g = CreateGraphics();
                return AddPageTile(g)!.Value;
            }
        }

        /// <summary>
        /// Repaints only when the object under the mouse changes. Only items carry tooltips, shown
        /// just under the ribbon at the mouse's x for 4000 milliseconds.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            object? hit = GetItemFromPoint(e.Location);
            if (hit == fHot) return;
            fHot = hit;
            Invalidate();
            string? tip = (hit as StratumRibbonItem)?.ToolTip;
            if (tip == fTipShown) return;
            fTipShown = tip;
            if (string.IsNullOrEmpty(tip)) {
                fTip.Hide(this);
                return;
            }
            fTip.ShowText(tip, this, e.X, ClientSize.Height + 2, 4000);
        }

        /// <summary>
        /// A minimized ribbon with its page put away is the strip plus one pixel for the bottom
        /// divider line.
        /// </summary>
        internal int TotalHeight => ShowsBody ? StripHeight + BodyHeight : StripHeight + 1;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Size Size {
            get => base.Size;
            set => base.Size = value;
        }

        /// <summary>
        /// The requested height is always replaced, so neither code nor docking can size the ribbon
        /// any other way.
        /// </summary>
        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified) =>
            base.SetBoundsCore(x, y, width, TotalHeight, specified);

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            // Clearing fPressed means releasing the button outside the ribbon never presses
            // anything.
            fHot = null;
            fPressed = null;
            fTipShown = null;
            fTip.Hide(this);
            Invalidate();
        }

        // A click on a tab selects its page (on a minimized ribbon it drops the page open or puts it
        // away); a click on an enabled item presses it down until the mouse comes up.
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e); HideKeyTips();
            if (e.Button != MouseButtons.Left) return;
            object? target = GetItemFromPoint(e.Location);
            if (target == FileTabMarker) {
                PerformFileTabClick();
                return;
            }
            if (target is StratumRibbonPage p) {
                if (fMinimized && !DesignTime) { // the strip is all there is - a tab click drops the body open
                    SetDropped(!fDropped || !ReferenceEquals(p, SelectedPage));
                }
                SelectedPage = p;
                return;
            }
            if (target is StratumRibbonItem item && item.Enabled && Enabled) {
                fPressed = item;
                Invalidate();
            }
        }
        /// <summary>
        /// Press runs only when the release lands on the item that was pressed; dragging off
        /// cancels it.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            var was = fPressed; fPressed = null; Invalidate();
            if (was != null && GetItemFromPoint(e.Location) == was) Press(was);
        }
        protected override AccessibleObject CreateAccessibilityInstance() =>
            new StratumAccessible(this, AccessibleRole.ToolBar, AccessibleParts, () => StratumUISettings.RibbonName);

        /// <summary>One accessible part for the File tab, one per page tab and one per laid-out item
        /// other than editors, whose own controls speak for themselves.</summary>
        internal IEnumerable<StratumAccessiblePart> AccessibleParts() {
            if (!IsHandleCreated) yield break;
            Rectangle fileRect = Rectangle.Empty;
            List<(StratumRibbonPage Page, Rectangle Box)> tabs;
            using (var g = CreateGraphics()) {
                tabs = TabBoxes(g);
                if (!string.IsNullOrEmpty(FileTabText)) fileRect = FileTabBox(g);
            }
            if (!fileRect.IsEmpty) yield return new StratumAccessiblePart(FileTabText!, AccessibleRole.PageTab, fileRect) {
                Description = "Opens the File tab",
                Press = PerformFileTabClick
            };
            foreach (var (page, tabBox) in tabs) {
                yield return new StratumAccessiblePart(page.Text, AccessibleRole.PageTab, tabBox) {
                    Selected = page == SelectedPage, Press = () => SelectedPage = page
                };
            }
            RefreshBoxes();
            foreach (var (item, box) in fBoxes.ToList()) {                                 // ToList: pressing an item can lay the ribbon out again
                if (item is StratumRibbonEditor) continue;
                var role = item switch {
                    StratumRibbonToggle => AccessibleRole.CheckButton,
                    StratumRibbonButton { DropDown: not null } => AccessibleRole.ButtonDropDown,
                    StratumRibbonText { HasClick: false } => AccessibleRole.StaticText,
                    _ => AccessibleRole.PushButton
                };
                string plain = StratumMarkup.PlainText(item.ToolTip ?? "", false).Trim();
                yield return new StratumAccessiblePart(item.Text.Length > 0 ? item.Text : plain, role, box) {
                    Description = plain.Length > 0 ? plain : item.Group?.Text,
                    Checked = item.Checked,
                    Unavailable = !item.Enabled || !Enabled,
                    // a static label takes no press
                    Press = role == AccessibleRole.StaticText ? (Action?)null : () => Press(item)
                };
            }
        }

        /// <summary>Press an item - the one path the mouse, keyboard and accessible clicks all take. A
        /// folded group's button presses its only item or drops the group's menu; a button with a menu
        /// fires its click and then drops the menu; everything else fires its click.</summary>
        internal void Press(StratumRibbonItem pressed) {
            var group = fFoldButtons.FirstOrDefault(f => f.Value == pressed).Key;
            if (group != null) {
                // A folded group of one item presses as that item.
                var visible = group.Items.Where(i => i.Visible).ToList();
                if (visible is { Count: 1 } && visible[0] is StratumRibbonButton soleButton && soleButton.DropDown != null) {
                    soleButton.PerformClick();
                    if (soleButton.DropDown is { IsDisposed: false } soleDrop) {
                        var soleBox = BoxOf(pressed);
                        soleDrop.Show(this, new Point(soleBox.Left, soleBox.Bottom));
                    }
                    return;
                }
            }
            if (group != null && group.Items.Where(i => i.Visible).ToList() is { Count: 1 } soleItem && soleItem[0] is StratumRibbonButton { DropDown: null } button) {
                if (button.Enabled) button.PerformClick();
                return;
            }
            // Filled before the drop path shows it, so the shared menu holds this group's entries
            // when it opens.
            if (group != null) BuildFoldMenu(group);
            if (pressed is StratumRibbonButton { DropDown: not null } dropButton) {
                pressed.PerformClick(); // the click fires first
                var drop = dropButton.DropDown;
                // The click handler may have removed or disposed the menu, so it is checked again
                // before showing.
                if (drop == null || drop.IsDisposed) return;
                var box = BoxOf(pressed);
                drop.Show(this, new Point(box.Left, box.Bottom));
            } else {
                pressed.PerformClick();
            }
            // On a minimized ribbon, running a command puts the dropped page away; an editor stays up
            // for typing and a button's menu stays up until it closes.
            if (fMinimized && fDropped && pressed is not StratumRibbonEditor && pressed is not StratumRibbonButton {DropDown: not null})
                SetDropped(false);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (fSelection != null) fSelection.SelectionChanged -= OnDesignSelection;
                Application.Idle -= OnDesignSelectionResolved;
                fTip.Dispose();
                // Borrowed menus are detached before the shared menu is disposed, so the disposal
                // does not reach the items' own menus.
                foreach (var item in fFoldMenu.Items.OfType<ToolStripMenuItem>()) item.DropDown = null; // hand back the menus the folds shared
                fFoldMenu.Dispose();
                fBoldFont?.Dispose(); // lazily created
            }
            base.Dispose(disposing);
        }
        /// <summary>Once the fold menu closes, its entries give back the item menus they borrowed.</summary>
        void UnbuildFoldMenu(object? sender, ToolStripDropDownClosedEventArgs e) =>
            BeginInvoke(new Action(() => { foreach (var item in fFoldMenu.Items.OfType<ToolStripMenuItem>()) item.DropDown = null; }));

        /// <summary>Ctrl+F1 minimizes the ribbon while its form has focus, and a click anywhere else
        /// puts a dropped page away.</summary>
        sealed class RibbonDropFilter : IMessageFilter {
            const int WM_KEYDOWN = 0x100, WM_LBUTTONDOWN = 0x201, WM_NCLBUTTONDOWN = 0xA1;
            readonly WeakReference<StratumRibbon> fRibbon;
            public RibbonDropFilter(StratumRibbon ribbon) { fRibbon = new WeakReference<StratumRibbon>(ribbon); }
            public bool PreFilterMessage(ref Message m) {
                if (!fRibbon.TryGetTarget(out var ribbon) || ribbon.IsDisposed) return false;
                // Ctrl+F1 toggles Minimized only while the ribbon's form contains the focus; in
                // any other form the key goes on as usual.
                if (m.Msg == WM_KEYDOWN && (int)m.WParam == (int)Keys.F1 && (Control.ModifierKeys & Keys.Control) != 0) {
                    if (ribbon.FindForm() is { ContainsFocus: true }) {
                        ribbon.Minimized = !ribbon.Minimized;
                        return true;
                    }
                }
                if ((m.Msg == WM_LBUTTONDOWN || m.Msg == WM_NCLBUTTONDOWN) && ribbon.IsPageDropped) {
                    var clicked = Control.FromChildHandle(m.HWnd);
                    // A click on the ribbon or on its editor controls keeps the page dropped; a
                    // click anywhere else puts it away.
                    if (!(clicked != null && (clicked == ribbon || ribbon.Contains(clicked)))) ribbon.SetDropped(false);
                }
                return false;
            }
        }

        /// <summary>A progress item shown in a folded group's menu: its caption and its bar.</summary>
        public sealed class FoldBarItem : ToolStripItem {
            readonly StratumRibbon fRibbon;
            public StratumRibbonProgress Bar { get; }
            public FoldBarItem(StratumRibbon ribbon, StratumRibbonProgress bar) : base(bar.Text, null, null) {
                fRibbon = ribbon;
                Bar = bar;
                ToolTipText = bar.ToolTip;
                Enabled = true;
            }
            /// <summary>
            /// The caption width is the larger of the measured text and the bar's CaptionWidth,
            /// plus 12 units.
            /// </summary>
            int CaptionWidth() =>
                Math.Max(TextRenderer.MeasureText(Bar.Text, fRibbon.Font).Width, Dpi.Units(fRibbon, Bar.CaptionWidth)) + Dpi.Units(fRibbon, 12);
            /// <summary>
            /// Width is 28 + caption + max(BarWidth, 140) + 10 units. Height is 24 units, or the
            /// text height plus 8 if that is larger.
            /// </summary>
            public override Size GetPreferredSize(Size constrainingSize) =>
                new Size(Dpi.Units(fRibbon, 28) + CaptionWidth() + Dpi.Units(fRibbon, Math.Max(Bar.BarWidth, 140)) + Dpi.Units(fRibbon, 10),
                         Math.Max(Dpi.Units(fRibbon, 24), TextRenderer.MeasureText("Ag", fRibbon.Font).Height + Dpi.Units(fRibbon, 8)));
            protected override void OnPaint(PaintEventArgs e) {
                int left = Dpi.Units(fRibbon, 28);
                int pad = Dpi.Units(fRibbon, 4);
                var caption = new Rectangle(left, 0, CaptionWidth(), Height);
                var back = Owner?.BackColor ?? SystemColors.Menu;
                var fore = ForeColor;
                TextRenderer.DrawText(e.Graphics, Bar.Text, fRibbon.Font, caption, fore, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                var bar = new Rectangle(caption.Right, pad, Width - caption.Right - Dpi.Units(fRibbon, 10), Height - 2 * pad);
                // The bar is skipped when the item is too narrow to leave more than 10 pixels for
                // it.
                if (bar.Width > 10) fRibbon.DrawProgress(e.Graphics, Bar, bar, Bar.Enabled, back, fore);
            }
        }
    }
}
