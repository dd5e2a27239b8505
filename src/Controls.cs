using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

// An on/off switch: a pill track with a sliding knob. Only the user's toggles raise
// CheckedChanged; Set changes it quietly.
internal sealed class ToggleSwitch : Control
{
    public event EventHandler CheckedChanged;
    private bool on;
    /// <summary>Knob position, 0 at off and 1 at on.</summary>
    private double knob;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(Ui.Px(42), Ui.Px(24));
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.CheckButton;
        AccessibleDescription = "Off";
    }

    public bool Checked { get { return on; } }

    /// <summary>Sets the state without raising CheckedChanged.</summary>
    public void Set(bool value)
    {
        if (on == value) return;
        on = value;
        Slide();
    }

    private void Toggle()
    {
        if (!Enabled) return;
        on = !on;
        Slide();
        if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
    }

    /// <summary>Moves the knob to the state, replacing any slide under way; at once before the switch is on screen.</summary>
    private void Slide()
    {
        AccessibleDescription = on ? "On" : "Off";
        double from = knob, to = on ? 1 : 0;
        Anim.Run(IsHandleCreated ? 160 : 0, t => { knob = from + (to - from) * t; Invalidate(); }, null, Anim.EaseOut, this);
    }

    protected override void OnClick(EventArgs e) { Focus(); Toggle(); base.OnClick(e); }
    protected override bool IsInputKey(Keys k) { return k == Keys.Space || base.IsInputKey(k); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space) { Toggle(); e.Handled = true; }
        base.OnKeyDown(e);
    }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Ui.Quality(g);
        var track = new RectangleF(1, 1, Width - 3, Height - 3);
        Color off = Ui.HC ? SystemColors.GrayText : Color.FromArgb(196, 189, 176);
        Color fill = Enabled ? (on ? Ui.Accent : off) : (on ? Ui.AccentFaded : Color.FromArgb(226, 221, 210));
        Ui.FillRound(g, fill, track, track.Height / 2);
        float pad = Ui.Px(3), d = track.Height - pad * 2;
        float x = track.X + pad + (float)knob * (track.Width - pad * 2 - d);
        using (var brush = new SolidBrush(on ? Ui.OnAccent : Ui.Card)) g.FillEllipse(brush, x, track.Y + pad, d, d);
        if (Focused && ShowFocusCues) Ui.DrawFocus(g, new Rectangle(0, 0, Width - 1, Height - 1), Height / 2);
    }
}

// One page's tab in the TabBar. The bar draws the sliding underline.
internal sealed class TabButton : Control
{
    private bool selected, hover;

    public TabButton(string text)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = true;
        Text = text;
        // Measured in the selected font, so the tab keeps its width when chosen.
        Size = new Size(TextRenderer.MeasureText(text, Ui.ButtonFont).Width + Ui.Px(28), Ui.Px(38));
    }

    public bool Selected
    {
        get { return selected; }
        set
        {
            if (selected == value) return;
            selected = value;
            Invalidate();
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        }
    }

    protected override AccessibleObject CreateAccessibilityInstance() { return new TabAccessible(this); }
    private sealed class TabAccessible : ControlAccessibleObject
    {
        private readonly TabButton owner;
        public TabAccessible(TabButton owner) : base(owner) { this.owner = owner; }
        public override AccessibleRole Role { get { return AccessibleRole.PageTab; } }
        public override AccessibleStates State
        {
            get { return base.State | AccessibleStates.Focusable | AccessibleStates.Selectable | (owner.selected ? AccessibleStates.Selected : 0); }
        }
        public override string DefaultAction { get { return "Switch"; } }
        public override void DoDefaultAction() { owner.OnClick(EventArgs.Empty); }
    }

    protected override bool IsInputKey(Keys k) { return k == Keys.Space || k == Keys.Return || base.IsInputKey(k); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { OnClick(EventArgs.Empty); e.Handled = true; }
        base.OnKeyDown(e);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Ui.Quality(g);
        if (hover && !selected) Ui.FillRound(g, Ui.HC ? SystemColors.Control : Color.FromArgb(244, 239, 228), new RectangleF(1, Ui.Px(4), Width - 3, Height - Ui.Px(10)), Ui.Px(8));
        TextRenderer.DrawText(g, Text, selected ? Ui.ButtonFont : Ui.Body, new Rectangle(0, 0, Width, Height - Ui.Px(2)),
            selected ? Ui.Accent : hover ? Ui.Text : Ui.Subtle, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        if (Focused && ShowFocusCues) Ui.DrawFocus(g, new Rectangle(1, Ui.Px(4), Width - 3, Height - Ui.Px(10)), Ui.Px(8));
    }
}

