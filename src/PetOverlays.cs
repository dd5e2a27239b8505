/*
 * Draws three kinds of transient overlay around a pet and picks what the pet says. ZzzEffect,
 * CrowFlock and AgentBadge each hold their own state; callers switch them on with Start, Show,
 * Burst or Trail, advance crows with Step, and render each frame with Draw, passing the current
 * time and a scale factor u. PetLines loads the default lines once, from an embedded resource or a
 * file next to the program. It lays per-pet JSON overrides over them kind by kind, picks a line at
 * random, and writes edits back atomically.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal sealed class ZzzEffect {
    public bool Visible;
    public RectD Region;
    static readonly double[] sizes = new double[] { 11, 14, 17 };
    bool animated;
    double start;
    public bool Animating { get { return Visible && animated; } }
    public void Start(bool animate, double now) {
        // A repeated Start while visible keeps the first start time and animate flag, so the
        // rising cycle doesn't jump back; call Stop first to restart it.
        if (Visible) { return; }
        Visible = true;
        animated = animate;
        start = now;
    }
    public void Stop() { Visible = false; }
    // Three "z" glyphs rising over the sleeping pet, each a few beats
    // behind the one before it. Without animation they stay still.
    public void Draw(Graphics g, double now, double u) {
        if (!Visible) { return; }
        for (int i = 0; i < 3; i++) {
            double size = sizes[i] * u;
            double width = size * 1.4;
            // Glyphs sit at 0.2, 0.45 and 0.7 of the region width, offset by half the glyph width;
            // for i=1 at u=1, size is 14 and width 19.6, so x = X + 0.45W + 9.8.
            double x = Region.X + Region.W * (0.2 + 0.25 * i) + width / 2;
            double y; double opacity;
            if (animated) {
                // Each glyph starts 0.8 s after the one before it and is skipped until its delay
                // has passed.
                double t = now - start - i * 0.8;
                if (t < 0) { continue; }
                // l is the position within a 2.4 s cycle. For example, t=3.0 gives l=0.25, so the
                // glyph is 0.3 of the height up, and opacity is 1 because it lies between the 0.2
                // and 0.7 keys.
                double l = (t % 2.4) / 2.4;
                y = 0.1 + 0.8 * l;
                opacity = Paint.Keyframes(l, new double[] { 0, 0.2, 0.7, 1 }, new double[] { 0, 1, 1, 0 });
            } else {
                y = 0.2 + 0.25 * i; opacity = 1;
            }
            // y is a fraction of the region height measured upward from its bottom edge.
            using (GraphicsPath path = Paint.Text("z", Paint.Heavy, FontStyle.Bold, size, new PointD(x, Region.Bottom - Region.H * y)))
            using (SolidBrush brush = new SolidBrush(Paint.Rgb(0.15, 0.15, 0.15, opacity))) {
                g.FillPath(brush, path);
            }
        }
    }
}
internal sealed class CrowFlock {
    sealed class Crow {
        public double X, Y, VX, VY;
        public double Age, Life, Phase, Wobble, Size;
    }
    /// <summary>
    /// Five shared flap poses are built once, from wings up to wings down, and Draw indexes them by
    /// wing phase.
    /// </summary>
    static readonly GraphicsPath[] shapes = new double[] { 1.0, 0.5, -0.1, -0.7, -0.1 }.Select(CrowPath).ToArray();
    readonly List<Crow> live = new List<Crow>();
    /// <summary>
    /// Holds the fractional spawn count between Trail calls, so the spawn rate holds whatever the
    /// frame time is.
    /// </summary>
    double carry;

    static PointF Lerp(PointF a, PointF b, float t) {
        return new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }
    // Unit body: head and beak toward +y, tail toward -y, and a wing either
    // side whose tip rises or falls with the flap value. Each wing is two
    // quadratic curves.
    static GraphicsPath CrowPath(double flap) {
        GraphicsPath path = new GraphicsPath(FillMode.Winding);
        path.AddEllipse(-0.07f, -0.10f, 0.14f, 0.20f);
        path.AddEllipse(-0.05f, 0.07f, 0.10f, 0.10f);
        path.AddPolygon(new[] {
            new PointF(-0.012f, 0.16f), new PointF(0, 0.23f), new PointF(0.012f, 0.16f)
        });
        path.AddPolygon(new[] {
            new PointF(-0.05f, -0.08f), new PointF(-0.07f, -0.24f),
            new PointF(0, -0.19f),
            new PointF(0.07f, -0.24f), new PointF(0.05f, -0.08f)
        });
        // Wing tip height follows the flap value: flap 1.0 gives 0.34 and -0.7 gives -0.17.
        float tip = (float)(0.04 + 0.30 * flap);
        foreach (float sign in new float[] { -1, 1 }) {
            PointF from = new PointF(sign * 0.05f, 0.04f),
                toOutTip = new PointF(sign * 0.27f, tip + 0.20f),
                outTip = new PointF(sign * 0.50f, tip),
                toTail = new PointF(sign * 0.30f, tip - 0.07f),
                tail = new PointF(sign * 0.07f, -0.07f);
            path.StartFigure();
            // The 2/3 lerps turn each quadratic control point into the two control points of an
            // equivalent cubic Bezier.
            path.AddBezier(from, Lerp(from, toOutTip, 2f / 3), Lerp(outTip, toOutTip, 2f / 3), outTip);
            path.AddBezier(outTip, Lerp(outTip, toTail, 2f / 3), Lerp(tail, toTail, 2f / 3), tail);
            path.CloseFigure();
        }
        return path;
    }
    public bool Active { get { return live.Count > 0; } }
    void Spawn(double x, double y, double vx, double vy, double size, double life) {
        // With 28 crows alive, new spawns are silently dropped.
        if (live.Count >= 28) { return; }
        live.Add(new Crow {
            X = x, Y = y, VX = vx, VY = vy, Life = life,
            Phase = Rnd.In(0, 6.3), Wobble = Rnd.In(0, 6.3), Size = size
        });
    }
    public void Burst(PointD c, int count, double size, double speed) {
        for (int i = 0; i < count; i++) {
            double angle = Rnd.In(0, Math.PI * 2);
            double mag = speed * Rnd.In(0.6, 1.2);
            // The extra -0.35·speed pushes the burst upward on screen. An angle with sin=1 gives
            // vy = -1.15·speed, while sin=-1 gives only +0.45·speed downward.
            Spawn(c.X + Rnd.In(-8, 8), c.Y + Rnd.In(-8, 8),
                Math.Cos(angle) * mag, -(Math.Sin(angle) * mag * 0.8 + speed * 0.35),
                size * Rnd.In(0.7, 1.1), Rnd.In(0.7, 1.1));
        }
    }
    // Stream behind a fast-moving pet: fan outward, drift upward, and trail from
    // the back edge rather than the middle.
    public void Trail(PointD c, double ratePerSecond, double dt, double size, double direction, double travel, double u) {
        // For example, 12 per second at dt=0.05 adds 0.6 per call, so the second call reaches 1.2,
        // spawns one crow and keeps 0.2.
        carry += ratePerSecond * dt;
        while (carry >= 1) {
            carry -= 1;
            // Negating direction puts each crow behind the pet and sends it the opposite way. Its
            // vertical speed, -Rnd(-6,32)·u, is mostly upward.
            double back = -direction;
            Spawn(c.X + Rnd.In(-10, 10) * u + back * 6 * u, c.Y - Rnd.In(-18, 22) * u,
                back * (travel * 0.9 + Rnd.In(25, 70) * u), -Rnd.In(-6, 32) * u,
                size * Rnd.In(0.65, 1.1), Rnd.In(0.8, 1.3));
        }
    }
    public void Step(double dt, double u) {
        // Walking backward lets RemoveAt drop expired crows without skipping the next one.
        for (int i = live.Count - 1; i >= 0; i--) {
            Crow c = live[i];
            c.Age += dt;
            if (c.Age >= c.Life) { live.RemoveAt(i); continue; }
            // At 17 rad/s the sine in Draw completes a flap cycle about every 0.37 s.
            c.Phase += dt * 17;
            c.X += c.VX * dt;
            // Vertical sway adds up to ±16·u per second, oscillating at 6 rad/s from each crow's
            // own Wobble offset.
            c.Y += (c.VY - Math.Sin(c.Age * 6 + c.Wobble) * 16 * u) * dt;
        }
    }
    public void Draw(Graphics g) {
        if (live.Count == 0) { return; }
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (Crow c in live) {
            // progress runs 0 to 1 over the crow's life, shrinking it to 70% of its size by the
            // end.
            double progress = c.Age / c.Life;
            double scale = 1 - 0.3 * progress;
            // Maps sin from -1..1 onto 0..4.999 before flooring, so the index stays within 0..4.
            int shapeIndex = (int)Math.Floor(((Math.Sin(c.Phase) + 1) / 2) * 4.999);
            // Tilt in radians follows horizontal speed and is clamped to ±0.5, which is reached at
            // ±200 per second.
            double tilt = Math.Max(-0.5, Math.Min(0.5, c.VX / 400));
            // Fully opaque for the first 60% of life, then a linear fade; progress 0.8 gives
            // opacity 0.5.
            double opacity = progress < 0.6 ? 1 : 1 - (progress - 0.6) / 0.4;
            double size = c.Size * scale;
            using (Matrix m = new Matrix()) {
                m.Translate((float)c.X, (float)c.Y);
                m.Rotate((float)(tilt * 180 / Math.PI));
                // The negative y scale flips the unit shape so its head, at +y, points up on
                // screen. The 0.02 pen width is in unit space and scales with the crow.
                m.Scale((float)size, (float)(-size));
                // Replaces the whole transform for each crow; g.Restore below brings back the
                // caller's transform.
                g.Transform = m;
                using (SolidBrush body = new SolidBrush(Paint.Rgb(0.07, 0.06, 0.09, opacity)))
                using (Pen edge = new Pen(Paint.Rgb(0.85, 0.16, 0.20, 0.95 * opacity), 0.02f)) {
                    g.FillPath(body, shapes[shapeIndex]);
                    g.DrawPath(edge, shapes[shapeIndex]);
                }
            }
        }
        g.Restore(state);
    }
    public void Clear() { live.Clear(); carry = 0; }
}
internal sealed class AgentBadge {
    public bool Visible;
    string text = "";
    bool done;
    bool animating;
    double animStart;
    public bool Animating { get { return Visible && animating; } }
    /// <summary>
    /// Done turns the pulse off. Only a non-done animated Show while not already pulsing starts the
    /// clock, so repeated "working" updates keep the pulse smooth, and a non-animated Show leaves a
    /// running pulse on.
    /// </summary>
    public void Show(List<string> names, bool isDone, bool animated, double now) {
        // Up to two names are shown, then a count of the rest; ["a","b","c","d"] becomes "a · b +2
        // working".
        string listed = string.Join(" · ", names.Take(2)) + (names.Count > 2 ? " +" + (names.Count - 2) : "");
        text = listed + (isDone ? " done" : " working");
        done = isDone;
        Visible = true;
        if (done) { animating = false; }
        if (animated && !animating && !done) { animating = true; animStart = now; }
    }
    public void Hide() { Visible = false; animating = false; }
    // A small dark pill just above the pet: white semibold text after a green
    // check when done, or three dots that pulse while working.
    public void Draw(Graphics g, double now, double u, double centreX, double bottom, double canvasW) {
        if (!Visible) { return; }
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using (Font font = new Font(Paint.Semibold, (float)(10.5 * u), FontStyle.Regular, GraphicsUnit.Pixel)) {
        SizeF textSize = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
        double height = 18 * u, dot = 20 * u;
        // Pill width is 8u of left padding, a 20u icon slot, the text and 9u of right padding,
        // rounded up.
        double pillWidth = Math.Ceiling(8 * u + dot + textSize.Width + 9 * u);
        // Centred on centreX but kept 2u from both canvas edges; if the pill is wider than the
        // canvas, the left margin wins.
        double x = Math.Min(Math.Max(centreX - pillWidth / 2, 2 * u), Math.Max(2 * u, canvasW - pillWidth - 2 * u));
        // The pill's bottom sits at `bottom`, but its top never goes above 2u.
        double y = Math.Max(2 * u, bottom - height);
        RectD pill = new RectD(x, y, pillWidth, height);
        using (GraphicsPath body = Paint.RoundedRect(pill, height / 2))
        using (SolidBrush fill = new SolidBrush(Paint.Rgb(0.07, 0.08, 0.11, 0.9)))
        using (Pen border = new Pen(done ? Paint.Rgb(0.40, 0.90, 0.55, 0.7) : Paint.Rgb(1, 1, 1, 0.22), (float)u)) {
            g.FillPath(fill, body);
            g.DrawPath(border, body);
        }
        using (SolidBrush ink = new SolidBrush(Paint.Rgb(1, 1, 1, 0.95)))
            g.DrawString(text, font, ink, (float)(x + 8 * u + dot), (float)(y + (height - textSize.Height) / 2 + 0.5 * u), StringFormat.GenericTypographic);
        if (done) {
            using (GraphicsPath check = Paint.Text("✓", Paint.Symbols, FontStyle.Bold, 12 * u, new PointD(x + 8 * u + 8 * u, y + height / 2)))
            using (SolidBrush fill = new SolidBrush(Paint.Rgb(0.40, 0.90, 0.55, 1)))
                g.FillPath(fill, check);
        } else {
            for (int i = 0; i < 3; i++) {
                double opacity = 1;
                if (animating) {
                    // Each dot lags 0.18 s behind the one before it and stays dim at 0.25 until
                    // its turn. It then pulses over a 1 s cycle, peaking at mid-cycle.
                    double t = now - animStart - i * 0.18;
                    opacity = t < 0 ? 0.25 : Paint.Keyframes(t % 1.0, new double[] { 0, 0.5, 1 }, new double[] { 0.25, 1.0, 0.25 });
                }
                // Dot centres sit at 12.2u, 18.4u and 24.6u from the pill's left edge, each with
                // radius 2.2u.
                double cx = x + 10 * u + i * 6.2 * u + 2.2 * u, cy = y + height / 2, r = 2.2 * u;
                using (SolidBrush brush = new SolidBrush(Paint.Rgb(0.40, 0.85, 0.60, opacity)))
                    g.FillEllipse(brush, (float)(cx - r), (float)(cy - r), (float)(2 * r), (float)(2 * r));
            }
        }
        }
        g.Restore(state);
    }
}
/// <summary>
/// What a pet says: defaults from the bundled lines.json resource, with optional
/// per-pet user overrides in a "lines" folder under the pet store directory.
/// A custom list REPLACES the defaults for that kind; an empty list silences it.
/// </summary>
internal static class PetLines {
    /// <summary>
    /// Random isn't thread-safe, so Pick locks on it.
    /// </summary>
    static readonly Random random = new Random();
    static Dictionary<string, object> defaults;

    public static string Key(SpeechKind kind) {
        switch (kind) {
            case SpeechKind.Catchphrase: return "catchphrase";
            case SpeechKind.Thought: return "thought";
            case SpeechKind.Reply: return "reply";
            default: return "welcome";
        }
    }
    public static SpeechKind? Parse(string key) {
        // Several aliases map to each kind; a null or unknown key returns null.
        switch ((key ?? "").ToLowerInvariant()) {
            case "catchphrase": case "catch": case "burst": return SpeechKind.Catchphrase;
            case "thought": case "think": case "cloud": return SpeechKind.Thought;
            case "reply": case "pop": return SpeechKind.Reply;
            case "welcome": case "tag": return SpeechKind.Welcome;
            default: return null;
        }
    }
    public static Dictionary<string, object> Defaults() {
        // The result is cached even when it is empty, so a failed load isn't retried.
        if (defaults != null) { return defaults; }
        string text = null;
        try {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("lines.json"))
            if (stream != null) using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) text = reader.ReadToEnd();
        } catch { }
        if (text == null) {
            // Developer fallback next to / above the exe.
            string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // Candidates are tried in order; the first one that exists and can be read wins, and a
            // read failure moves on to the next.
            foreach (string candidate in new[] { Path.Combine(dir, "lines.json"), Path.Combine(dir, "..\\..\\assets\\lines.json"), Path.Combine(dir, "..\\assets\\lines.json") })
                if (File.Exists(candidate)) { try { text = File.ReadAllText(candidate, Encoding.UTF8); } catch { continue; } break; }
        }
        // Unparsable text or a root that isn't an object leaves an empty table.
        try { defaults = text != null ? Json.Parse(text) as Dictionary<string, object> : null; } catch { }
        if (defaults == null) { defaults = new Dictionary<string, object>(); }
        return defaults;
    }
    static List<string> Strings(object o) {
        List<object> list = o as List<object>;
        // Non-string entries are dropped, the rest trimmed and blanks removed. A value that isn't
        // a list gives null, not an empty list.
        return list == null ? null : list.OfType<string>().Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }

    public static string CustomFile(string petId) { return Path.Combine(Path.Combine(Store.PetDir, "lines"), petId + ".json"); }
    public static Dictionary<string, object> Custom(string petId) {
        try { string file = CustomFile(petId); return File.Exists(file) ? Json.Parse(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object> : null; }
        catch { return null; }
    }
    public static List<string> Default(string petId, SpeechKind kind, bool animal) {
        Dictionary<string, object> defaults = Defaults();
        // Lookup order is the pet's own table, then "_animal" or "_default", then "_default". The
        // first non-empty list for the kind wins, and if none is found the result is empty.
        foreach (string pool in new[] { petId ?? "", animal ? "_animal" : "_default", "_default" }) {
            object value;
            if (!defaults.TryGetValue(pool, out value)) { continue; }
            Dictionary<string, object> table = value as Dictionary<string, object>;
            object lines;
            List<string> list;
            if (table != null && table.TryGetValue(Key(kind), out lines) && (list = Strings(lines)) != null && list.Count > 0) { return list; }
        }
        return new List<string>();
    }
    // User file tables override the defaults PER KIND: a kind present in
    // the file (even as []) wins; an absent kind falls through to the defaults.
    public static List<string> For(string petId, SpeechKind kind, bool animal) {
        Dictionary<string, object> custom = Custom(petId);
        object lines;
        // A kind present as a list wins even when empty. A kind whose value isn't a list falls
        // through to the defaults.
        if (custom != null && custom.TryGetValue(Key(kind), out lines) && Strings(lines) is List<string> list) { return list; }
        return Default(petId, kind, animal);
    }
    public static string Pick(string petId, SpeechKind kind, bool animal, string avoid) {
        List<string> pool = For(petId, kind, animal);
        if (pool.Count == 0) { return null; }
        // Removing the last line keeps the same line from coming up twice in a row. Remove drops
        // only one copy, so a duplicated line can still repeat.
        if (pool.Count > 1) { pool.Remove(avoid); }
        lock (random) return pool[random.Next(pool.Count)];
    }
    public static void Save(string petId, SpeechKind kind, List<string> lines) {
        string path = CustomFile(petId);
        // Keys the user never edited stay out of the file. A file that exists but can't be read is
        // not written over: removing from it is left undone, as its kinds fall back anyway, and
        // adding to it is refused.
        Dictionary<string, object> file = Custom(petId);
        // Null lines means "remove this kind". An unreadable existing file is left alone on
        // removal and refused on addition.
        if (file == null && File.Exists(path)) { if (lines == null) { return; } throw new PetError(path + " can't be read; fix or remove it first"); }
        file = file ?? new Dictionary<string, object>();
        // Lines are stored as given; trimming and blank removal happen only when they are read
        // back.
        if (lines == null) { file.Remove(Key(kind)); } else { file[Key(kind)] = lines.Cast<object>().ToList(); }
        // Once the last kind is removed the file is deleted, so the pet falls back to defaults
        // entirely; a failed delete is ignored.
        if (file.Count == 0) { try { File.Delete(path); } catch { } return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        Store.WriteAtomically(path, Json.Write(file) + "\n");
    }
}
