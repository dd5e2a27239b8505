/*
 * Paints short-lived overlay effects with GDI+: speech bubbles in the four kinds the switch
 * handles, a bobbing question mark and a breathing sleep bubble that can pop into a splash.
 * FlashPiece is a plain bag of numbers with no behaviour. Each effect class works from a start
 * time recorded by Show or Start and the current time passed to Draw, so all progress is now minus
 * start and nothing ticks on its own. Animating tells the caller whether more frames are needed.
 * Every Draw saves and restores the Graphics state, so its transforms and smoothing settings stay
 * out of the caller's drawing.
 */
#nullable enable
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

sealed class SpeechBubble
{
   // A reply pops into the scene (overshoot scale, small rise), holds, then eases out
   // as a quick cut. Thoughts swell in as a cloud, drift with two trailing puffs and
   // fade. Reactions burst in with a zig-zag spin. The tag welcome drops in with a
   // little settle wobble. Every shape is pixel content painted directly onto the
   // transparent layered canvas -- nothing sits in a window behind it.
   private const double Exit = 0.28;
   /// <summary>
   /// Shared dark colour for the reply panel's border, shadow and text, and for the burst's outline
   /// and word.
   /// </summary>
   private static readonly Color InkColor = Color.FromArgb(27, 31, 42);

   public bool Visible { get; private set; }
   public SpeechKind Kind { get; private set; }
   public string? Text { get; private set; }
   /// <summary>
   /// This is true even for non-animated bubbles, because the timed hide only happens inside Draw.
   /// The caller must keep drawing to reach it.
   /// </summary>
   public bool Animating => Visible;

   /// <summary>
   /// start is the Show time and until is when the automatic exit begins. exitStart is -1 while no
   /// exit has begun. The exit runs over the Exit constant (0.28 s).
   /// </summary>
   private double start, until, exitStart = -1;
   private bool animate;
   /// <summary>
   /// Seeds the Random in DrawBurst, so the same text gives the same spike lengths every frame
   /// within a run instead of flickering.
   /// </summary>
   private int seed;

   public void Show(SpeechKind kind, string text, double now, double seconds, bool animated)
   {
      Kind = kind;
      Text = text;
      start = now;
      until = now + seconds;
      // Clears any exit in progress, so showing again during a fade-out restarts the bubble
      // cleanly.
      exitStart = -1;
      animate = animated;
      seed = (text ?? "").GetHashCode();
      Visible = true;
   }

   public void Hide() => Visible = false;

   /// <summary>
   /// Only the first call counts. When not animated, exitStart is set 1 s in the past, so the next
   /// Draw gets exitP = min(1, 1/0.28) = 1 and hides at once without a fading frame.
   /// </summary>
   public void Dismiss(double now)
   {
      if (Visible && exitStart < 0)
         exitStart = animate ? now : now - 1;
   }

   public void Draw(Graphics g, double now, double u, double k,
      double headX, double headTop, double canvasW)
   {
      if (!Visible || string.IsNullOrEmpty(Text))
         return;

      // Switches to the exit when the display time runs out, using the same immediate-hide trick
      // as Dismiss for non-animated bubbles.
      if (exitStart < 0 && now >= until)
         exitStart = animate ? now : now - 1;

      double exitP = 0, fade = 1;
      if (exitStart >= 0)
      {
         // Exit progress runs from 0 to 1. For example, 0.14 s after exitStart gives exitP 0.5 and
         // fade 0.5.
         exitP = Math.Min(1, (now - exitStart) / Exit);
         if (exitP >= 1)
         {
            Visible = false;
            return;
         }
         fade = 1 - exitP;
      }

      // Non-animated bubbles use t = 10, which is past every entry timeline (the longest ends at
      // 0.7 s), so their shapes appear settled.
      double t = animate ? now - start : 10;
      var saved = g.Save();
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      try
      {
         switch (Kind)
         {
            case SpeechKind.Reply:
               // Every shape works in one scale s = u * k.
               DrawPop(g, t, exitP, fade, u * k, headX, headTop, canvasW);
               break;
            case SpeechKind.Thought:
               DrawCloud(g, t, exitP, fade, u * k, headX, headTop, canvasW);
               break;
            case SpeechKind.Catchphrase:
               DrawBurst(g, t, exitP, fade, u * k, headX, headTop, canvasW);
               break;
            case SpeechKind.Welcome:
               DrawTag(g, t, exitP, fade, u * k, headX, headTop, canvasW);
               break;
         }
      }
      finally
      {
         g.Restore(saved);
      }
   }