// The row of page tabs under the header, with an underline that slides to the chosen tab.
internal sealed class TabBar : Control
{
    private float lineX, lineW;

    public TabBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        Dock = DockStyle.Top;
        Height = Ui.Px(44);
        BackColor = Ui.Card;
        AccessibleRole = AccessibleRole.PageTabList;
        AccessibleName = "Pages";
    }

    /// <summary>Appends a tab to the right of the last one.</summary>
    public void Add(TabButton tab)
    {
        int x = Ui.Px(14);
        foreach (Control c in Controls) x = Math.Max(x, c.Right + Ui.Px(2));
        tab.Location = new Point(x, Height - Ui.Px(3) - tab.Height);
        Controls.Add(tab);
    }

    /// <summary>Moves the underline under a tab, at once while the bar is not yet on screen.</summary>
    public void Slide(TabButton to)
    {
        float fromX = lineX, fromW = lineW, toX = to.Left + Ui.Px(10), toW = to.Width - Ui.Px(20);
        bool shown = IsHandleCreated && Visible && lineW > 0;
        Anim.Run(shown ? 220 : 0, t =>
        {
            lineX = fromX + (toX - fromX) * (float)t;
            lineW = fromW + (toW - fromW) * (float)t;
            Invalidate();
        }, null, Anim.EaseInOut, this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Ui.Quality(g);
        using (var pen = new Pen(Ui.Border)) g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        if (lineW > 0) Ui.FillRound(g, Ui.Accent, new RectangleF(lineX, Height - Ui.Px(4), lineW, Ui.Px(3)), Ui.Px(1.5));
    }
}

// A thin rounded progress bar; a gliding segment while the size is unknown.
internal sealed class ReefProgress : Control
{
    private readonly Timer glide = new Timer { Interval = 30 };
    private bool marquee;
    private int value;

    public ReefProgress()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        AccessibleRole = AccessibleRole.ProgressBar;
        glide.Tick += delegate { Invalidate(); };
    }

    public bool Marquee { set { marquee = value; Changed(); } }
    /// <summary>0 to 100. A known value ends the marquee.</summary>
    public int Value { set { this.value = Math.Max(0, Math.Min(100, value)); marquee = false; Changed(); } }

    private void Changed()
    {
        glide.Enabled = marquee && Visible && Anim.Enabled;
        AccessibleDescription = marquee ? "Starting" : value + "%";
        Invalidate();
    }

    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); Changed(); }
    protected override void Dispose(bool disposing)
    {
        if (disposing) glide.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Ui.Quality(g);
        var track = new RectangleF(0, 0, Width - 1, Height - 1);
        float r = track.Height / 2;
        Ui.FillRound(g, Ui.HC ? SystemColors.GrayText : Ui.Border, track, r);
        if (marquee)
        {
            // A third of the track glides across once every 1.4 s, clipped to the track.
            float w = track.Width / 3, x = (float)(Anim.Enabled ? (Anim.Now / 1.4 % 1) * (track.Width + w) - w : w);
            using (GraphicsPath clip = Ui.Round(track, r))
            {
                g.SetClip(clip);
                Ui.FillRound(g, Ui.Accent, new RectangleF(x, 0, w, track.Height), r);
                g.ResetClip();
            }
        }
        else if (value > 0) Ui.FillRound(g, Ui.Accent, new RectangleF(0, 0, Math.Max(track.Height, track.Width * value / 100f), track.Height), r);
    }
}

// The band at the top of the manager: the logo and name, the status line, the pet switch and
// Help. Clicking the logo sets off the zoomies.
internal sealed class HeaderStrip : Control
{
    public event EventHandler Zoomies;
    private readonly Control help;
    private readonly ToggleSwitch petSwitch;
    private readonly Label status;

    public HeaderStrip(Control help, ToggleSwitch petSwitch, Label status)
    {
        this.help = help;
        this.petSwitch = petSwitch;
        this.status = status;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        Dock = DockStyle.Top;
        Height = Ui.Px(68);
        BackColor = Ui.Card;
        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = "Desktop Pets";
        status.AutoSize = false;
        status.AutoEllipsis = true;
        Controls.AddRange(new Control[] { status, petSwitch, help });
    }

