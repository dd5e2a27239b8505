using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal static class Paint
{
    public static Color Rgb(double r, double g, double b, double a = 1)
    {
        // Components run 0..1 and are clamped. 1.2 gives 255 and -0.1 gives 0.
        return Color.FromArgb(C(a), C(r), C(g), C(b));
    }

    static int C(double v) { return Math.Max(0, Math.Min(255, (int)Math.Round(v * 255))); }

    /// <summary>
    /// Scales the existing alpha rather than replacing it. A = 200 at 0.5 gives 100.
    /// </summary>
    public static Color Fade(Color c, double alpha) { return Color.FromArgb(C(c.A / 255.0 * alpha), c.R, c.G, c.B); }

    static readonly Dictionary<string, FontFamily> families = new Dictionary<string, FontFamily>();

    public static FontFamily Family(params string[] names)
    {
        string key = String.Join("|", names);
        FontFamily f;
        if (families.TryGetValue(key, out f)) return f;
        foreach (string name in names)
        {
            // The FontFamily constructor throws for a family that is not installed (Mono gives a
            // stand-in under another name instead), so the next name in the stack is tried.
            try { f = new FontFamily(name); if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) break; f = null; }
            catch { }
        }
        // The fallback is cached too, so a stack with nothing installed is probed only once.
        families[key] = f ?? FontFamily.GenericSansSerif;
        return families[key];
    }

    // Font stacks: the first installed family wins.
    public static FontFamily Heavy { get { return Family("Segoe UI Black", "Arial Black", "Segoe UI"); } }
    public static FontFamily Semibold { get { return Family("Segoe UI Semibold", "Segoe UI"); } }
    public static FontFamily Symbols { get { return Family("Segoe UI Symbol", "Segoe UI"); } }

    // Text as paths rather than MeasureString: an em-pixel font size gives a
    // width and height in the same units, so the paths centre on anything
    // measurable.
    public static GraphicsPath Text(string text, FontFamily family, FontStyle style, double emPx, PointD centre)
    {
        GraphicsPath p = new GraphicsPath();
        using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
        {
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;
            // The size is in em pixels, and the point is the centre because both alignments are
            // Center.
            p.AddString(text, family, (int)style, (float)emPx, new PointF((float)centre.X, (float)centre.Y), sf);
        }
        return p;
    }

    public static GraphicsPath RoundedRect(RectD r, double radius)
    {
        GraphicsPath p = new GraphicsPath();
        float d = (float)(radius * 2);
        float x = (float)r.X, y = (float)r.Y, w = (float)r.W, h = (float)r.H;
        p.AddArc(x, y, d, d, 180, 90);
        p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// <summary>
    /// Smoothstep: 0.25 maps to 0.15625 and 0.5 to 0.5.
    /// </summary>
    public static double EaseInOut(double t) { t = Math.Min(1, Math.Max(0, t)); return t * t * (3 - 2 * t); }
    /// <summary>
    /// 0.5 maps to 0.75.
    /// </summary>
    public static double EaseOut(double t) { t = Math.Min(1, Math.Max(0, t)); return 1 - (1 - t) * (1 - t); }

    // Linear interpolation through keyframes; the value holds before the first
    // time and after the last one.
    public static double Keyframes(double t, double[] times, double[] values)
    {
        // times must be ascending, non-empty and as long as values.
        if (t <= times[0]) return values[0];
        for (int i = 1; i < times.Length; i++)
        {
            if (t <= times[i])
            {
                double span = times[i] - times[i - 1];
                // Repeated times jump straight to the later value.
                double f = span <= 0 ? 1 : (t - times[i - 1]) / span;
                return values[i - 1] + (values[i] - values[i - 1]) * f;
            }
        }
        return values[values.Length - 1];
    }
}
