/*
 * Paints one of four speech icons into a rectangle with GDI+, with every coordinate taken as a
 * fraction of the rectangle's width or height so each shape scales with the box it is given. Draw
 * picks the shape by SpeechKind, and any kind not matched by a case falls through to the pinned
 * note. KindIcon is a small transparent control that calls Draw on each paint, or paints its own
 * dark mark instead when flagged as an assistant's.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// The four speech icons: a rounded speech bubble, a thought cloud trailing
// small bubbles, a jagged star, and a note pinned at the top.
internal static class BubbleShapes
{
    /// <summary>
    /// Outline colour shared by the speech bubble and the star.
    /// </summary>
    private static readonly Color InkColor = Color.FromArgb(27, 31, 42);

    public static void Draw(Graphics g, SpeechKind kind, Rectangle r)
    {
        float x = r.X, y = r.Y, w = r.Width, h = r.Height;
        switch (kind)
        {
            case SpeechKind.Reply:
                using (var path = new GraphicsPath())
                {
                    // The body spans 6% to 70% of the height, so the tail polygon that starts at
                    // 66% overlaps it; Math.Max keeps the corner radius at least 3 in tiny boxes.
                    using (var body = Ui.Round(new RectangleF(x + w * 0.04f, y + h * 0.06f,
                        w * 0.92f, h * 0.64f), Math.Max(3, h * 0.2f))) path.AddPath(body, false);
                    path.AddPolygon(new[] { new PointF(x + w * 0.2f, y + h * 0.66f),
                        new PointF(x + w * 0.44f, y + h * 0.66f),
                        new PointF(x + w * 0.18f, y + h * 0.96f) });
                    // The outline is stroked before the white fill, so the fill paints over the
                    // inner half of the thick pen and only the outer half shows as a border; the
                    // cloud below uses the same draw-then-fill order.
                    using (var pen = new Pen(InkColor, Math.Max(2, h * 0.18f))
                    { LineJoin = LineJoin.Round }) g.DrawPath(pen, path);
                    using (var brush = new SolidBrush(Color.White)) g.FillPath(brush, path);
                }
                break;
            case SpeechKind.Thought:
                // Winding fill counts every overlapping ellipse as inside, so the later white fill
                // covers the outlines where bumps cross the main ellipse, and only the cloud's
                // outer edge stays visible.
                using (var path = new GraphicsPath(FillMode.Winding))
                {
                    path.AddEllipse(x + w * 0.08f, y + h * 0.16f, w * 0.84f, h * 0.5f);
                    // Each triple is an x offset, a y offset and a size, all as fractions of the
                    // box. A bump is w*size wide and 1.4 times h*size tall, so {0.38, 0.04, 0.3}
                    // in a 20×20 box gives a 6×8.4 ellipse at (x+7.6, y+0.8).
                    var bumps = new[] { new[] { 0.16f, 0.14f, 0.26f }, new[] { 0.38f, 0.04f, 0.3f },
                        new[] { 0.62f, 0.06f, 0.28f }, new[] { 0.78f, 0.2f, 0.22f },
                        new[] { 0.70f, 0.38f, 0.26f }, new[] { 0.32f, 0.40f, 0.28f },
                        new[] { 0.08f, 0.32f, 0.22f } };
                    foreach (var b in bumps)
                        path.AddEllipse(x + w * b[0], y + h * b[1], w * b[2], h * b[2] * 1.4f);
                    using (var pen = new Pen(Color.FromArgb(154, 163, 178), 2.4f)
                    { LineJoin = LineJoin.Round }) g.DrawPath(pen, path);
                    using (var brush = new SolidBrush(Color.White)) g.FillPath(brush, path);
                }
                using (var brush = new SolidBrush(Color.White))
                using (var pen = new Pen(Color.FromArgb(154, 163, 178), 1.2f))
                {
                    // The trailing bubbles use h for both sides, so they stay circular however
                    // wide the box is.
                    g.FillEllipse(brush, x + w * 0.2f, y + h * 0.72f, h * 0.14f, h * 0.14f);
                    g.DrawEllipse(pen, x + w * 0.2f, y + h * 0.72f, h * 0.14f, h * 0.14f);
                    g.FillEllipse(brush, x + w * 0.1f, y + h * 0.88f, h * 0.09f, h * 0.09f);
                    g.DrawEllipse(pen, x + w * 0.1f, y + h * 0.88f, h * 0.09f, h * 0.09f);
                }
                break;
            case SpeechKind.Catchphrase:
                var points = new List<PointF>();
                int spikes = 9;
                // Eighteen points alternate between the full radius and 62% of it, 20 degrees
                // apart. They start at -90 degrees so the first spike points straight up; i = 1
                // lands at -70 degrees on the inner ring.
                for (int i = 0; i < spikes * 2; i++)
                {
                    var angle = i * Math.PI / spikes - Math.PI / 2;
                    var depth = i % 2 == 0 ? 1.0 : 0.62;
                    points.Add(new PointF((float)(x + w / 2 + Math.Cos(angle) * w * 0.5 * depth),
                        (float)(y + h / 2 + Math.Sin(angle) * h * 0.5 * depth)));
                }
                using (var brush = new SolidBrush(Color.FromArgb(255, 225, 77)))
                using (var pen = new Pen(InkColor, Math.Max(1.4f, h * 0.08f))
                { LineJoin = LineJoin.Round })
                {
                    g.FillPolygon(brush, points.ToArray());
                    g.DrawPolygon(pen, points.ToArray());
                }
                break;
            // The pin's string runs from the top down to 26% of the height, past the note's top
            // edge at 20%. The note fill drawn next covers that lower piece, and the pin circle,
            // centred at 33%, is drawn last over both.
            default:
                var cx = x + w / 2;
                using (var pen = new Pen(Color.FromArgb(139, 148, 167), 1.2f))
                    g.DrawLine(pen, cx, y, cx, y + h * 0.26f);
                var note = new RectangleF(x + w * 0.2f, y + h * 0.2f, w * 0.6f, h * 0.76f);
                using (var path = Ui.Round(note, Math.Max(2, h * 0.1f)))
                {
                    using (var brush = new SolidBrush(Color.FromArgb(255, 244, 199)))
                        g.FillPath(brush, path);
                    using (var pen = new Pen(Color.FromArgb(214, 194, 122), 1.2f)) g.DrawPath(pen, path);
                }
                using (var brush = new SolidBrush(Color.FromArgb(226, 86, 79)))
                    g.FillEllipse(brush, cx - h * 0.07f, y + h * 0.26f, h * 0.14f, h * 0.14f);
                break;
        }
    }
}

// A small icon for a speech kind, or an assistant's mark.
internal sealed class KindIcon : Control
{
    private readonly SpeechKind? kind;
    private readonly bool ai;

    /// <summary>
    /// When ai is false and kind is null, nothing is painted at all.
    /// </summary>
    public KindIcon(SpeechKind? kind, bool ai)
    {
        this.kind = kind;
        this.ai = ai;
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Size = new Size(Ui.Px(30), Ui.Px(24));
        AccessibleRole = AccessibleRole.Graphic;
    }

    /// <summary>
    /// The assistant's mark takes precedence over any kind. The inset rectangle passed to Draw
    /// leaves room for strokes, which are centred on their path and so partly fall outside the
    /// shape.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Ui.Quality(g);
        var w = Width;
        var h = Height;
        if (ai)
        {
            // An assistant's mark: a small dark rounded bubble.
            using (var path = Ui.Rounded(new Rectangle(1, (int)(h * 0.22f), w - 4,
                (int)(h * 0.56f)), (int)(h * 0.28f)))
            using (var brush = new SolidBrush(Color.FromArgb(28, 33, 48)))
                g.FillPath(brush, path);
        }
        else if (kind != null) BubbleShapes.Draw(g, kind.Value, new Rectangle(2, 1, Width - 5, Height - 3));
    }
}