    private Rectangle LogoRect { get { return new Rectangle(Ui.Px(18), Ui.Px(14), Ui.Px(40), Ui.Px(40)); } }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (help == null) return;
        help.Location = new Point(Width - Ui.Px(18) - help.Width, (Height - help.Height) / 2);
        petSwitch.Location = new Point(help.Left - Ui.Px(18) - petSwitch.Width, (Height - petSwitch.Height) / 2);
        status.Bounds = new Rectangle(Ui.Px(72), Ui.Px(36), Math.Max(Ui.Px(40), petSwitch.Left - Ui.Px(84)), Ui.Px(22));
    }

    protected override void OnMouseMove(MouseEventArgs e) { Cursor = LogoRect.Contains(e.Location) ? Cursors.Hand : Cursors.Default; base.OnMouseMove(e); }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (LogoRect.Contains(e.Location) && Zoomies != null) Zoomies(this, EventArgs.Empty);
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        Ui.Quality(g);
        g.DrawImage(Ui.Logo, LogoRect);
        TextRenderer.DrawText(g, "Desktop Pets", Ui.Display(15), new Point(Ui.Px(70), Ui.Px(10)), Ui.Text, TextFormatFlags.NoPrefix);
        using (var pen = new Pen(Ui.Border)) g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
    }
}

// A library card: the picture, name, blurb and details, a badge and ribbon, and one action
// button, or a download bar while the pet is on its way.
internal sealed class PetTile : Control
{
    public string Description, Details, KindName, StateName, Ribbon, BadgeText, ActionText;
    public Color BadgeColor = Ui.Accent;
    public bool Installed;
    public Action Action;
    public bool ActionEnabled = true, ActionPrimary = true;
    /// <summary>Arrow keys go here; true means the key was used.</summary>
    public Func<PetTile, Keys, bool> Navigate;

    private readonly string id, name;
    private Image image;
    private PillButton button;
    private readonly ReefProgress bar = new ReefProgress { Visible = false };
    private bool downloading;
    private double shake;

    public PetTile(string id, string name, Image image)
    {
        this.id = id;
        this.name = name;
        this.image = image;
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Ui.Background;
        TabStop = true;
        AccessibleRole = AccessibleRole.ListItem;
        AccessibleName = name;
        bar.AccessibleName = "Downloading " + name;
        Controls.Add(bar);
    }

