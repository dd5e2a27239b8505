using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

// A flight between two points: a parabola whose apex sits `lift` above the
// higher of the two ends. Timed from the flight's own start, so every caller
// sampling the same clock sees the same motion.
internal sealed class Flight
{
    public readonly PointD Start, End;
    public readonly Trigger Kind;
    public readonly double Begin;                 // flight clock
    public readonly IntPtr LandingWindow;
    public readonly double Apex;                  // absolute y of the apex
    public readonly double Gravity, Rise;
    public readonly double Duration;

    public Flight(PointD start, PointD end, double lift, double gravity, Trigger kind, double begin, IntPtr landingWindow)
    {
        Start = start; End = end; Kind = kind; Begin = begin; LandingWindow = landingWindow;
        Gravity = gravity;
        // Screen y grows downward, so the apex is the smaller y. A negative lift is treated as
        // zero, which keeps the apex level with the higher end.
        Apex = Math.Min(start.Y, end.Y) - Math.Max(0, lift);
        // Time to climb from the start to the apex, from drop = g/2 × t². A 200 px climb at g =
        // 800 takes sqrt(0.5) ≈ 0.71 s.
        Rise = Math.Sqrt(2 * (start.Y - Apex) / gravity);
        // The 0.05 s floor keeps Position and Progress from dividing by zero when both ends
        // coincide with no lift. Gravity must be positive.
        Duration = Math.Max(0.05, Rise + Math.Sqrt(2 * (end.Y - Apex) / gravity));
    }

    public PointD Position(double t)
    {
        // Time is clamped to the flight, so the motion holds at Start before Begin and at End
        // afterwards.
        double a = Math.Min(Math.Max(0, t - Begin), Duration);
        double v = a - Rise;                     // zero at the apex
        // x moves linearly. At a = 0, v = -Rise, so y = Apex + g/2 × Rise², which is exactly
        // Start.Y.
        return new PointD(Start.X + (End.X - Start.X) * (a / Duration),
                          Apex + Gravity / 2 * v * v);
    }

    public double Progress(double t) { return Math.Min(1, Math.Max(0, (t - Begin) / Duration)); }
    public bool Finished(double t) { return t >= Begin + Duration; }
}

// One usable window edge: where it is and the horizontal run of it that is
// actually visible (not under another window, not off screen).
internal sealed class Ledge
{
    public readonly IntPtr WindowID;
    public readonly double Y, X0, X1;

    public Ledge(IntPtr id, double y, double x0, double x1) { WindowID = id; Y = y; X0 = x0; X1 = x1; }
    /// <summary>
    /// Both ends count as standing room.
    /// </summary>
    public bool Holds(double x) { return x >= X0 && x <= X1; }
}

// Window tops as ledges: each visible window's top edge, cut where windows in
// front of it cover it, keeping each piece wide enough to stand on.
internal static class WindowTops
{
    public static List<Ledge> Scan(double minWidth, double petHeight, double u, List<Display> displays, out Dictionary<IntPtr, RectD> frames)
    {
        List<Ledge> ledges = new List<Ledge>();
        Dictionary<IntPtr, RectD> found = new Dictionary<IntPtr, RectD>();
        List<RectD> inFront = new List<RectD>();
        uint me = (uint)Process.GetCurrentProcess().Id;
        // EnumWindows walks top-level windows front to back, so inFront holds only windows above
        // the current one.
        Native.EnumWindows(delegate(IntPtr hwnd, IntPtr lp)
        {
            if (!Native.IsWindowVisible(hwnd) || Native.IsIconic(hwnd) || Native.IsCloaked(hwnd)) return true;
            uint pid;
            Native.GetWindowThreadProcessId(hwnd, out pid);
            if (pid == me) return true;
            int ex = Native.GetExStyle(hwnd);
            if ((ex & 0x28) != 0) return true; // WS_EX_TOPMOST | WS_EX_TRANSPARENT: overlays
            // LWA_ALPHA (0x2) with alpha at or under 25 of 255.
            if ((ex & 0x00080000) != 0) { byte a; uint col, fl; if (Native.GetLayeredWindowAttributes(hwnd, out col, out a, out fl) && (fl & 0x2) != 0 && a <= 25) return true; } // nearly invisible layered shells
            if (shellClasses.Contains(Native.ClassName(hwnd))) return true;
            RectD frame = Native.WindowBounds(hwnd);
            // Every window that passes the filters above occludes later ones, even if it is too
            // small or off the walk surface. A return inside try still runs the finally.
            try
            {
                if (frame.W < 120 * u || frame.H < 80 * u) return true;
                found[hwnd] = frame;
                double y = frame.Top;
                // only a window whose top edge lies within a display's walk surface is a ledge
                Display d = displays.FirstOrDefault(delegate(Display dd) { return y > dd.Work.Top && y <= dd.Work.Bottom && frame.Right > dd.Work.Left && frame.Left < dd.Work.Right && y - dd.Work.Top >= petHeight * 0.5; });
                if (d == null) return true;
                RectD work = d.Work;
                List<double[]> segments = new List<double[]> { new double[] { Math.Max(frame.Left, work.Left), Math.Min(frame.Right, work.Right) } };
                foreach (RectD occluder in inFront)
                {
                    // An occluder counts only if it covers the row 2 px above this edge.
                    if (occluder.Top > y - 2 || occluder.Bottom < y - 2) continue;      // its span misses this top edge
                    List<double[]> next = new List<double[]>();
                    foreach (double[] s in segments)
                    {
                        // Each hit cuts a segment. [0, 1000] under an occluder spanning 300..500
                        // leaves [0, 300] and [500, 1000].
                        if (occluder.Right <= s[0] || occluder.Left >= s[1]) { next.Add(s); continue; }
                        if (occluder.Left > s[0]) next.Add(new double[] { s[0], occluder.Left });
                        if (occluder.Right < s[1]) next.Add(new double[] { occluder.Right, s[1] });
                    }
                    segments = next;
                }
                foreach (double[] seg in segments.Where(delegate(double[] s) { return s[1] - s[0] >= minWidth; }))
                {
                    // Skip a ledge within 2 px of one already found.
                    if (ledges.Any(delegate(Ledge e) { return Math.Abs(e.Y - y) < 2 && Math.Abs(e.X0 - seg[0]) < 2 && Math.Abs(e.X1 - seg[1]) < 2; })) continue;
                    ledges.Add(new Ledge(hwnd, y, seg[0], seg[1]));
                }
            }
            finally { inFront.Add(frame); }
            return true;
        }, IntPtr.Zero);
        // frames lists every sized window, not only those that became ledges.
        frames = found;
        return ledges;
    }

    static readonly HashSet<string> shellClasses = new HashSet<string> {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Windows.UI.Core.CoreWindow"
    };
}
