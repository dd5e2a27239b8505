/*
 * Custom-painted WinForms controls: a bottom-centred toast, a rounded backing panel, and three
 * inputs (a segmented choice, a checkbox and a slider). Each input keeps its state in a private
 * field behind a property. The setter clamps or compares the new value, updates the accessible
 * description, repaints, and raises Changed only when the value really changes, so the mouse and
 * keyboard handlers just assign to the property. The toast's slide is driven by a single rise
 * fraction that the animations update and Place turns into a location.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// A short notice at the bottom of the window: a dark rounded pill with a paw
// and the message. It rises in, stays a few seconds, then slides away.
internal sealed class ToastView : Control
{
    private string message = "";
    /// <summary>
    /// 0 means lowered out of place and 1 means fully raised; Place converts it into a vertical
    /// offset.
    /// </summary>
    private double rise;
    /// <summary>
    /// Fires 3.8 seconds after a Pop to start the exit; the tick handler stops it first so it fires
    /// only once.
    /// </summary>
    private readonly Timer leave = new Timer { Interval = 3800 };
    /// <summary>
    /// The same key is passed to both the entrance and the exit animation.
    /// </summary>
    private readonly object key = new object();

    public ToastView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Ui.Night;
        Visible = false;
        TabStop = false;
        AccessibleRole = AccessibleRole.Alert;
        leave.Tick += (s, e) => { leave.Stop(); Away(); };
    }

    /// <summary>
    /// Sizes the pill to the wrapped text and clips the control to a rounded shape. It restarts the
    /// timer, so repeated pops keep the toast up until 3.8 s after the latest one. It then animates
    /// rise from its current value up to 1 over 320 ms.
    /// </summary>
    public void Pop(string text)
    {
        message = text;
        AccessibleName = text;
        // Text wraps at Ui.Px(460); the extra width leaves room for the paw on the left and
        // padding on the right.
        var measured = TextRenderer.MeasureText(text, Ui.Body,
            new Size(Ui.Px(460), 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        var height = measured.Height + Ui.Px(24);
        var width = measured.Width + Ui.Px(64);
        Size = new Size(width, height);
        // The radius is half the height. Setting Region makes the control itself that shape, so
        // nothing outside the pill is painted or receives clicks.
        using (var path = Ui.Rounded(new Rectangle(0, 0, Width, Height), Height / 2))
        {
            Region = new Region(path);
        }
        Visible = true;
        BringToFront();
        leave.Stop();
        leave.Start();
        // Starting from the current rise lets a toast caught mid-exit rise back from where it is:
        // with from = 0.4, t = 0.5 gives rise 0.7.
        var from = rise;
        Anim.Run(320, t => { rise = from + (1 - from) * t; Place(); }, null,
            Anim.EaseOut, key);
        // Any exception from the accessibility notification is swallowed, so the toast still
        // shows.
        try { AccessibilityNotifyClients(AccessibleEvents.NameChange, -1); }
        catch { }
    }

    private void Away()
    {
        // rise falls linearly in t from its current value to 0, and the completion callback then
        // hides the control.
        var from = rise;
        Anim.Run(240, t => { rise = from * (1 - t); Place(); },
            () => Visible = false, Anim.EaseInOut, key);
    }

    /// <summary>
    /// At rise 1 the toast's bottom sits Ui.Px(24) above the parent's bottom edge; at 0 it sits
    /// Ui.Px(56) lower. It is centred horizontally, with x clamped to 0 when the toast is wider
    /// than the parent.
    /// </summary>
    public void Place()
    {
        if (Parent == null) return;
        var y = Parent.ClientSize.Height - Height - Ui.Px(24)
            + (int)((1 - rise) * Ui.Px(56));
        Location = new Point(
            Math.Max(0, (Parent.ClientSize.Width - Width) / 2), y);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Ui.Quality(g);
        g.Clear(Ui.Night);
        // The paw sits in the left Ui.Px(42) strip, centred vertically; the text fills from there
        // to Ui.Px(16) short of the right edge.
        Glyphs.Paw(g, new RectangleF(
            Ui.Px(18), (Height - Ui.Px(16)) / 2f, Ui.Px(16), Ui.Px(16)), Ui.Sun);
        TextRenderer.DrawText(g, message, Ui.Body,
            new Rectangle(Ui.Px(42), 0, Width - Ui.Px(58), Height),
            Ui.OnNight, TextFormatFlags.WordBreak
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer belongs to no container, so it is disposed here along with the control.
        if (disposing) leave.Dispose();
        base.Dispose(disposing);
    }
}

// The rounded lifted group everything sits on.
internal class Card : Panel
{
    /// <summary>
    /// Public fields read on every background paint; a change shows at the next repaint.
    /// </summary>
    public Color Fill = Ui.Card;
    public Color Edge = Ui.Border;
    public int Radius = Ui.Px(10);
    public Card()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Ui.Card;
    }
    /// <summary>
    /// Clearing to the parent's colour first makes the area outside the rounded corners match what
    /// lies behind. The rectangle is one pixel short so the border stroke stays inside the control.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Ui.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var p = Ui.Rounded(r, Radius))
        using (var fill = new SolidBrush(Fill))
        using (var pen = new Pen(Edge))
        {
            g.FillPath(fill, p);
            g.DrawPath(pen, p);
        }
    }
}

// One connected switch of choices with a single selection. Left and Right
// arrows move between them; it announces as a radio button.
internal sealed class Segmented : Control
{
    public event EventHandler Changed;
    private readonly string[] items;
    /// <summary>
    /// Index of the chosen item; it starts at the second item.
    /// </summary>
    private int selected = 1;

    public Segmented(params string[] items)
    {
        this.items = items;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        Height = Ui.Px(30);
        Font = Ui.Small;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.RadioButton;
    }

    // An accessible caption - announced, never painted.
    public string Caption
    {
        // Setting a caption fixes AccessibleName to it for good through the named flag, and the
        // current item goes into the description.
        set
        {
            AccessibleName = value;
            named = true;
            AccessibleDescription = items[selected];
        }
    }
    private bool named;

    public int Selected
    {
        get { return selected; }
        set
        {
            // Out-of-range values clamp to the ends, and an unchanged value returns early, so an
            // arrow press at either end raises no Changed.
            value = Math.Max(0, Math.Min(items.Length - 1, value));
            if (value == selected) return;
            selected = value;
            AccessibleDescription = items[selected];
            // Once captioned, the name stays the caption and the choice is
            // carried by the description alone.
            if (!named) AccessibleName = items[selected];
            Invalidate();
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Ui.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var whole = new Rectangle(0, 0, Width - 1, Height - 1);
        // Cell width uses integer division, and the last cell takes the remainder: 100 pixels over
        // 3 items gives cells of 33, 33 and 34.
        var cell = Width / items.Length;
        using (var path = Ui.Rounded(whole, Ui.Px(7)))
        using (var fill = new SolidBrush(Ui.Card))
        using (var line = new Pen(Ui.Border))
        {
            g.FillPath(fill, path);
            // The clip keeps the accent fill and the dividers inside the rounded corners; Restore
            // removes it before the border is stroked.
            var was = g.Save();
            g.SetClip(path);
            using (var brush = new SolidBrush(Ui.Accent))
                g.FillRectangle(brush, selected * cell, 0, selected == items.Length - 1
                    ? Width - selected * cell : cell, Height);
            for (var i = 1; i < items.Length; i++) g.DrawLine(line, i * cell, 0, i * cell, Height);
            g.Restore(was);
            g.DrawPath(line, path);
        }
        for (var i = 0; i < items.Length; i++)
        {
            var part = new Rectangle(i * cell, 0,
                i == items.Length - 1 ? Width - i * cell : cell, Height);
            TextRenderer.DrawText(g, items[i], i == selected ? Ui.SmallBold : Font, part,
                i == selected ? Ui.OnAccent : Ui.Text, TextFormatFlags.HorizontalCenter
                | TextFormatFlags.VerticalCenter);
        }
        if (Focused) Ui.DrawFocus(g, new Rectangle(1, 1, Width - 3, Height - 3), Ui.Px(7));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        // Maps the click to an item by proportion: x = 70 in a 100-pixel control with 3 items
        // gives 210 / 100 = 2. Math.Max avoids division by zero, and the setter clamps the result.
        Selected = e.X * items.Length / Math.Max(1, Width);
    }
    protected override bool IsInputKey(Keys k)
    {
        // Arrow keys would otherwise move focus between controls; claiming them lets OnKeyDown
        // receive them.
        if (k == Keys.Left || k == Keys.Right) return true;
        return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Left) Selected = selected - 1;
        if (e.KeyCode == Keys.Right) Selected = selected + 1;
        base.OnKeyDown(e);
    }
    /// <summary>
    /// Invalidating on focus changes makes the focus ring, drawn only while Focused, appear and
    /// disappear.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
}

// A checkbox - rounded square, accent fill, white check when on.
internal sealed class AccentCheck : Control
{
    public event EventHandler Changed;
    private bool on;

    public AccentCheck()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable
            | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(Ui.Px(18), Ui.Px(18));
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.CheckButton;
    }
    public bool Checked
    {
        get { return on; }
        set
        {
            // Only a real change updates the description, repaints and raises Changed, so
            // assigning the same value again does nothing.
            if (on == value) return;
            on = value;
            AccessibleDescription = on ? "On" : "Off";
            Invalidate();
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(1, 1, Width - 3, Height - 3);
        using (var path = Ui.Rounded(r, Ui.Px(4)))
        {
            if (on)
            {
                using (var brush = new SolidBrush(Ui.Accent)) g.FillPath(brush, path);
                // The check mark's points are fractions of the box: a short stroke down to (43%,
                // 72%), then a long one up to (77%, 30%).
                using (var pen = new Pen(Ui.OnAccent, Ui.Px(2))
                {
                    StartCap = LineCap.Round, EndCap = LineCap.Round,
                    LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new[] {
                        new PointF(r.X + r.Width * 0.24f, r.Y + r.Height * 0.52f),
                        new PointF(r.X + r.Width * 0.43f, r.Y + r.Height * 0.72f),
                        new PointF(r.X + r.Width * 0.77f, r.Y + r.Height * 0.30f) });
            }
            else
            {
                using (var brush = new SolidBrush(Ui.Card)) g.FillPath(brush, path);
                using (var pen = new Pen(Color.FromArgb(120, 112, 100), 1.4f)) g.DrawPath(pen, path);
            }
        }
        if (Focused) Ui.DrawFocus(g, new Rectangle(0, 0, Width - 1, Height - 1), Ui.Px(5));
    }
    /// <summary>
    /// A click and the Space key both toggle through Checked, so each raises Changed exactly once.
    /// </summary>
    protected override void OnClick(EventArgs e) { Focus(); Checked = !Checked; base.OnClick(e); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space) Checked = !Checked;
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
}

// A slider - a soft track with a round knob. Left and Right arrows step by
// one second.
internal sealed class Slider : Control
{
    public event EventHandler Changed;
    /// <summary>
    /// Optional text for a value's accessible description; without it the description is the number
    /// followed by "seconds".
    /// </summary>
    public Func<int, string> Describe;
    public int Minimum = 2, Maximum = 8;
    private int value = 4;

    public Slider()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        Height = Ui.Px(22);
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.Slider;
    }
    public int Value
    {
        get { return value; }
        set
        {
            // Values outside Minimum..Maximum clamp to the nearer end; an unchanged value returns
            // without repainting or raising Changed.
            value = Math.Max(Minimum, Math.Min(Maximum, value));
            if (value == this.value) return;
            this.value = value;
            AccessibleDescription = Describe != null ? Describe(value) : value + " seconds";
            Invalidate();
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Ui.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var pad = Ui.Px(8);
        var mid = Height / 2;
        var track = Ui.Px(5);
        // The knob's centre is pad plus the value's share of the track. If pad is 8 and Width is
        // 116, the span is 100, and value 4 between 2 and 8 puts the knob at 8 + 100 × 2 / 6 ≈
        // 41.3.
        float span = Width - pad * 2;
        float knob = pad + span * (value - Minimum) / Math.Max(1, (Maximum - Minimum));
        using (var path = Ui.Rounded(new Rectangle(pad, mid - track / 2, (int)span, track), track / 2))
        using (var brush = new SolidBrush(Ui.Border)) g.FillPath(brush, path);
        // At Minimum the knob sits on pad, so no accent segment is drawn.
        if (knob - pad > 1)
            using (var path = Ui.Rounded(new Rectangle(pad, mid - track / 2,
                       (int)(knob - pad), track), track / 2))
            using (var brush = new SolidBrush(Ui.Accent)) g.FillPath(brush, path);
        var kradius = Ui.Px(7);
        using (var brush = new SolidBrush(Ui.Card))
            g.FillEllipse(brush, knob - kradius, mid - kradius, kradius * 2, kradius * 2);
        using (var pen = new Pen(Ui.Accent, Ui.Px(2))) g.DrawEllipse(pen,
            knob - kradius, mid - kradius, kradius * 2, kradius * 2);
        if (Focused) Ui.DrawFocus(g, new Rectangle((int)(knob - kradius - 3), mid - kradius - 3,
            kradius * 2 + 6, kradius * 2 + 6), kradius + 3);
    }
    /// <summary>
    /// Inverse of the knob formula, rounded to the nearest whole value: with the same numbers, px
    /// 41 gives 2 + 0.33 × 6 ≈ 4. Points left of the track give a negative fraction, which the
    /// setter clamps to Minimum.
    /// </summary>
    private void SetFrom(int px)
    {
        var pad = Ui.Px(8);
        var fraction = (double)(px - pad) / Math.Max(1, Width - pad * 2);
        Value = (int)Math.Round(Minimum + fraction * (Maximum - Minimum));
    }
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); SetFrom(e.X); }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Dragging with the left button held keeps moving the value under the pointer.
        if (e.Button == MouseButtons.Left) SetFrom(e.X);
    }
    protected override bool IsInputKey(Keys k)
    {
        if (k == Keys.Left || k == Keys.Right) return true;
        return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Here value is the field, so each arrow moves one step, and the setter stops it at the
        // ends.
        if (e.KeyCode == Keys.Left) Value = value - 1;
        if (e.KeyCode == Keys.Right) Value = value + 1;
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
}