    /// <summary>The button is made once the settings above are in, when the tile first shows.</summary>
    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        AccessibleName = string.Join(", ", new[] { name, KindName, StateName }.Where(s => !string.IsNullOrEmpty(s)));
        AccessibleDescription = Description;
        if (button != null || ActionText == null) return;
        button = new PillButton(ActionText, ActionPrimary, delegate { if (Action != null) Action(); })
        {
            Enabled = ActionEnabled, Visible = !downloading, AccessibleName = ActionText + " " + name
        };
        Controls.Add(button);
        PerformLayout();
    }

    public void SetImage(Image img) { image = img; Invalidate(); }

    /// <summary>Shows the download bar at percent in place of the action.</summary>
    public void SetProgress(int percent)
    {
        downloading = true;
        bar.Value = percent;
        bar.Visible = true;
        if (button != null) button.Visible = false;
    }

    /// <summary>A short shake of the picture, to point it out.</summary>
    public void Wiggle()
    {
        if (!Anim.Enabled) return;
        Anim.Run(600, t => { shake = Math.Sin(t * Math.PI * 6) * (1 - t); Invalidate(); }, null, t => t, this);
    }

    private Rectangle Art { get { return new Rectangle(Ui.Px(10), Ui.Px(10), Math.Max(1, Width - Ui.Px(20)), Ui.Px(132)); } }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int bottom = Height - Ui.Px(14);
        bar.Bounds = new Rectangle(Ui.Px(14), bottom - Ui.Px(20), Width - Ui.Px(28), Ui.Px(6));
        if (button != null) button.Location = new Point(Ui.Px(14), bottom - button.Height);
    }

    protected override bool IsInputKey(Keys k)
    {
        return k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down || base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        bool arrow = e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down;
        if (arrow && Navigate != null && Navigate(this, e.KeyCode)) e.Handled = true;
        else if ((e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) && button != null && button.Visible && button.Enabled) { button.PerformClick(); e.Handled = true; }
        base.OnKeyDown(e);
    }
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Ui.Background);
        Ui.Quality(g);
        Ui.PaintCard(g, ClientRectangle, Ui.Px(14));
        Rectangle art = Art;
        using (GraphicsPath path = Ui.Round(art, Ui.Px(10)))
        {
            Color top = Ui.HC ? Ui.Card : Installed ? Color.FromArgb(206, 238, 230) : Color.FromArgb(255, 240, 207);
            using (var wash = new LinearGradientBrush(art, top, Ui.AccentSoft, 90f)) g.FillPath(wash, path);
            if (image != null)
            {
                var state = g.Save();
                g.SetClip(path);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                float dx = (float)(shake * Ui.Px(6));
                g.TranslateTransform(art.X + art.Width / 2f + dx, art.Bottom);
                g.RotateTransform((float)(shake * 6));
                Ui.DrawFitted(g, image, new Rectangle(-art.Width / 2 + Ui.Px(10), -art.Height + Ui.Px(10), art.Width - Ui.Px(20), art.Height - Ui.Px(14)));
                g.Restore(state);
            }
            if (Ribbon != null)
            {
                // A band across the top right corner, clipped to the picture.
                var state = g.Save();
                g.SetClip(path);
                g.TranslateTransform(art.Right, art.Top);
                g.RotateTransform(45);
                var band = new Rectangle(-Ui.Px(50), Ui.Px(16), Ui.Px(100), Ui.Px(20));
                using (var brush = new SolidBrush(Ui.Coral)) g.FillRectangle(brush, band);
                TextRenderer.DrawText(g, Ribbon, Ui.SmallBold, band, Ui.OnAccent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                g.Restore(state);
            }
        }
        if (BadgeText != null)
        {
            int w = TextRenderer.MeasureText(BadgeText, Ui.SmallBold).Width + Ui.Px(16);
            var pill = new Rectangle(art.X + Ui.Px(8), art.Y + Ui.Px(8), w, Ui.Px(22));
            Ui.FillRound(g, BadgeColor, pill, pill.Height / 2f);
            TextRenderer.DrawText(g, BadgeText, Ui.SmallBold, pill, Ui.OnAccent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
        int x = Ui.Px(14), textW = Width - Ui.Px(28);
        const TextFormatFlags line = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(g, name, Ui.Heading, new Rectangle(x, art.Bottom + Ui.Px(8), textW, Ui.Px(24)), Ui.Text, line);
        TextRenderer.DrawText(g, Description ?? "", Ui.Small, new Rectangle(x, art.Bottom + Ui.Px(34), textW, Ui.Px(36)), Ui.Subtle,
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, Details ?? "", Ui.Small, new Rectangle(x, art.Bottom + Ui.Px(72), textW, Ui.Px(20)), Ui.Subtle, line);
        if (Focused && ShowFocusCues) Ui.DrawFocus(g, new Rectangle(1, 1, Width - 3, Height - 3), Ui.Px(14));
    }
}

// A drop-down list in a rounded field, the ComboBox counterpart of FieldBox. The edge turns
// Accent while the list has focus.
internal sealed class ComboField : Control
{
    private readonly ComboBox box;

    public ComboField(ComboBox box, string accessibleName)
    {
        this.box = box;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        box.FlatStyle = FlatStyle.Flat;
        box.Font = Ui.Body;
        box.BackColor = Ui.Card;
        box.ForeColor = Ui.Text;
        box.AccessibleName = accessibleName;
        box.GotFocus += delegate { Invalidate(); };
        box.LostFocus += delegate { Invalidate(); };
        Controls.Add(box);
        Height = Ui.Px(34);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int pad = Ui.Px(8);
        box.SetBounds(pad, Math.Max(0, (Height - box.Height) / 2), Math.Max(10, Width - pad * 2), box.Height);
    }

    protected override void OnClick(EventArgs e) { box.Focus(); base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Ui.Background);
        Ui.Quality(g);
        bool focused = box.Focused;
        using (GraphicsPath path = Ui.Rounded(new Rectangle(1, 1, Width - 3, Height - 3), Ui.Px(10)))
        using (var fill = new SolidBrush(Ui.Card))
        using (var edge = new Pen(focused ? Ui.Accent : Ui.Border, focused ? 2 : 1))
        {
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
        }
    }
}
