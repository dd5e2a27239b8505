/*
 * Four hand-painted WinForms controls for editing and previewing a pet's speech lines.
 * BubblePreview paints a backdrop, the pet figure and a speech bubble against one stopwatch. Its
 * 33 ms timer repaints the stage and, while Cycle is on, calls Next every 5.5 s to show the next
 * kind's line. MomentTabs draws four selectable tabs, takes mouse and arrow-key selection, and
 * raises Changed on each real change. Meter shows how much of a character limit is used. LineRow
 * wraps a text box in a card and turns edits, Enter, focus loss, Backspace on an empty box and its
 * "Say it" button into events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// A stage showing the pet and its speech bubble, both painted on the control's own clock
/// so the bubble's entrance and timing look the way they do on the desktop.
/// </summary>
internal sealed class BubblePreview : Control
{
    /// <summary>
    /// The one bubble that Say, Quiet, Next and OnPaint all drive; only its current text and timing
    /// are kept.
    /// </summary>
    private readonly SpeechBubble bubble = new SpeechBubble();
    /// <summary>
    /// The single time base passed to bubble.Show, bubble.Draw and the sprite clip, so the bubble's
    /// timing and the idle frames advance together.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// A 33 ms interval gives about 30 repaints a second; it only ticks after Running is set to
    /// true.
    /// </summary>
    private readonly Timer timer = new Timer { Interval = 33 };
    /// <summary>
    /// Clock time, in seconds, when the next automatic line is due. Running resets it to 0, so the
    /// first tick after starting speaks at once.
    /// </summary>
    private double nextAt;
    /// <summary>
    /// Grows without bound and is reduced modulo Kinds.Count when used, so with 3 kinds a turn of 4
    /// picks index 1.
    /// </summary>
    private int turn;
    private string petId;

    public bool Animate = true;
    public double BubbleScale = 1;
    public List<SpeechKind> Kinds = new List<SpeechKind>();
    /// <summary>
    /// The last text shown; Next passes it back to PetLines.Pick along with the pet and kind.
    /// </summary>
    public string Line;
    public bool Animal;
    /// <summary>
    /// When set, the stage loops through <see cref="Kinds"/> on its own. When cleared, a
    /// line shown with <see cref="Say"/> holds still instead of fading out.
    /// </summary>
    public bool Cycle = true;

    private Image pet;

    public BubblePreview()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        AccessibleRole = AccessibleRole.Graphic;
        AccessibleName = "Stage: your pet and what it is saying";

        // Repaints on every tick, not only when a new line is due, so the bubble and the idle
        // frames keep moving between lines.
        timer.Tick += delegate
        {
            double now = clock.Elapsed.TotalSeconds;
            if (Cycle && now >= nextAt) Next();
            Invalidate();
        };
    }

    public Image Pet
    {
        get { return pet; }
        set { pet = value; Invalidate(); }
    }

    /// <summary>
    /// Asks for the pet's animation frames when animation is on; until they arrive, or if
    /// there are none, <see cref="Pet"/> is drawn instead.
    /// </summary>
    public string PetId
    {
        get { return petId; }
        set
        {
            petId = value;
            // Frames are only requested when there is an id and animation is enabled. The callback
            // repaints so the frames replace the still picture once they are available.
            if (petId != null && Anim.Enabled)
                Sprites.Request(petId, this, delegate { Invalidate(); });
        }
    }

    public bool Running
    {
        // There is no getter. True zeroes nextAt, so with Cycle on the first tick calls Next;
        // false just stops the timer.
        set { if (value) { nextAt = 0; timer.Start(); } else timer.Stop(); }
    }

    /// <summary>
    /// Null or empty text hides the bubble but leaves Line as it was. The 3600 s duration used when
    /// Cycle is off keeps the line up for an hour, and the entrance only plays when asked for and
    /// animation is allowed.
    /// </summary>
    public void Say(SpeechKind kind, string text, bool entrance)
    {
        if (string.IsNullOrEmpty(text)) bubble.Hide();
        else
        {
            Line = text;
            bubble.Show(kind, text, clock.Elapsed.TotalSeconds, Cycle ? 4.2 : 3600, entrance && Animate && Anim.Enabled);
            AccessibleDescription = text;
        }
        Invalidate();
    }

    public void Quiet()
    {
        bubble.Hide();
        Invalidate();
    }

    /// <summary>
    /// nextAt is pushed 5.5 s ahead before Kinds is checked, so an empty list is rechecked every
    /// 5.5 s rather than on every tick. The 4.2 s passed to the bubble is shorter than that 5.5 s
    /// spacing. A null pick falls back to "Hi!", and the kind is returned so callers know what was
    /// said.
    /// </summary>
    public SpeechKind? Next()
    {
        double now = clock.Elapsed.TotalSeconds;
        nextAt = now + 5.5;
        if (Kinds.Count == 0)
        {
            bubble.Hide();
            Line = null;
            return null;
        }
        SpeechKind kind = Kinds[turn++ % Kinds.Count];
        Line = PetLines.Pick(PetId ?? "", kind, Animal, Line) ?? "Hi!";
        bubble.Show(kind, Line, now, 4.2, Animate && Anim.Enabled);
        Invalidate();
        return kind;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing with the parent's colour makes the corners outside the rounded card match what
        // surrounds the control.
        g.Clear(Parent != null ? Parent.BackColor : Ui.Background);
        Ui.Quality(g);

        // Subtracting one keeps the card's right and bottom edges inside the control's bounds.
        Rectangle stage = new Rectangle(0, 0, Width - 1, Height - 1);
        int floor = Ui.Px(18);

        // A dark teal backdrop, or plain night in high contrast.
        using (GraphicsPath card = Ui.Rounded(stage, Ui.Px(14)))
        {
            Color top = Ui.HC ? Ui.Night : Color.FromArgb(28, 88, 102);
            Color bottom = Ui.HC ? Ui.Night : Color.FromArgb(12, 45, 58);
            using (LinearGradientBrush fill = new LinearGradientBrush(stage, top, bottom, 90f))
                g.FillPath(fill, card);

            // Clipping keeps the window and floor inside the rounded corners; ResetClip below lets
            // the figure and bubble draw across the whole control.
            g.SetClip(card);

            if (!Ui.HC)
            {
                // A faint window in the back and a strip of floor for the pet to stand on.
                Rectangle w = new Rectangle((int)(Width * 0.66), Ui.Px(14), (int)(Width * 0.28), (int)(Height * 0.5));
                using (GraphicsPath windowPath = Ui.Rounded(w, Ui.Px(8)))
                {
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(14, 255, 255, 255)))
                        g.FillPath(fill, windowPath);
                    using (Pen edge = new Pen(Color.FromArgb(34, 255, 255, 255)))
                        g.DrawPath(edge, windowPath);
                }
                using (Pen line = new Pen(Color.FromArgb(30, 255, 255, 255)))
                    g.DrawLine(line, w.X, w.Y + Ui.Px(16), w.Right, w.Y + Ui.Px(16));

                using (SolidBrush grass = new SolidBrush(Color.FromArgb(150, 6, 22, 30)))
                    g.FillRectangle(grass, 0, Height - floor, Width, floor);
                // Four small rounded squares sit along the floor strip, spaced 18 units apart.
                for (int x = 0; x < 4; x++)
                    Ui.FillRound(g, Color.FromArgb(80, 255, 255, 255), new RectangleF(Ui.Px(12 + x * 18), Height - floor + Ui.Px(5), Ui.Px(8), Ui.Px(8)), Ui.Px(2));
            }

            g.ResetClip();
        }

        // The pet and its bubble on the same clock. The figure is the pet's idle loop
        // when frames are available, otherwise the still picture.
        double now = clock.Elapsed.TotalSeconds;
        Image figure = pet;
        // Sprites.Get is asked for "idle" or "waiting". If it returns no clip, the still picture
        // is drawn, and if there is none of either, no figure is drawn.
        if (Animate && Anim.Enabled)
        {
            SpriteClip clip = Sprites.Get(petId, "idle", "waiting");
            if (clip != null) figure = clip.At(now);
        }
        // The figure is 42% of the stage height, and its width keeps the image's aspect ratio. For
        // example, 300 high gives h = 126, and a 64×48 image gets w2 = 126·64/48 = 168. Max(1, …)
        // guards against a zero-height image. The figure is centred at 36% of the width, and its
        // feet sink Px(6) into the floor strip.
        int h = (int)(Height * 0.42);
        int w2 = figure != null ? (int)(h * (double)figure.Width / Math.Max(1, figure.Height)) : 0;
        int x2 = (int)(Width * 0.36) - w2 / 2;
        int y = Height - floor - h + Ui.Px(6);
        if (figure != null) g.DrawImage(figure, new Rectangle(x2, y, w2, h));

        double boost = Ui.Px(100) / 100.0;
        // The bubble is anchored over the figure's horizontal centre, 6% down from its top, and is
        // given the stage width.
        bubble.Draw(g, now, boost, BubbleScale, x2 + w2 / 2.0, y + h * 0.06, Width);

        // The placeholder only shows when there is neither a figure nor a visible bubble.
        if (figure == null && !bubble.Visible)
            TextRenderer.DrawText(g, "Pick a pet to see it here.", Ui.Small, new Rectangle(0, 0, Width, Height),
                Color.FromArgb(200, 255, 255, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer belongs to this control and is disposed along with it.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Four tabs, one per moment the pet speaks in, each with its bubble shape, its line count
/// and a dot when it has unsaved changes.
/// </summary>
internal sealed class MomentTabs : Control
{
    /// <summary>
    /// Names, Lines and Kinds are parallel arrays of four; the tab index selects from all three.
    /// </summary>
    public static readonly string[] Names = { "Big moment", "Daydream", "When poked", "Welcome back" };

    public static readonly string[] Lines =
    {
        "Shouted when it lands a big move.",
        "Drifts up while you're quiet.",
        "What you get for clicking it.",
        "Hung out when you return.",
    };

    /// <summary>
    /// The bubble shape drawn at the left of each tab.
    /// </summary>
    private static readonly SpeechKind[] Kinds =
    {
        SpeechKind.Catchphrase, SpeechKind.Thought, SpeechKind.Reply, SpeechKind.Welcome,
    };

    /// <summary>
    /// Indexed in the same order as Names, Lines and Kinds; callers set these and then call
    /// ShowCounts to update the spoken name and the paint.
    /// </summary>
    public readonly int[] Counts = new int[4];
    /// <summary>
    /// A set flag adds a coral dot to that tab and ", unsaved changes" to the spoken name when the
    /// tab is selected.
    /// </summary>
    public readonly bool[] Dirty = new bool[4];
    private int selected;
    /// <summary>
    /// -1 means the pointer is over no tab.
    /// </summary>
    private int hover = -1;

    public MomentTabs()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = Ui.Px(58);
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.RadioButton;
        // Called at construction so the spoken name is valid before any counts are set; it reads
        // "0 lines" at first.
        Announce();
    }

    public int Selected
    {
        get { return selected; }
        set
        {
            // Clamps to 0..3 so arrow keys stop at the ends. An unchanged value returns early, so
            // Changed only fires on a real change; from 0, Left gives -1, which clamps to 0 and
            // returns without an event.
            int v = Math.Max(0, Math.Min(3, value));
            if (v == selected) return;
            selected = v;
            Announce();
            Invalidate();
            EventHandler handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }

    public event EventHandler Changed;

    public void ShowCounts()
    {
        Announce();
        Invalidate();
    }

    private void Announce()
    {
        // For example, "Moments: Daydream, 1 line, unsaved changes".
        AccessibleName = "Moments: " + Names[selected] + ", " + Counts[selected] + (Counts[selected] == 1 ? " line" : " lines") + (Dirty[selected] ? ", unsaved changes" : "");
        AccessibleDescription = Lines[selected];
    }

    private Rectangle TabRect(int i)
    {
        int gap = Ui.Px(8);
        // Four equal widths separated by three gaps. With a width of 400 and a gap of 8, w = (400
        // − 24) / 4 = 94, and tab 2 starts at 2·102 = 204. Integer division can leave a few pixels
        // unused at the right.
        int w = (Width - gap * 3) / 4;
        return new Rectangle(i * (w + gap), 0, w, Height - Ui.Px(2));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Ui.Background);
        Ui.Quality(g);
        for (int i = 0; i < 4; i++)
        {
            Rectangle rect = TabRect(i);
            // Shrinking by one keeps the outline's right and bottom edges inside the tab.
            rect.Width -= 1;
            rect.Height -= 1;
            bool on = i == selected;
            using (GraphicsPath path = Ui.Rounded(rect, Ui.Px(10)))
            {
                // The selected tab gets the card colour, a hovered tab a warm tint, and any other
                // tab no fill.
                using (SolidBrush fill = new SolidBrush(on ? Ui.Card : hover == i ? Color.FromArgb(244, 239, 228) : Color.Transparent))
                    g.FillPath(fill, path);
                using (Pen ring = new Pen(on ? Ui.Accent : Ui.Border, on ? 2f : 1f))
                    g.DrawPath(ring, path);
            }

            BubbleShapes.Draw(g, Kinds[i], new Rectangle(rect.X + Ui.Px(8), rect.Y + (rect.Height - Ui.Px(22)) / 2, Ui.Px(28), Ui.Px(22)));
            int x = rect.X + Ui.Px(42);
            int width = rect.Right - x - Ui.Px(6);
            Font label = on ? Ui.ButtonFont : Ui.Body;
            Font shrunk = null;
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

            // The name shrinks in half-point steps until it fits, down to 7pt.
            float size = label.SizeInPoints;
            // Each step builds a font half a point smaller and disposes the previous one this loop
            // made. The base fonts from Ui are never disposed here. A label still too wide at 7pt
            // is drawn at 7pt anyway.
            while (TextRenderer.MeasureText(g, Names[i], label, new Size(int.MaxValue, Ui.Px(24)), flags).Width > width && size > 7f)
            {
                size -= 0.5f;
                Font next = new Font(label.FontFamily, size, label.Style);
                if (shrunk != null) shrunk.Dispose();
                label = shrunk = next;
            }
            TextRenderer.DrawText(g, Names[i], label, new Rectangle(x, rect.Y + Ui.Px(9), width + Ui.Px(4), Ui.Px(20)), Ui.Text, flags);
            // Only the font made by the loop is disposed, and only after the name has been drawn
            // with it.
            if (shrunk != null) shrunk.Dispose();
            TextRenderer.DrawText(g, Counts[i] == 1 ? "1 line" : Counts[i] + " lines", Ui.Small, new Rectangle(x, rect.Y + Ui.Px(29), width + Ui.Px(4), Ui.Px(18)), Ui.Subtle, flags);

            if (Dirty[i])
            {
                using (SolidBrush dot = new SolidBrush(Ui.Coral))
                    g.FillEllipse(dot, rect.Right - Ui.Px(13), rect.Y + Ui.Px(3), Ui.Px(8), Ui.Px(8));
                using (Pen ring = new Pen(Ui.Card, 1.5f))
                    g.DrawEllipse(ring, rect.Right - Ui.Px(13), rect.Y + Ui.Px(3), Ui.Px(8), Ui.Px(8));
            }
        }

        // The focus ring only surrounds the selected tab, and only while the control has focus and
        // focus cues are shown.
        if (Focused && ShowFocusCues)
        {
            Rectangle rect = TabRect(selected);
            Ui.DrawFocus(g, new Rectangle(rect.X - Ui.Px(3), rect.Y - Ui.Px(1), rect.Width + Ui.Px(6), rect.Height + Ui.Px(2)), Ui.Px(12));
        }
    }

    /// <summary>
    /// Returns the first tab containing the point, or -1 for the gaps and the strip below the tabs.
    /// </summary>
    private int At(Point p)
    {
        for (int i = 0; i < 4; i++)
            if (TabRect(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int now = At(e.Location);
        // Repaints only when the hovered tab changes, not on every mouse move.
        if (now != hover) { hover = now; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Focus is taken even when the click lands in a gap; selection only changes on a tab.
        Focus();
        int i = At(e.Location);
        if (i >= 0) Selected = i;
        base.OnMouseDown(e);
    }

    // Without this the arrow keys move focus away instead of reaching OnKeyDown.
    protected override bool IsInputKey(Keys k)
    {
        if (k == Keys.Left || k == Keys.Right || k == Keys.Home || k == Keys.End) return true;
        return base.IsInputKey(k);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Left and Right rely on the clamping in Selected, so they do nothing at the ends.
        if (e.KeyCode == Keys.Left) { Selected = selected - 1; e.Handled = true; }
        else if (e.KeyCode == Keys.Right) { Selected = selected + 1; e.Handled = true; }
        else if (e.KeyCode == Keys.Home) { Selected = 0; e.Handled = true; }
        else if (e.KeyCode == Keys.End) { Selected = 3; e.Handled = true; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Repainting on focus changes shows or removes the focus ring.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
}

/// <summary>
/// Shows how much of a line's length limit is used, turning coral near the end.
/// </summary>
internal sealed class Meter : Control
{
    private int length;
    /// <summary>
    /// Matches LineRow's MaxLength of 60. Changing Max does not update the spoken name until the
    /// next Set.
    /// </summary>
    public int Max = 60;

    public Meter()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Size = new Size(Ui.Px(200), Ui.Px(22));
        AccessibleRole = AccessibleRole.StaticText;
        Set(0);
    }

    public void Set(int value)
    {
        // The value is not clamped; the bar caps the fill itself, and the text shows the raw
        // number.
        length = value;
        AccessibleName = value + " of " + Max + " characters";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Ui.Quality(g);
        // Within 10 of Max counts as full, so with Max 60 the meter turns coral from 50. It reads
        // "almost full" for 50 to 59 and "that's the limit" from 60.
        bool full = length >= Max - 10;
        Color colour = full ? Ui.Coral : Ui.Accent;
        int track = Ui.Px(72), bar = Ui.Px(6), y = (Height - bar) / 2;
        Ui.FillRound(g, Ui.Border, new RectangleF(0, y, track, bar), bar / 2f);
        if (length > 0)
            Ui.FillRound(g, colour, new RectangleF(0, y, Math.Max(bar, track * Math.Min(1f, (float)length / Max)), bar), bar / 2f);
        string text = length + "/" + Max + (length >= Max ? " · that's the limit" : full ? " · almost full" : "");
        TextRenderer.DrawText(g, text, Ui.Small, new Rectangle(track + Ui.Px(8), 0, Width - track - Ui.Px(8), Height),
            full ? Ui.CoralText : Ui.Subtle, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// One editable line: a plain card until it has focus, then highlighted in the accent
/// colours, with a button to hear the line spoken.
/// </summary>
internal sealed class LineRow : Card
{
    /// <summary>
    /// Borderless, so the card's edge is the only visible frame.
    /// </summary>
    public readonly TextBox Box = new TextBox { BorderStyle = BorderStyle.None, Font = Ui.Body };

    public event EventHandler TextEdited;
    /// <summary>
    /// Raised when the text box loses focus.
    /// </summary>
    public event EventHandler Finished;
    /// <summary>
    /// Raised when Enter is pressed in the text box.
    /// </summary>
    public event EventHandler Submitted;
    /// <summary>
    /// Raised when the "Say it" button is clicked.
    /// </summary>
    public event EventHandler SayIt;
    /// <summary>
    /// Raised when Backspace is pressed in an empty text box.
    /// </summary>
    public event EventHandler RemoveMe;

    public LineRow(string text)
    {
        Radius = Ui.Px(10);
        Height = Ui.Px(42);
        Margin = new Padding(0, 0, 0, Ui.Px(6));
        // The right padding leaves room for the "Say it" button.
        Padding = new Padding(Ui.Px(14), Ui.Px(11), Ui.Px(104), Ui.Px(6));
        Edge = Ui.Border;

        Box.Text = text;
        Box.Dock = DockStyle.Fill;
        Box.BackColor = Ui.Card;
        Box.ForeColor = Ui.Text;
        // Matches the Meter's default limit of 60.
        Box.MaxLength = 60;
        Box.AccessibleName = "Line";
        // Each row event is raised with the row, not the text box, as the sender.
        Box.TextChanged += delegate { if (TextEdited != null) TextEdited(this, EventArgs.Empty); };
        Box.Enter += delegate { Light(true); };
        // The highlight is removed before Finished is raised.
        Box.Leave += delegate { Light(false); if (Finished != null) Finished(this, EventArgs.Empty); };
        Box.KeyDown += delegate(object s, KeyEventArgs e)
        {
            // Both keys are suppressed so they don't reach the text box. Backspace only raises
            // RemoveMe when the box is already empty, so ordinary deleting never removes the row.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (Submitted != null) Submitted(this, EventArgs.Empty); }
            else if (e.KeyCode == Keys.Back && Box.TextLength == 0) { e.SuppressKeyPress = true; if (RemoveMe != null) RemoveMe(this, EventArgs.Empty); }
        };

        // The button forwards its click as SayIt, with the row as the sender.
        say = new PillButton("Say it", false, delegate { if (SayIt != null) SayIt(this, EventArgs.Empty); });
        say.Glyph = Glyphs.Play;
        say.KeepFocus = true;
        say.AccessibleName = "Say it";
        say.Height = Ui.Px(28);
        Controls.Add(say);
        Controls.Add(Box);
        Cursor = Cursors.IBeam;
        // A click on the card's padding moves focus into the text.
        Click += delegate { Box.Focus(); };
        PositionSay();
    }

    /// <summary>
    /// Assigned in the constructor, but after Height is set, and setting Height can raise OnResize.
    /// That is why PositionSay checks for null.
    /// </summary>
    private readonly PillButton say;

    private void PositionSay()
    {
        if (say == null) return;
        // Right-aligned 8 units in and centred vertically, inside the right padding kept free for
        // it.
        say.Location = new Point(Width - say.Width - Ui.Px(8), (Height - say.Height) / 2);
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); PositionSay(); }

    /// <summary>
    /// Trimmed, so a line of only spaces reads as empty.
    /// </summary>
    public string Value { get { return Box.Text.Trim(); } }

    public void FocusText() { Box.Focus(); }

    private void Light(bool on)
    {
        Edge = on ? Ui.Accent : Ui.Border;
        Fill = on ? Ui.AccentSoft : Ui.Card;
        // The box background follows the card fill so the box blends into the highlighted or plain
        // card.
        Box.BackColor = Fill;
        Invalidate();
    }
}
