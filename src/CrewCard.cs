/*
 * Custom-drawn WinForms controls that share sizing, colours and fonts through the Ui helpers. The
 * card panel paints a rounded card, a gradient art tile and a thumbnail as its background. In
 * OnLayout it lays out a title, a badge or a pulsing live pill, a subtitle, and two rows of
 * caller-added controls aligned to the right edge. The live pill's timer repaints only the pill's
 * rectangle. The banner resizes its own height so its picture is letterboxed, with faded sides.
 * The choice pill reports itself to accessibility tools as a radio button, and two rounded hosts
 * wrap borderless text boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class CrewCard : Panel
{
    private Image image;
    private readonly Label title, subtitle;
    private readonly BadgePill badge;
    private readonly List<Control> top = new List<Control>();
    private readonly List<Control> bottom = new List<Control>();
    /// <summary>
    /// Ticks about every 60 ms. Each tick reads Anim.Now rather than counting ticks, so a late or
    /// dropped tick never shifts the phase.
    /// </summary>
    private readonly Timer pulseTimer = new Timer { Interval = 60 };
    private string liveText, topCaption;
    /// <summary>
    /// Always between 0 and 1, written by the tick handler and read by OnPaintBackground.
    /// </summary>
    private double pulse;
    /// <summary>
    /// Set in OnLayout. It is Rectangle.Empty when there is no live text, and the zero width tells
    /// the tick handler there is nothing to repaint.
    /// </summary>
    private Rectangle liveRect;
    public CrewCard(Image image, string name, string details, bool broken)
    {
        DoubleBuffered = true;
        BackColor = Ui.Background;
        Height = Ui.Px(140);
        Margin = new Padding(0, 0, 0, Ui.Px(12));
        this.image = image;
        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = name;
        title = new Label { Text = name, Font = Ui.Heading, ForeColor = Ui.Text, AutoSize = false, AutoEllipsis = true, BackColor = Color.Transparent, Location = new Point(Ui.Px(134), Ui.Px(16)), Height = Ui.Px(24), TextAlign = ContentAlignment.MiddleLeft };
        badge = new BadgePill { Visible = false };
        subtitle = new Label { Text = details, Font = Ui.Small, ForeColor = broken ? Ui.Red : Ui.Subtle, AutoEllipsis = true, BackColor = Color.Transparent, Location = new Point(Ui.Px(135), Ui.Px(48)), Height = Ui.Px(44) };
        Controls.AddRange(new Control[] { title, badge, subtitle });
        // Maps the sine to 0..1, so sin = 1 gives pulse 1 and sin = -1 gives 0. One full breath
        // takes 2π/2.6 ≈ 2.42 units of Anim.Now, and each tick invalidates only the pill.
        pulseTimer.Tick += delegate { pulse = (Math.Sin(Anim.Now * 2.6) + 1) / 2; if (liveRect.Width > 0) Invalidate(liveRect); };
        VisibleChanged += delegate { PulseIfNeeded(); };
    }

    /// <summary>Replaces the thumbnail.</summary>
    public void SetImage(Image picture)
    {
        image = picture;
        Invalidate();
    }

    /// <summary>
    /// Setting Text resizes the pill through BadgePill.OnTextChanged. OnLayout places it to the
    /// right of the title, but only shows it while no live text is set.
    /// </summary>
    public void Badge(string text, Color color) { badge.Fill = color; badge.Text = text; badge.Visible = true; }

    /// <summary>A pulsing pill naming what the card's character is doing right now.</summary>
    public void Live(string text) { liveText = text; PulseIfNeeded(); PerformLayout(); }

    /// <summary>The dot only breathes while it actually has something to say, is on screen, and
    /// nobody asked the machine for less motion.</summary>
    private void PulseIfNeeded()
    {
        // All four conditions must hold. The handle check means a call made before the handle
        // exists does nothing, so OnHandleCreated repeats the check once the handle is there.
        bool on = liveText != null && Visible && Anim.Enabled && IsHandleCreated;
        if (on && !pulseTimer.Enabled) pulseTimer.Start();
        if (!on && pulseTimer.Enabled) pulseTimer.Stop(); // never left ticking onto a destroyed handle
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); PulseIfNeeded(); }
    protected override void Dispose(bool disposing)
    {
        // The timer is a component, not a child control, so it would not be disposed along with
        // Controls.
        if (disposing) pulseTimer.Dispose();
        base.Dispose(disposing);
    }
    /// <summary>Short caption drawn just before the trailing control.</summary>
    public void Caption(string text) { topCaption = text; }

    /// <summary>Controls are laid out right to left in the order they are added.</summary>
    public void AddTop(Control c) { top.Add(c); Controls.Add(c); }

    /// <summary>Bottom controls are laid out right to left in the order they are added.</summary>
    public void AddBottom(Control c) { bottom.Add(c); Controls.Add(c); }

    /// <summary>Drops a labelled "more" button into the bottom row, for every verb the card needs.</summary>
    public void AddMenu(ContextMenuStrip menu)
    {
        // The null second argument passes no handler; the Click below opens the menu instead.
        PillButton more = Ui.Button("\u2022\u2022\u2022", null);
        more.AccessibleName = "More for " + AccessibleName;
        // Opens the menu just under the button's bottom-left corner.
        more.Click += delegate { menu.Show(more, new Point(0, more.Height)); };
        AddBottom(more);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The base constructor's Height and Margin assignments can trigger layout before these
        // fields are assigned, so layout is skipped until they exist.
        if (title == null || badge == null || subtitle == null) return;
        int x = Width - Ui.Px(16), edge = x;
        // If Px returns its argument, Width is 600 and the controls are 80 and 90 wide: top[1]
        // lands at x = 494, top[0] at 404, and edge ends at 404.
        for (int i = top.Count - 1; i >= 0; i--) { Control c = top[i]; x -= c.Width; c.Location = new Point(x, Ui.Px(16)); edge = x; x -= Ui.Px(10); }
        // Moves edge further left so the caption drawn before top[0] does not overlap the title.
        if (topCaption != null && top.Count > 0) edge -= TextRenderer.MeasureText(topCaption, Ui.Small).Width + Ui.Px(10);
        int bx = Width - Ui.Px(16), bedge = bx;
        // Same right-to-left walk for the bottom row, with an 8 px gap, sitting 14 px above the
        // card's bottom.
        for (int i = bottom.Count - 1; i >= 0; i--) { Control c = bottom[i]; bx -= c.Width; c.Location = new Point(bx, Height - Ui.Px(14) - c.Height); bedge = bx; bx -= Ui.Px(8); }
        // The live pill's width is the text width plus 34: 20 for the dot inset, a 2 px text
        // margin, and the 8 px that liveRect leaves off as a gap. A visible badge gets its own
        // width plus 8 instead.
        int liveW = liveText != null ? TextRenderer.MeasureText(liveText, Ui.SmallBold).Width + Ui.Px(34) : badge.Visible ? badge.Width + Ui.Px(8) : 0;
        // Keeps at least 60 px for the title even when the top row crowds it, so the title can
        // overlap rather than vanish.
        int room = Math.Max(Ui.Px(60), edge - title.Left - Ui.Px(14) - liveW);
        // The title takes its text width plus 6, capped by room. AutoEllipsis shortens it when
        // room is smaller.
        title.Width = Math.Min(TextRenderer.MeasureText(title.Text, Ui.Heading).Width + Ui.Px(6), room);
        badge.Location = new Point(title.Right + Ui.Px(6), title.Top + Ui.Px(1));
        // Only hides, never shows. Once live text hides the badge, it stays hidden after
        // Live(null) until Badge is called again.
        badge.Visible &= liveText == null;
        // Sits exactly where the badge would sit, just right of the title.
        liveRect = liveText != null ? new Rectangle(title.Right + Ui.Px(6), title.Top + Ui.Px(1), liveW - Ui.Px(8), Ui.Px(22)) : Rectangle.Empty;
        // Stops the subtitle short of whichever row reaches further left, with a floor of 80 px.
        subtitle.Width = Math.Max(Ui.Px(80), (bottom.Count > 0 ? Math.Min(edge, bedge) : edge) - subtitle.Left - Ui.Px(14));
        // Uses bottom[0]'s height as the height of the whole bottom row.
        int details = bottom.Count > 0 ? Height - Ui.Px(14) - bottom[0].Height - Ui.Px(8) : Height - Ui.Px(14);
        subtitle.Height = Math.Max(Ui.Px(20), details - subtitle.Top);
    }

    /// <summary>
    /// Everything is drawn here so the transparent labels, which show the parent's background, sit
    /// on the card.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Ui.Background);
        Ui.Quality(g);
        Ui.PaintCard(g, new Rectangle(0, 0, Width, Height), Ui.Px(14));
        // The tile is 104 px wide at a 14 px inset, which is why the title starts at 134.
        Rectangle art = new Rectangle(Ui.Px(14), Ui.Px(14), Ui.Px(104), Height - Ui.Px(28));
        using (GraphicsPath path = Ui.Round(art, Ui.Px(14)))
        using (LinearGradientBrush brush = new LinearGradientBrush(art, Ui.HC ? Ui.Card : Color.FromArgb(255, 240, 207), Ui.AccentSoft, 90f))
            g.FillPath(brush, path);
        // The thumbnail is inset 8 px on the sides and top but only 6 at the bottom.
        if (image != null) Ui.DrawFitted(g, image, new Rectangle(art.X + Ui.Px(8), art.Y + Ui.Px(8), art.Width - Ui.Px(16), art.Height - Ui.Px(14)));
        if (topCaption != null && top.Count > 0)
        {
            Control anchor = top[0];
            // Right-aligned so the caption ends 8 px before top[0], the leftmost top control.
            TextRenderer.DrawText(g, topCaption, Ui.Small, new Rectangle(anchor.Left - Ui.Px(8) - TextRenderer.MeasureText(topCaption, Ui.Small).Width, anchor.Top, TextRenderer.MeasureText(topCaption, Ui.Small).Width + Ui.Px(4), anchor.Height), Ui.Subtle, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
        if (liveText != null && liveRect.Width > 0)
        {
            Color fill = Ui.HC ? SystemColors.Highlight : Color.FromArgb(21, 128, 61);
            Ui.FillRound(g, fill, liveRect, liveRect.Height / 2f);
            float dotX = liveRect.X + Ui.Px(11), dotY = liveRect.Y + liveRect.Height / 2f;
            // With animation off the phase is fixed at 0, so the ring stays small and at full
            // haze.
            double phase = Anim.Enabled ? pulse : 0;
            // Phase 0 gives a 4 px ring with alpha 90. Phase 1 gives 8 px and alpha 0, so the haze
            // fades as it grows.
            float ring = (float)(Ui.Px(4) + phase * Ui.Px(4));
            using (SolidBrush haze = new SolidBrush(Color.FromArgb((int)(90 * (1 - phase)), 255, 255, 255)))
                g.FillEllipse(haze, dotX - ring, dotY - ring, ring * 2, ring * 2);
            using (SolidBrush dot = new SolidBrush(Color.White))
                g.FillEllipse(dot, dotX - Ui.Px(3), dotY - Ui.Px(3), Ui.Px(6), Ui.Px(6));
            TextRenderer.DrawText(g, liveText, Ui.SmallBold, new Rectangle(liveRect.X + Ui.Px(20), liveRect.Y, liveRect.Width - Ui.Px(22), liveRect.Height), Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }
}

internal sealed class BadgePill : Control
{
    public Color Fill = Ui.Accent;
    public BadgePill() { SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.Transparent; Font = Ui.SmallBold; Height = Ui.Px(22); AccessibleRole = AccessibleRole.StaticText; }
    /// <summary>
    /// The width follows the text plus 16 px of padding; a null Text is measured as empty.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Width = TextRenderer.MeasureText(Text ?? "", Font).Width + Ui.Px(16); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Ui.Quality(e.Graphics);
        // Width-1 and Height-1 keep the anti-aliased rim inside the control.
        Ui.FillRound(e.Graphics, Fill, new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Ui.OnAccent, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>The banner, letterboxed instead of squashed, edges faded against the page colour.</summary>
internal sealed class BannerStrip : Control
{
    private readonly Image picture;
    private static readonly Color Paper = Color.FromArgb(253, 249, 238);

    public BannerStrip(Image picture)
    {
        this.picture = picture;
        DoubleBuffered = true;
        BackColor = Ui.Background;
        Margin = new Padding(0, 0, 0, Ui.Px(14));
        Height = Ui.Px(150);
        AccessibleRole = AccessibleRole.Graphic;
        AccessibleName = "Desktop Pets banner";
    }

    private Rectangle PictureRect()
    {
        // The height fits the width, capped at 150. For a 1200x300 picture at Width 400: h = 100
        // and w = 400. At Width 900: 225 is capped to 150, w = 600 and x = 150. Max(1) keeps a
        // zero width from yielding 0.
        int h = Math.Min(Ui.Px(150), Math.Max(1, Width) * picture.Height / picture.Width);
        int w = h * picture.Width / picture.Height;
        return new Rectangle((Width - w) / 2, 0, w, h);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // One extra pixel is added because OnPaint's rounded path stops at Height-2.
        int want = PictureRect().Height + 1;
        if (Height != want) Height = want; // re-enters OnResize with the new height, which settles it
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Rectangle r = PictureRect();
        Graphics g = e.Graphics;
        Ui.Quality(g);
        using (GraphicsPath clip = Ui.Round(new RectangleF(0, 0, Width - 1, Height - 2), Ui.Px(16)))
        {
            using (SolidBrush back = new SolidBrush(Paper)) g.FillPath(back, clip);
            g.SetClip(clip);
            g.DrawImage(picture, r);
            // Fades only when the picture is narrower than the control, meaning it is letterboxed.
            if (r.Width < Width)
            {
                // The fade is at most 60 px or an eighth of the picture's width, whichever is
                // smaller.
                int fade = Math.Min(Ui.Px(60), r.Width / 8);
                // Each band reaches one pixel past the picture edge, covering the seam between
                // image and paper.
                Rectangle left = new Rectangle(r.Left - 1, r.Top, fade + 1, r.Height);
                Rectangle right = new Rectangle(r.Right - fade, r.Top, fade + 1, r.Height);
                using (LinearGradientBrush l = new LinearGradientBrush(left, Paper, Color.FromArgb(0, Paper), LinearGradientMode.Horizontal)) g.FillRectangle(l, left);
                using (LinearGradientBrush rr = new LinearGradientBrush(right, Color.FromArgb(0, Paper), Paper, LinearGradientMode.Horizontal)) g.FillRectangle(rr, right);
            }
            g.ResetClip();
            using (Pen edge = new Pen(Color.FromArgb(230, 224, 210))) g.DrawPath(edge, clip);
        }
    }
}

/// <summary>A choosable pill.</summary>
internal sealed class Chip : Control
{
    private bool hover;
    public bool Selected;
    public event EventHandler Chosen;

    public Chip(string text)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Font = Ui.Small;
        Cursor = Cursors.Hand;
        TabStop = true;
        Text = text;
        // Measured in the bold font so the text still fits when Selected switches to SmallBold.
        Size = new Size(TextRenderer.MeasureText(text, Ui.SmallBold).Width + Ui.Px(28), Ui.Px(30));
    }

    // Focusable with a default action, so a screen reader announces it as a selectable choice, not
    // "button" with a bare label.
    protected override AccessibleObject CreateAccessibilityInstance()
    {
        return new ChipAccessible(this);
    }

    private sealed class ChipAccessible : ControlAccessibleObject
    {
        private readonly Chip owner;
        public ChipAccessible(Chip owner) : base(owner) { this.owner = owner; }
        public override AccessibleRole Role { get { return AccessibleRole.RadioButton; } }
        public override AccessibleStates State
        {
            // Checked follows the Selected field each time the state is read.
            get { return base.State | AccessibleStates.Focusable | (owner.Selected ? AccessibleStates.Checked : 0); }
        }
        public override string DefaultAction { get { return "Show"; } }
        public override void DoDefaultAction() { owner.Choose(); }
    }

    /// <summary>
    /// Only raises Chosen. Setting Selected and repainting are left to the handler.
    /// </summary>
    public void Choose() { if (Chosen != null) Chosen(this, EventArgs.Empty); }

    /// <summary>
    /// Claiming Space and Return as input keys lets them reach OnKeyDown instead of being consumed
    /// as dialog keys.
    /// </summary>
    protected override bool IsInputKey(Keys k) { return k == Keys.Space || k == Keys.Return || base.IsInputKey(k); }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { Choose(); e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnClick(EventArgs e)
    {
        // Focus comes first, so the chip shows focus when clicked.
        Focus();
        Choose();
        base.OnClick(e);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Ui.Quality(g);
        // Inset 1 px on each side so the anti-aliased outline is not clipped.
        RectangleF pill = new RectangleF(1, 1, Width - 3, Height - 3);
        Color fill = Selected ? Ui.Accent : (hover ? Color.FromArgb(244, 239, 228) : Ui.Card);
        using (GraphicsPath path = Ui.Round(pill, pill.Height / 2f))
        {
            using (SolidBrush brush = new SolidBrush(fill)) g.FillPath(brush, path);
            using (Pen pen = new Pen(Selected ? Ui.Accent : Ui.Border)) g.DrawPath(pen, path);
        }
        TextRenderer.DrawText(g, Text, Selected ? Ui.SmallBold : Ui.Small, Rectangle.Round(pill), Selected ? Ui.OnAccent : Ui.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        // Draws the ring only when the focus came with keyboard cues.
        if (Focused && ShowFocusCues) Ui.DrawFocus(g, new Rectangle(1, 1, Width - 3, Height - 3), Height / 2);
    }
}

/// <summary>The dimmed search field at the top of a tab.</summary>
internal sealed class SearchCard : Card
{
    public readonly TextBox Box = new TextBox { BorderStyle = BorderStyle.None, Font = Ui.Body };
    public SearchCard(string hint, string accessibleName)
    {
        Radius = Ui.Px(15);
        Height = Ui.Px(32);
        // The 32 px left padding leaves room for the magnifier, which is drawn from x 10 to 25.
        Padding = new Padding(Ui.Px(32), Ui.Px(7), Ui.Px(12), Ui.Px(4));
        Box.Dock = DockStyle.Fill;
        Box.BackColor = Ui.Card;
        Box.ForeColor = Ui.Text;
        Box.AccessibleName = accessibleName;
        Ui.Cue(Box, hint);
        // The card's Edge colour acts as the focus ring.
        Box.Enter += delegate { Edge = Ui.Accent; Invalidate(); };
        Box.Leave += delegate { Edge = Ui.Border; Invalidate(); };
        Controls.Add(Box);
        // Click the magnifier area, the empty bit to its right, or the corners, and you should
        // be typing, not hunting for the thing you clicked on.
        Cursor = Cursors.IBeam;
        Click += delegate { Box.Focus(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The card is painted first so the glyph lands on top of it.
        base.OnPaint(e);
        Ui.Quality(e.Graphics);
        Glyphs.Magnifier(e.Graphics, new Rectangle(Ui.Px(10), (Height - Ui.Px(15)) / 2, Ui.Px(15), Ui.Px(15)), Ui.Subtle);
    }
}

/// <summary>
/// A TextBox drawn as a rounded field. WinForms borderless controls are
/// square at the corners no matter what you do with a path, so the styling belongs on a host that
/// owns the whole rectangle: this thin border colours as a focus ring, and the TextBox floats
/// inside it with no painted border of its own.
/// </summary>
internal sealed class FieldBox : Control
{
    public readonly TextBox Box = new TextBox { BorderStyle = BorderStyle.None, Font = Ui.Body };

    public FieldBox(string accessibleName)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Tab moves straight to the inner TextBox, which is the only focus target here.
        TabStop = false;
        Cursor = Cursors.IBeam;
        Height = Ui.Px(34);
        Box.BackColor = Ui.Card;
        Box.ForeColor = Ui.Text;
        Box.AccessibleName = accessibleName;
        Box.GotFocus += delegate { Invalidate(); };
        Box.LostFocus += delegate { Invalidate(); };
        Controls.Add(Box);
        LayoutBox();
    }

    public bool Multiline { get { return Box.Multiline; } set { Box.Multiline = value; LayoutBox(); } }

    public void SetFont(Font font)
    {
        Box.Font = font;
        // Grows to fit the font with 8 px above and below, then recentres the box.
        Height = Box.PreferredHeight + Ui.Px(16);
        LayoutBox();
    }

    private void LayoutBox()
    {
        int pad = Ui.Px(11);
        // A multiline box fills the field inside 8 px top and bottom margins. A single-line box
        // keeps its preferred height and is centred. Max(10) keeps sizes positive while the host
        // is tiny.
        if (Box.Multiline) Box.SetBounds(pad, Ui.Px(8), Math.Max(10, Width - pad * 2), Math.Max(10, Height - Ui.Px(16)));
        else
        {
            int h = Box.PreferredHeight;
            Box.SetBounds(pad, Math.Max(0, (Height - h) / 2), Math.Max(10, Width - pad * 2), h);
        }
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutBox(); }
    protected override void OnClick(EventArgs e) { Box.Focus(); base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing to the parent's colour makes the corners outside the rounded path blend in.
        g.Clear(Parent != null ? Parent.BackColor : Ui.Background);
        Ui.Quality(g);
        bool focused = Box.Focused;
        Rectangle pill = new Rectangle(1, 1, Width - 3, Height - 3);
        using (GraphicsPath path = Ui.Rounded(pill, Ui.Px(10)))
        using (SolidBrush fill = new SolidBrush(Ui.Card))
        using (Pen edge = new Pen(focused ? Ui.Accent : Ui.Border, focused ? 2 : 1))
        {
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
        }
    }
}