   /// <summary>
   /// Wraps at maxW with typographic spacing. It rounds both sizes up and adds one pixel of width,
   /// so boxes built from it are whole pixels at least as large as the measured text.
   /// </summary>
   static SizeF Measure(Graphics g, string text, Font font, double maxW)
   {
      using var fmt = new StringFormat(StringFormat.GenericTypographic)
         { Alignment = StringAlignment.Center };
      var s = g.MeasureString(text, font, (int)Math.Ceiling(maxW), fmt);
      return new SizeF((float)Math.Ceiling(s.Width + 1), (float)Math.Ceiling(s.Height));
   }

   /// <summary>
   /// Widens the box by 2 px on each side and centres the text both ways, giving wrapped lines some
   /// slack.
   /// </summary>
   static void DrawText(Graphics g, string text, Font font, RectD box, Color color)
   {
      using var fill = new SolidBrush(color);
      using var fmt = new StringFormat(StringFormat.GenericTypographic)
         { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
      g.DrawString(text, font, fill, new RectangleF((float)box.X - 2, (float)box.Y,
         (float)box.W + 4, (float)box.H), fmt);
   }

   /// <summary>
   /// Translate, rotate, scale, translate back: everything drawn afterwards in the caller's
   /// coordinates is scaled and rotated about the pivot (px, py). An identity rotation or scale is
   /// skipped.
   /// </summary>
   static void Around(Graphics g, double px, double py, double scale, double degrees)
   {
      g.TranslateTransform((float)px, (float)py);
      if (degrees != 0) g.RotateTransform((float)degrees);
      if (scale != 1) g.ScaleTransform((float)scale, (float)scale);
      g.TranslateTransform((float)-px, (float)-py);
   }

   // ---- speech: a ~150px rounded panel above the head with a downward tail under
   // its bottom edge, border plus a subtle drop shadow; tail anchored 14px from the
   // panel's leading edge. ----
   void DrawPop(Graphics g, double t, double exitT, double fade, double s,
      double headX, double headTop, double canvasW)
   {
      using var font = new Font(Paint.Family("Segoe UI"), (float)(13 * s),
         FontStyle.Bold, GraphicsUnit.Pixel);
      var ts = Measure(g, Text!, font, 150 * s);
      double padX = 12 * s, padY = 8 * s, tail = 12 * s, border = 2.5 * s;
      double w = ts.Width + padX * 2, h = ts.Height + padY * 2;
      // Starts 22*s left of the head and is clamped between 3*s and canvasW - w - 6*s; the outer
      // Max keeps 3*s when the panel is wider than the canvas. Example with s=1, canvasW=300,
      // w=100, headX=250: the lower clamp gives 228 and the upper gives 194, so left = 194.
      double left = Math.Min(Math.Max(headX - 22 * s, 3 * s),
         Math.Max(3 * s, canvasW - w - 3 * s - 3 * s));
      // Places the panel so its bottom edge plus the tail height ends exactly at headTop, where
      // the tail tip lands.
      double top = headTop - tail - h;
      // Keeps the tail on the straight part of the bottom edge, past the 14*s corner radius.
      // Example with left=194 and w=100: 252 lies within [208, 280], so tailX = 252.
      double tailX = Math.Min(Math.Max(headX + 2 * s, left + 14 * s), left + w - 14 * s);
      // The entry keyframes overshoot to 1.14 and settle back. During the exit the scale shrinks
      // toward 0.85 while fading.
      double pop = t < 0.36 ? Paint.Keyframes(t, new[] { 0, 0.13, 0.24, 0.36 },
         new[] { 0, 1.14, 0.96, 1 }) : 1;
      if (exitT > 0)
         pop = 1 - 0.15 * exitT;
      if (pop <= 0.01)
         return;
      // The pivot sits at the tail's base line at headTop, so the panel grows and shrinks out of
      // its tail.
      Around(g, tailX, headTop, pop, 0);

      var bubble = new RectD(left, top, w, h);
      using var path = Paint.RoundedRect(bubble, 14 * s);
      using var tailPath = new GraphicsPath();
      // The tail's base starts one pixel inside the panel, so no seam shows between the two fills.
      tailPath.AddPolygon(new[]
      {
         new PointF((float)(tailX - 8 * s), (float)(top + h - 1)),
         new PointF((float)(tailX + 9 * s), (float)(top + h - 1)),
         new PointF((float)(tailX - 4 * s), (float)(top + h + tail))
      });

      // Drop shadow, then the white panel with a thick dark-ink border.
      using var shadowBrush = new SolidBrush(Paint.Fade(InkColor, fade));
      using var ink = new Pen(Paint.Fade(InkColor, fade), (float)(border * 2))
         { LineJoin = LineJoin.Round };
      using var whiteBrush = new SolidBrush(Paint.Fade(Color.White, fade));

      // The shadow is the whole outline and body filled with ink and shifted 3*s down. The panel
      // drawn over it leaves only a lower strip showing.
      var state = g.Save();
      g.TranslateTransform(0, (float)(3 * s));
      g.DrawPath(ink, path);
      g.DrawPath(ink, tailPath);
      g.FillPath(shadowBrush, path);
      g.Restore(state);
      // The border pen is twice the border width and straddles the path. Filling white afterwards
      // covers its inner half, leaving a border of the intended width outside the panel.
      g.DrawPath(ink, path);
      g.DrawPath(ink, tailPath);
      g.FillPath(whiteBrush, path);
      // Filling the tail after the panel covers the panel's border across the tail base, so the
      // tail opens into the panel.
      g.FillPath(whiteBrush, tailPath);

      // The text fades in between 0.12 s and 0.27 s while rising 3*s into place. Example at
      // t=0.195: txtIn is 0.5, so the text sits 1.5*s low.
      double txtIn = t < 0.12 ? 0 : Math.Min(1, (t - 0.12) / 0.15);
      if (exitT > 0) txtIn = 1;
      var box = new RectD(left + padX, top + padY + (1 - txtIn) * 3 * s, ts.Width, ts.Height);
      DrawText(g, Text!, font, box, Paint.Fade(InkColor, fade * txtIn));
   }

   void DrawCloud(Graphics g, double t, double exitT, double fade, double s,
      double headX, double headTop, double canvasW)
   {
      using var font = new Font(Paint.Family("Segoe UI"), (float)(12.5 * s),
         FontStyle.Bold, GraphicsUnit.Pixel);
      var ts = Measure(g, Text!, font, 124 * s);
      // Wrapping at 124*s plus 34*s and 30*s of padding leaves room for the bumps around the edge.
      double w = ts.Width + 34 * s, h = ts.Height + 30 * s;
      // The cloud centre sits 26*s right of the head and is clamped so its half-width stays 4*s
      // inside both canvas edges.
      double cx = Math.Min(Math.Max(headX + 26 * s, w / 2 + 4 * s), canvasW - w / 2 - 4 * s);
      // Simplifies to -2.5*s*(1 - cos) with a 2.4 s period, moving between 0 and 5*s upward.
      // Example at t=1.2: cos(pi) = -1, so bob = -5*s.
      double bob = -2.5 * s * (1 - Math.Cos(t / 2.4 * 2 * Math.PI)) / 2 * 2;
      // The cloud floats 30*s above the head plus the bob, and drifts up 8*s as it exits.
      double cy = headTop - 30 * s - h / 2 + bob - exitT * 8 * s;

      // The small puff grows over 0.12–0.24 s and the larger one over 0.24–0.36 s. The cloud
      // itself is absent (pop 0) until 0.36 s and swells in up to 0.7 s.
      double puffIn = t < 0.12 ? 0 : Math.Min(1, (t - 0.12) / 0.12);
      double puff2 = t < 0.24 ? 0 : Math.Min(1, (t - 0.24) / 0.12);
      double pop = t < 0.36 ? 0 : t < 0.7
         ? Paint.Keyframes(t, new[] { 0.36, 0.56, 0.7 }, new[] { 0.40, 1.06, 1.0 }) : 1;

      using var white = new SolidBrush(Paint.Fade(Color.White, fade));
      using var shadow = new SolidBrush(Paint.Fade(Color.FromArgb(46, 20, 30, 50), fade));

      // Trail puffs first, under the cloud.
      var puffs = new[] { new[] { headX + 8 * s, headTop - 6 * s, 4.5 * s, puffIn },
         new[] { headX + 15 * s, headTop - 18 * s, 7 * s, puff2 } };
      foreach (var p in puffs)
      {
         double r = p[2] * p[3];
         if (r <= 0.2) continue;
         g.FillEllipse(shadow, (float)(p[0] - r), (float)(p[1] - r + 1.5 * s),
            (float)(2 * r), (float)(2 * r));
         g.FillEllipse(white, (float)(p[0] - r), (float)(p[1] - r),
            (float)(2 * r), (float)(2 * r));
      }

      if (pop <= 0.01)
         return;
      // The pivot is the cloud's bottom centre, so it swells upward from the trail.
      Around(g, cx, cy + h / 2, pop, 0);
      using var path = CloudPath(cx, cy, w, h);
      var state = g.Save();
      g.TranslateTransform(0, (float)(3 * s));
      g.FillPath(shadow, path);
      g.Restore(state);
      g.FillPath(white, path);

      var tbox = new RectD(cx - ts.Width / 2, cy - ts.Height / 2,
         ts.Width, ts.Height);
      // During entry the text is hidden until pop reaches at least 1. During the exit it stays on
      // and only the fade applies.
      DrawText(g, Text!, font, tbox, Paint.Fade(Color.FromArgb(42, 49, 66),
         fade * (exitT > 0 ? 1 : (pop >= 1 ? 1 : 0))));
   }

   static GraphicsPath CloudPath(double cx, double cy, double w, double h)
   {
      // Winding fill makes the overlapping ellipses merge into one solid outline. Alternate fill
      // would cut holes where they overlap.
      var path = new GraphicsPath(FillMode.Winding);
      path.AddEllipse((float)(cx - w / 2), (float)(cy - h / 2), (float)w, (float)h);
      // The number of bumps follows the perimeter relative to the height, with a minimum of 6.
      // Example with w=120 and h=60: 180 / 25.2 = 7.14, which rounds to 7.
      int count = Math.Max(6, (int)Math.Round((w + h) / (h * 0.42)));
      for (int i = 0; i < count; i++)
      {
         // The 0.3 rad offset turns the ring of bumps away from the axes. Radii alternate between
         // 0.30h and 0.25h.
         double a = i * 2 * Math.PI / count + 0.3;
         double r = h * (i % 2 == 0 ? 0.30 : 0.25);
         // Bump centres are pulled in by 0.55 r from the ellipse edge, so each bump sticks out
         // about 0.45 r.
         double px = cx + Math.Cos(a) * (w / 2 - r * 0.55);
         double py = cy + Math.Sin(a) * (h / 2 - r * 0.55);
         path.AddEllipse((float)(px - r), (float)(py - r), (float)(2 * r), (float)(2 * r));
      }
      return path;
   }

   // ---- catchphrase: a spiky starburst with the word over it, spin settling,
   // pow lines behind it for the first half-second. ----
   void DrawBurst(Graphics g, double t, double exitT, double fade, double s,
      double headX, double headTop, double canvasW)
   {
      string word = Text!.ToUpperInvariant();
      using var font = new Font(Paint.Family("Impact", "Arial Black", "Segoe UI Black"),
         (float)(17 * s), FontStyle.Regular, GraphicsUnit.Pixel);
      var ts = Measure(g, word, font, 128 * s);
      // These are half-axes: half the text size plus a margin, so the ellipse contains the word.
      double w = ts.Width / 2 + 26 * s, h = ts.Height / 2 + 20 * s;
      // The centre is clamped so the half-width plus 6*s stays inside the canvas. The bottom of
      // the ellipse sits 8*s above the head.
      double cx = Math.Min(Math.Max(headX + 6 * s, w + 6 * s), canvasW - w - 6 * s);
      double cy = headTop - 8 * s - h;

      // The scale slams in from 2.4, undershoots to 0.88 and settles at 1. The rotation swings
      // from -14 degrees and rests at -6 degrees. During the exit the scale shrinks toward 0.6.
      double pop = t < 0.4 ? Paint.Keyframes(t, new[] { 0, 0.1, 0.18, 0.28, 0.4 },
         new[] { 2.4, 0.88, 1.06, 1, 1 }) : 1;
      double spin = t < 0.4 ? Paint.Keyframes(t, new[] { 0, 0.1, 0.18, 0.28 },
         new[] { -14.0, 4, -3, -6 }) : -6;
      if (exitT > 0)
         pop = 1 - 0.4 * exitT;
      // A brief horizontal shake between 0.28 s and 0.46 s, sin(90 t) with an amplitude of 2*s.
      double shake = t > 0.28 && t < 0.46 ? Math.Sin(t * 90) * 2 * s : 0;

      // Pow lines that push outward and fade over the first half-second.
      double lines = t < 0.1 ? 0 : t < 0.5 ? 1 - (t - 0.1) / 0.4 : 0;
      if (lines > 0)
      {
         using var pen = new Pen(Paint.Fade(Color.FromArgb(58, 160, 255), fade * lines),
            (float)(3.5 * s)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
         double grow = 1 + (1 - lines) * 0.25;
         for (int i = 0; i < 6; i++)
         {
            // Angles step from pi to 2*pi in pi/5 steps, so with y pointing down the six lines fan
            // across the top half.
            double a = Math.PI + i * Math.PI / 5;
            double inner = Math.Max(w, h) * 1.15 * grow;
            double outer = inner + 12 * s;
            // Radii are scaled by w/max and h/max so the lines follow the burst's elliptical
            // shape. They are drawn before any transform, so pop, spin and shake leave them alone.
            g.DrawLine(pen, (float)(cx + Math.Cos(a) * inner * w / Math.Max(w, h)),
               (float)(cy + Math.Sin(a) * inner * h / Math.Max(w, h)),
               (float)(cx + Math.Cos(a) * outer * w / Math.Max(w, h)),
               (float)(cy + Math.Sin(a) * outer * h / Math.Max(w, h)));
         }
      }

      // The pivot and an extra translate both carry the shake, so the whole burst slides sideways
      // while scaling and spinning about its centre.
      Around(g, cx + shake, cy, pop, spin);
      g.TranslateTransform((float)shake, 0);
      using var burst = new GraphicsPath();
      var points = new System.Collections.Generic.List<PointF>();
      var rng = new System.Random(seed);
      int spikes = 18;
      // 36 points alternate between spike tips at 1.22–1.38 of the half-axes and valleys at 0.96.
      for (int i = 0; i < spikes * 2; i++)
      {
         double a = i * Math.PI / spikes;
         double outer = i % 2 == 0 ? 1.22 + rng.NextDouble() * 0.16 : 0.96;
         points.Add(new PointF((float)(cx + Math.Cos(a) * w * outer),
            (float)(cy + Math.Sin(a) * h * outer)));
      }
      burst.AddPolygon(points.ToArray());
      using var gold = new SolidBrush(Paint.Fade(Color.FromArgb(255, 225, 77), fade));
      using var ink = new Pen(Paint.Fade(InkColor, fade), (float)(3 * s))
         { LineJoin = LineJoin.Round };
      g.FillPath(gold, burst);
      g.DrawPath(ink, burst);
      var wordBox = new RectD(cx - ts.Width / 2, cy - ts.Height / 2 + 1 * s,
         ts.Width, ts.Height);
      DrawText(g, word, font, wordBox, Paint.Fade(InkColor, fade));
   }

   // ---- tag welcome: a small tag hanging from a line off the top of the
   // scene, settling with one little wobble. ----
   void DrawTag(Graphics g, double t, double exitT, double fade, double s,
      double headX, double headTop, double canvasW)
   {
      using var font = new Font(Paint.Family("Segoe Print", "Comic Sans MS", "Segoe UI"),
         (float)(13 * s), FontStyle.Bold, GraphicsUnit.Pixel);
      var ts = Measure(g, Text!, font, 116 * s);
      // The tag is at least 70*s wide, so short words still get a proper tag.
      double w = Math.Max(ts.Width + 22 * s, 70 * s), h = ts.Height + 24 * s;
      double cx = Math.Min(Math.Max(headX, w / 2 + 6 * s), canvasW - w / 2 - 6 * s);
      double cy = headTop - 10 * s - h;

      // The tag is hanging from the top of the scene: enter above and slide down.
      double drop = t < 0.22 ? (1 - Paint.EaseOut(t / 0.22)) * (cy + h + 4 * s) : 0;
      if (exitT > 0)
         drop = Paint.EaseInOut(exitT) * (cy + h + 4 * s);
      // A damped swing in degrees. Just after landing it is 13; one second later it is about
      // 13*e^-2.6*cos(9.5), roughly -1.
      double wobble = t < 0.22 ? 0
         : 13 * Math.Exp(-(t - 0.22) * 2.6) * Math.Cos((t - 0.22) * 9.5);

      // The rotation pivots at the top of the canvas above the tag, so the tag swings from its
      // string like a pendulum.
      Around(g, cx, 0, 1, wobble);
      g.TranslateTransform(0, (float)-drop);

      using var line = new Pen(Paint.Fade(Color.FromArgb(139, 148, 167), fade), (float)(1.4 * s));
      // The string starts 2 px above the canvas and ends 6*s into the tag. The tag drawn
      // afterwards covers its lower end.
      g.DrawLine(line, (float)cx, -2, (float)cx, (float)(cy + 6 * s));

      var tag = new RectD(cx - w / 2, cy, w, h);
      using var path = Paint.RoundedRect(tag, 6 * s);
      using var sticky = new SolidBrush(Paint.Fade(Color.FromArgb(255, 244, 199), fade));
      using var paperEdge = new Pen(Paint.Fade(Color.FromArgb(214, 194, 122), fade), (float)(1 * s));
      using var shadow = new SolidBrush(Paint.Fade(Color.FromArgb(56, 20, 30, 50), fade));
      var shadowState = g.Save();
      g.TranslateTransform((float)(1.5 * s), (float)(4 * s));
      g.FillPath(shadow, path);
      g.Restore(shadowState);
      g.FillPath(sticky, path);
      g.DrawPath(paperEdge, path);

      // A red push-pin at the tag's top centre.
      double pin = 6 * s;
      using var tack = new SolidBrush(Paint.Fade(Color.FromArgb(226, 86, 79), fade));
      g.FillEllipse(tack, (float)(cx - pin / 2), (float)(cy + 4 * s), (float)pin, (float)pin);

      // The text starts 13*s below the tag top, clear of the pin.
      var tbox = new RectD(cx - ts.Width / 2, cy + 13 * s, ts.Width, ts.Height);
      DrawText(g, Text!, font, tbox, Paint.Fade(Color.FromArgb(58, 50, 38), fade));
   }
}

/// <summary>
/// Draws a "?" at a stored head point. Show may be called every frame to update position and size,
/// but only the first call while hidden sets the animation mode and start time, so the motion does
/// not restart.
/// </summary>
sealed class QuestionMark
{
   public bool Visible;
   public bool Animating => Visible && animated;

   private PointD head;
   private double size, start;
   private bool animated;

   public void Show(PointD at, double height, bool animate, double now, double u)
   {
      head = at;
      // The size never falls below 12*u.
      size = Math.Max(12 * u, height);
      if (Visible)
         return;
      Visible = true;
      animated = animate;
      start = now;
   }

   public void Hide() => Visible = false;

   public void Draw(Graphics g, double now, double u)
   {
      if (!Visible)
         return;
      double rise = 0, tilt = 0;
      if (animated)
      {
         var elapsed = now - start;
         // Rises over 0.45 s and falls over 0.45 s. The peak lift is 18% of the size, for example
         // 7.2 px when size is 40.
         double phase = elapsed % 0.9;
         double eased = phase < 0.45 ? Paint.EaseInOut(phase / 0.45)
            : Paint.EaseInOut(1 - (phase - 0.45) / 0.45);
         rise = size * 0.18 * eased;
         // The tilt swings between -0.25 and +0.25 rad over 1.6 s; it is converted to negated
         // degrees below.
         double tiltPhase = (elapsed % 1.6) / 1.6;
         tilt = Paint.Keyframes(tiltPhase, new[] { 0.0, 0.5, 1.0 }, new[] { -0.25, 0.25, -0.25 });
      }

      var state = g.Save();
      g.SmoothingMode = SmoothingMode.AntiAlias;
      using (var t = new Matrix())
      {
         // Matrix calls prepend by default, so the glyph is rotated about its own origin first and
         // then moved to the lifted head point.
         t.Translate((float)head.X, (float)(head.Y - rise));
         t.Rotate((float)(-tilt * 180 / Math.PI));
         g.MultiplyTransform(t);

         using var path = Paint.Text("?", Paint.Heavy, FontStyle.Bold, size, PointD.Zero);
         using var ink = new Pen(Paint.Rgb(0, 0, 0, 0.9), (float)(3 * u))
            { LineJoin = LineJoin.Round };
         using var fill = new SolidBrush(Paint.Rgb(0.95, 0.95, 1, 1));
         // The outline is stroked before the fill, so the fill covers its inner half.
         g.DrawPath(ink, path);
         g.FillPath(fill, path);
      }
      g.Restore(state);
   }
}

// A sleep bubble at the mouth: an air-bubble whose size breathes over a 3s cycle.
// Popping swells it for a beat and fires an expanding splash.
sealed class SleepBubble
{
   public bool Showing;
   /// <summary>
   /// popScale records the breathing scale at the moment of popping, so the swell and the splash
   /// start from the size last drawn.
   /// </summary>
   private double diameter = 16, popScale = 1;
   private bool animated, popping;
   private double start, popStart;
   private PointD mouth;
   /// <summary>
   /// The direction in which the bubble sits relative to the mouth. It also places the splash
   /// centre.
   /// </summary>
   private PointD direction = new PointD(-0.6, 0.4);
   private PointD popCentre;

   /// <summary>
   /// A running pop counts as animating even though Showing is already false.
   /// </summary>
   public bool Animating => (Showing && animated) || popping;

   public void Configure(double d, PointD toward)
   {
      diameter = d;
      direction = toward;
   }

   public void Attach(PointD at) => mouth = at;

   /// <summary>
   /// Ignored while showing, so the breath cycle is not restarted. Clearing popping cuts off any
   /// splash still running.
   /// </summary>
   public void Start(bool animate, double now)
   {
      if (Showing)
         return;
      Showing = true;
      popping = false;
      animated = animate;
      start = now;
   }

   // Grow 0.2 -> 1 over the breath's first 60%, then shrink 1 -> 0.2 over its last 40%.
   double CurrentScale(double now)
   {
      // A non-animated bubble holds a fixed mid size.
      if (!animated)
         return 0.7;
      // Position within the 3 s cycle. Example 4.5 s after start: p = 0.5, still in the growth
      // branch with eased input 0.833.
      double p = ((now - start) % 3) / 3;
      return p < 0.6
         ? 0.2 + 0.8 * Paint.EaseInOut(p / 0.6)
         : 1 - 0.8 * Paint.EaseInOut((p - 0.6) / 0.4);
   }

   public void Pop(bool animate, double now)
   {
      if (!Showing)
         return;
      Showing = false;
      if (!animate)
      {
         StopNow();
         return;
      }
      popScale = CurrentScale(now);
      // The radius has a floor of 4, so a tiny bubble still produces a visible splash.
      double radius = Math.Max(diameter / 2 * popScale, 4);
      // Moves one radius out from the mouth along direction. With the anchoring in DrawSphere,
      // this lands on the sphere's centre.
      popCentre = new PointD(mouth.X + direction.X * radius, mouth.Y + direction.Y * radius);
      popping = true;
      popStart = now;
   }

   public void StopNow()
   {
      Showing = false;
      popping = false;
   }

   public void Draw(Graphics g, double now, double u)
   {
      if (!Showing && !popping)
         return;
      var state = g.Save();
      g.SmoothingMode = SmoothingMode.AntiAlias;
      if (Showing)
      {
         DrawSphere(g, CurrentScale(now), 1, u);
      }
      else
      {
         double t = now - popStart;
         // After 0.4 s the pop ends and clearing popping drops Animating to false.
         if (t >= 0.4)
         {
            popping = false;
            g.Restore(state);
            return;
         }
         // For the first 0.14 s the sphere swells to 1.35 times and fades. Example at t=0.07: the
         // scale is popScale*1.175 and the opacity is 0.5.
         if (t < 0.14)
            DrawSphere(g, popScale * (1 + 0.35 * t / 0.14), 1 - t / 0.14, u);
         DrawSplash(g, t, u);
      }
      g.Restore(state);
   }

   // Translucent pale-blue fill, a blue ring, a white oval glare and a small white dot.
   void DrawSphere(Graphics g, double scale, double opacity, double u)
   {
      double d = diameter;
      // The point of the d-by-d sphere box that is pinned to the mouth, offset from the centre
      // against direction. Example with d=16 and direction (-0.6, 0.4): (12.8, 4.8), so the sphere
      // extends left and down from the mouth.
      var center = new PointD(d * (0.5 - direction.X * 0.5), d * (0.5 - direction.Y * 0.5));
      var state = g.Save();
      using (var transform = new Matrix())
      {
         // With prepended order, points move by -center, then scale, then move to the mouth, so
         // scaling happens about the anchor point.
         transform.Translate((float)mouth.X, (float)mouth.Y);
         transform.Scale((float)scale, (float)scale);
         transform.Translate((float)-center.X, (float)-center.Y);
         g.MultiplyTransform(transform);

         // The ring width is at least 0.8*u. The rect is inset by half of it so the stroke stays
         // inside the d box.
         float ringW = (float)Math.Max(0.8 * u, d * 0.06);
         using var fill = new SolidBrush(Paint.Rgb(0.82, 0.94, 1, 0.55 * opacity));
         using var ring = new Pen(Paint.Rgb(0.32, 0.60, 0.86, 0.95 * opacity), ringW);
         using var glare = new SolidBrush(Paint.Rgb(1, 1, 1, 0.95 * opacity));

         var rect = new RectangleF(ringW / 2, ringW / 2, (float)d - ringW, (float)d - ringW);
         g.FillEllipse(fill, rect);
         g.DrawEllipse(ring, rect);
         g.FillEllipse(glare, (float)(d * 0.22), (float)(d * 0.27), (float)(d * 0.26), (float)(d * 0.18));
         g.FillEllipse(glare, (float)(d * 0.52), (float)(d * 0.17), (float)(d * 0.09), (float)(d * 0.09));
      }
      g.Restore(state);
   }

   // 0.4s: eight radial lines and four small dots around the pop point, growing from
   // 0.6x to 1.4x and fading out.
   void DrawSplash(Graphics g, double t, double u)
   {
      double p = t / 0.4;
      double scale = 0.6 + 0.8 * Paint.EaseOut(p);
      // The splash stays fully opaque until 55% of the way through, then fades to 0.
      double opacity = Paint.Keyframes(p, new[] { 0.0, 0.55, 1.0 }, new[] { 1.0, 1.0, 0.0 });
      double r = Math.Max(diameter / 2 * popScale, 4);

      var state = g.Save();
      using (var transform = new Matrix())
      {
         transform.Translate((float)popCentre.X, (float)popCentre.Y);
         transform.Scale((float)scale, (float)scale);
         g.MultiplyTransform(transform);

         using var line = new Pen(Paint.Rgb(0.24, 0.50, 0.85, opacity),
            (float)Math.Max(1.5 * u, r * 0.16))
            { StartCap = LineCap.Round, EndCap = LineCap.Round };
         using var circle = new SolidBrush(Paint.Rgb(0.36, 0.64, 0.92, opacity));

         for (int i = 0; i < 8; i++)
         {
            // Eight lines at 45-degree steps offset by 0.2 rad, running from 0.9 r to 1.5 r.
            // Negating sin makes positive angles point up.
            double a = i * Math.PI / 4 + 0.2;
            g.DrawLine(line, (float)(Math.Cos(a) * r * 0.9), (float)(-Math.Sin(a) * r * 0.9),
               (float)(Math.Cos(a) * r * 1.5), (float)(-Math.Sin(a) * r * 1.5));
         }
         for (int i = 0; i < 4; i++)
         {
            // Four dots at 90-degree steps offset by 0.6 rad, placed beyond the lines at 1.75 r.
            double a = i * Math.PI / 2 + 0.6;
            double dia = Math.Max(1.5 * u, r * 0.18);
            g.FillEllipse(circle, (float)(Math.Cos(a) * r * 1.75 - dia / 2),
               (float)(-Math.Sin(a) * r * 1.75 - dia / 2), (float)dia, (float)dia);
         }
      }
      g.Restore(state);
   }
}

/// <summary>
/// Plain mutable data for one piece: position, size, angle, opacity and scale. It carries no
/// behaviour.
/// </summary>
sealed class FlashPiece
{
   public double X, Y, W, H;
   public double Angle, Opacity, Scale;
}
