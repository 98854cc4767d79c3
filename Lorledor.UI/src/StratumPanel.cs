using System.ComponentModel;

namespace Lorledor.UI;

/// <summary>
/// A panel that can draw a thin border around itself and fold down to a narrow strip
/// along its inner edge.
/// </summary>
[ToolboxBitmap(typeof(StratumPanel))]
public class StratumPanel : Panel
{
    /// <summary>Width (or height) of the strip that folds and opens the panel.</summary>
    public const int StripSize = 18;

    [Browsable(true), Category("Design"), ReadOnly(true), ParenthesizePropertyName(true),
     DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
     Description("Lorledor.UI 26.1, Windows Forms controls by Lorledor. Version 26.1.0. © 2026 Lorledor. All rights reserved.")]
    public string About => StratumAbout.Stamp;

    public override Font Font
    {
        get => base.Font;
        set => base.Font = value;
    }

    /// <summary>
    /// Serializes the font only when it differs from the shared theme font.
    /// </summary>
    private bool ShouldSerializeFont() => !Equals(Font, StratumTheme.Font);

    public StratumPanel()
    {
        // ShouldSerializeFont keeps this theme font out of designer code.
        Font = StratumTheme.Font;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>
    /// Draws a one-pixel border and pads the panel by one pixel, which keeps a child
    /// docked to the panel clear of the drawn line.
    /// </summary>
    [DefaultValue(false)]
    public bool ShowBorder
    {
        get => showBorder;
        set
        {
            showBorder = value;
            // This replaces any Padding set elsewhere.
            Padding = value ? new Padding(1) : Padding.Empty;
            Invalidate();
        }
    }
    private bool showBorder;

    protected override void OnPaint(PaintEventArgs e)
    {
        // The Paint event fires inside base.OnPaint, so the strip and border are drawn over
        // whatever handlers draw.
        base.OnPaint(e);

        if (collapsible)
            PaintStrip(e.Graphics);

        // The border comes after the strip so the strip fill does not cover it.
        if (!showBorder) return;
        using var pen = new Pen(StratumTheme.Border);
        // Inset a pixel so the line sits inside the client area.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    // --- Collapsing ---

    private readonly List<Control> hiddenChildren = [];

    /// <summary>
    /// Turns on the strip whose click folds the panel and opens it again.
    /// </summary>
    [DefaultValue(false), Category("Behavior"),
     Description("Show a strip on the inner edge that collapses the panel to a thin bar and opens it again.")]
    public bool Collapsible
    {
        get => collapsible;
        set
        {
            if (collapsible == value) return;
            // A panel that cannot be opened again by the thing that closed it is not
            // collapsed, it is gone.
            if (!value) Collapsed = false;
            collapsible = value;
            // DisplayRectangle depends on this flag, so children must lay out again.
            PerformLayout();
            Invalidate();
        }
    }
    private bool collapsible;

    /// <summary>
    /// Folds the panel to <see cref="StripSize"/> pixels wide (when the strip runs down
    /// a side) or tall (top or bottom), hiding its children while folded and restoring
    /// them, and the size they had, when opened. The panel keeps its
    /// <see cref="Control.Dock"/> while closed.
    /// </summary>
    /// <remarks>
    /// The children are hidden rather than removed. Children added while folded are
    /// hidden as they arrive and shown again when the panel opens.
    /// <para>
    /// A click on the drawn strip toggles this, once <see cref="Collapsible"/> lets it.
    /// </para>
    /// </remarks>
    [DefaultValue(false), Category("Behavior"),
     Description("Whether the panel is folded to its strip.")]
    public bool Collapsed
    {
        get => collapsed;
        set
        {
            // Folding is refused unless the strip is on, but opening is always allowed. Setting
            // the current value returns early, so a repeated fold cannot overwrite expandedSize
            // with the strip size.
            if (collapsed == value || value && !collapsible) return;
            collapsed = value;

            if (value)
            {
                // This must be read before the resize below; read afterwards it would always be
                // StripSize.
                expandedSize = FoldsWidth ? Width : Height;
                GatherVisibleChildren();
            }

            // Marks the resize as the panel's own, so SetBoundsCore lets it through.
            resizingSelf = true;
            // Without the flag, SetBoundsCore would treat this resize as an outside one and hold
            // the panel at the strip. The finally clears it even if the resize throws, so later
            // outside resizes are still caught.
            try
            {
                // Opening never goes below the strip size, e.g. an expandedSize of 0 opens to 18.
                int size = value ? StripSize : Math.Max(StripSize, expandedSize);
                if (FoldsWidth) Width = size;
                else Height = size;
            }
            finally
            {
                resizingSelf = false;
            }

            // Children are shown only after the size is restored, so they lay out at full size.
            // Children already hidden before folding were never gathered and stay hidden.
            if (!value)
            {
                foreach (Control child in hiddenChildren)
                    if (!child.IsDisposed)
                        child.Visible = true;
                hiddenChildren.Clear();
            }

            PerformLayout();
            Invalidate();
            // Raised last, so handlers see the new size and visible children.
            CollapsedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    private bool collapsed;

    /// <summary>
    /// Set while <see cref="Collapsed"/> resizes the panel itself.
    /// </summary>
    private bool resizingSelf;

    /// <summary>
    /// The width or height the panel had before it was folded, restored when it opens.
    /// </summary>
    private int expandedSize;

    /// <summary>
    /// While folded, a resize from outside along the folding axis is remembered as the
    /// open size, and the panel stays at the strip size.
    /// </summary>
    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        if (collapsed && !resizingSelf)
        {
            // For example, a folded panel docked Left that its parent lays out 300 wide records
            // 300 and stays 18 wide; opening then restores 300. Only a bound actually being set is
            // remembered.
            if (FoldsWidth && specified.HasFlag(BoundsSpecified.Width)) { expandedSize = width; width = StripSize; }
            if (!FoldsWidth && specified.HasFlag(BoundsSpecified.Height)) { expandedSize = height; height = StripSize; }
        }

        base.SetBoundsCore(x, y, width, height, specified);
    }

    /// <summary>
    /// Hides a control added while folded, the same as the ones folding gathers up,
    /// so adding to a folded panel does not push anything past the strip.
    /// </summary>
    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (!collapsed) return;
        var ctl = e.Control;
        // A control added already hidden is not gathered, so opening leaves it hidden.
        if (ctl is not null && ctl.Visible)
        {
            hiddenChildren.Add(ctl);
            ctl.Visible = false;
        }
    }

    /// <summary>
    /// A panel folded before it was shown read all its children as hidden then, so they are
    /// gathered up now that it shows.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (collapsed && Visible) GatherVisibleChildren();
    }

    /// <summary>
    /// Hides the children that show and keeps them, so opening shows them again.
    /// </summary>
    private void GatherVisibleChildren()
    {
        foreach (Control child in Controls)
            if (child.Visible)
            {
                hiddenChildren.Add(child);
                child.Visible = false;
            }
    }

    /// <summary>
    /// Empty when the strip is off, so the mouse handlers never hit it.
    /// </summary>
    internal Rectangle Strip =>
        !collapsible ? Rectangle.Empty :
        StripEdge switch
        {
            DockStyle.Right  => new Rectangle(Width - StripSize, 0, StripSize, Height),
            DockStyle.Top    => new Rectangle(0, 0, Width, StripSize),
            DockStyle.Bottom => new Rectangle(0, Height - StripSize, Width, StripSize),
            _                => new Rectangle(0, 0, StripSize, Height),
        };

    /// <summary>
    /// Keeps the children's layout clear of the strip.
    /// </summary>
    public override Rectangle DisplayRectangle
    {
        get
        {
            var cell = base.DisplayRectangle;
            // Base already subtracts Padding, so with the border on the strip sits inside the
            // one-pixel line. Math.Max keeps sizes at zero or above, e.g. width 18 with border
            // gives 16 - 18, clamped to 0.
            if (!collapsible) return cell;
            return StripEdge switch
            {
                DockStyle.Right  => new Rectangle(cell.X, cell.Y, Math.Max(0, cell.Width - StripSize), cell.Height),
                DockStyle.Top    => new Rectangle(cell.X, cell.Y + StripSize, cell.Width, Math.Max(0, cell.Height - StripSize)),
                DockStyle.Bottom => new Rectangle(cell.X, cell.Y, cell.Width, Math.Max(0, cell.Height - StripSize)),
                _                => new Rectangle(cell.X + StripSize, cell.Y, Math.Max(0, cell.Width - StripSize), cell.Height),
            };
        }
    }

    /// <summary>
    /// Where the strip is drawn, which is the edge opposite the one the panel is
    /// docked to. One decision is shared by the drawing, the hit tests, and the cursor.
    /// </summary>
    private DockStyle StripEdge => Dock switch
    {
        DockStyle.Left   => DockStyle.Right,
        DockStyle.Right  => DockStyle.Left,
        DockStyle.Top    => DockStyle.Bottom,
        DockStyle.Bottom => DockStyle.Top,
        // Undocked, the strip goes down the left side.
        _ => DockStyle.Left,
    };

    /// <summary>Raised when <see cref="Collapsed"/> changes.</summary>
    public event EventHandler? CollapsedChanged;

    /// <summary>Words written along the strip while the panel is folded.</summary>
    [DefaultValue(null), Category("Appearance"), Description("Words written along the strip while the panel is collapsed.")]
    public string? CollapsedText
    {
        get => collapsedText;
        set
        {
            collapsedText = value;
            Invalidate();
        }
    }

    /// <summary>True when the strip runs down the left or right edge, so the strip is tall.</summary>
    private bool FoldsWidth => StripEdge is DockStyle.Right or DockStyle.Left;

    private void PaintStrip(Graphics g)
    {
        var strip = Strip;
        using (var fill = new SolidBrush(stripHot ? StratumTheme.ButtonHover : BackColor))
            g.FillRectangle(fill, strip);

        // The divider runs along the strip edge facing the content, and only while open.
        using (var pen = new Pen(StratumTheme.Border))
            if (!collapsed)
                switch (StripEdge)
                {
                    case DockStyle.Right:  g.DrawLine(pen, strip.Left, 0, strip.Left, Height); break;
                    case DockStyle.Left:   g.DrawLine(pen, strip.Right - 1, 0, strip.Right - 1, Height); break;
                    case DockStyle.Top:    g.DrawLine(pen, 0, strip.Bottom - 1, Width, strip.Bottom - 1); break;
                    case DockStyle.Bottom: g.DrawLine(pen, 0, strip.Top, Width, strip.Top); break;
                }

        // Which way the chevron points.
        int toward = StripEdge switch
        {
            DockStyle.Right  => collapsed ? 1 : -1,
            DockStyle.Left   => collapsed ? -1 : 1,
            DockStyle.Top    => collapsed ? -1 : 1,
            _                => collapsed ? 1 : -1,
        };

        // The chevron sits 14 pixels in from the strip's start, centred across it.
        var glyph = FoldsWidth
            ? new Point(strip.X + strip.Width / 2, strip.Y + 14)
            : new Point(strip.X + 14, strip.Y + strip.Height / 2);
        using (var pen = new Pen(StratumTheme.Glyph, 1.6f))
        {
            var previous = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (FoldsWidth)
                g.DrawLines(pen, [new Point(glyph.X - 2 * toward, glyph.Y - 4), new Point(glyph.X + 2 * toward, glyph.Y), new Point(glyph.X - 2 * toward, glyph.Y + 4)]);
            else
                g.DrawLines(pen, [new Point(glyph.X - 4, glyph.Y - 2 * toward), new Point(glyph.X, glyph.Y + 2 * toward), new Point(glyph.X + 4, glyph.Y - 2 * toward)]);
            g.SmoothingMode = previous;
        }

        // Text is drawn only on a folded tall strip, 26 pixels down so it starts past the chevron.
        if (!collapsed || string.IsNullOrEmpty(CollapsedText) || !FoldsWidth) return;

        var saved = g.Save();
        // After the 90-degree turn the text's height extends toward smaller x, so the half-height
        // shift centres it: strip X 0 with font height 16 gives x 17, spanning 1 to 17.
        g.TranslateTransform(strip.X + strip.Width / 2f + FontHeights.Of(Font) / 2f, strip.Y + 26);
        g.RotateTransform(90);
        using var text = new SolidBrush(StratumTheme.Text);
        g.DrawString(CollapsedText, Font, text, 0, 0);
        g.Restore(saved);
    }

    // --- The strip: hover, cursor, and the click that flips it ---

    /// <summary>
    /// The strip's tooltip, created on first hover and disposed with the panel.
    /// </summary>
    private ToolTip? toolTip;
    private string? collapsedText;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool over = Strip.Contains(e.Location);
        // Cursor and tooltip change only when the pointer crosses the strip edge.
        if (over == stripHot) return;
        stripHot = over;
        Cursor = over ? Cursors.Hand : Cursors.Default;
        if (over)
        {
            toolTip ??= new ToolTip();
            string what = string.IsNullOrEmpty(collapsedText) ? "panel" : collapsedText;
            toolTip.SetToolTip(this, (collapsed ? "Open " : "Collapse ") + what);
        }
        else toolTip?.SetToolTip(this, null);
        Invalidate(Strip);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (!stripHot) return;
        stripHot = false;
        Cursor = Cursors.Default;
        Invalidate(Strip);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The button and position are checked on both press and release, so the toggle needs a
        // left press and release both on the strip.
        pressedOnStrip = e.Button == MouseButtons.Left && Strip.Contains(e.Location);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        bool ours = pressedOnStrip && e.Button == MouseButtons.Left && Strip.Contains(e.Location);
        pressedOnStrip = false;
        // Toggling through the property keeps every folding rule above.
        if (ours) Collapsed = !Collapsed;
    }

    /// <summary>
    /// Whether the current press began on this panel's strip, so a drag that starts
    /// elsewhere and ends over the strip does not open or close the panel.
    /// </summary>
    private bool pressedOnStrip;

    /// <summary>Whether the pointer is over the strip.</summary>
    private bool stripHot;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            toolTip?.Dispose();
        base.Dispose(disposing);
    }
}
