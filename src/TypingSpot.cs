using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
#if WINDOWS
using System.Windows.Automation;
using System.Windows.Automation.Text;
#endif

// Where the user is typing: the focused edit box and/or its text cursor, in screen px.
// At least one of the two is set.
internal sealed class TypingPlace
{
    public RectD? Box { get; set; }
    public RectD? Caret { get; set; }

    public override string ToString()
    {
        string caret = Caret == null ? null : "caret " + Text(Caret.Value);
        string box = Box == null ? null : "box " + Text(Box.Value);
        return caret != null && box != null ? caret + " in " + box : caret ?? box ?? "nowhere";
    }

    static string Text(RectD r)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0} {2:0}×{3:0}", r.X, r.Y, r.W, r.H);
    }
}

// Asks the system, off the UI thread, where the caret is, and works out where the pet
// should stand to be next to it.
internal static class TypingSpot
{
    static readonly object gate = new object();
    static bool busy;
    static TypingPlace latest;
    static double latestAt = double.NegativeInfinity;

    /// <summary>Starts one lookup unless one is already running; the answer arrives through Latest.</summary>
    public static void Request()
    {
        lock (gate)
        {
            if (busy) return;
            busy = true;
        }
        var thread = new Thread(delegate()
        {
            TypingPlace found = null;
            try { found = Lookup(); }
            catch (Exception) { }   // the focused app went away or refused to answer
            lock (gate) { latest = found; latestAt = Clock.Now(); busy = false; }
        });
        thread.IsBackground = true;
        // UI Automation clients want a multithreaded apartment.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    /// <summary>The newest answer, or null; at is the Clock.Now() time it arrived.</summary>
    public static TypingPlace Latest(out double at)
    {
        lock (gate) { at = latestAt; return latest; }
    }

    /// <summary>A rectangle reported by UI Automation, or null when it says nowhere.</summary>
    public static RectD? Valid(System.Windows.Rect r, bool caret)
    {
        if (r.IsEmpty || !Finite(r.X) || !Finite(r.Y) || !Finite(r.Width) || !Finite(r.Height)) return null;
        // A caret may be zero wide; a box needs an area.
        if (!caret && (r.Width <= 0 || r.Height <= 0)) return null;
        return new RectD(r.X, r.Y, r.Width, r.Height);
    }

    static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

    /// <summary>
    /// Where the feet of a pet reach wide and high tall go to be by the typing, inside work.
    /// False when there is nothing precise enough to go to.
    /// </summary>
    public static bool FeetNear(TypingPlace p, RectD work, double reach, double high, double u, out PointD feet)
    {
        feet = PointD.Zero;
        RectD? caret = p.Caret, box = p.Box;
        // A box the size of a caret is the caret (Chromium reports the caret as the focus).
        if (caret == null && box != null && box.Value.W <= 4 * u && box.Value.H <= 3 * high) { caret = box; box = null; }
        // A one-line field is low enough to stand on.
        bool field = box != null && box.Value.H < high;
        if (caret == null && !field) return false;

        double m = 8 * u, half = reach / 2, x, y;
        if (field)
        {
            RectD b = box.Value;
            // On top of the field, or under it when there is no room above.
            y = b.Top - high >= work.Top ? b.Top : b.Bottom + high;
        }
        else
        {
            RectD c = caret.Value;
            // Below the caret's line, or above it near the bottom of the screen.
            y = c.Bottom + m + high <= work.Bottom ? c.Bottom + m + high : c.Top - m;
        }
        if (caret != null)
        {
            // Past the caret, or before it when that would leave the screen.
            x = caret.Value.Right + m + half;
            if (x + half > work.Right) x = caret.Value.Left - m - half;
        }
        else x = box.Value.MidX;
        x = Math.Max(work.Left + half, Math.Min(work.Right - half, x));
        y = Math.Max(work.Top + high, Math.Min(work.Bottom, y));
        feet = new PointD(x, y);
        return true;
    }

    static TypingPlace Lookup()
    {
#if WINDOWS
        return Automation();
#else
        // UI Automation is Windows only, so elsewhere nothing is found.
        return null;
#endif
    }

#if WINDOWS
    // The focused element's bounds, and the caret from its text selection.
    static TypingPlace Automation()
    {
        AutomationElement focus = AutomationElement.FocusedElement;
        if (focus == null || focus.Current.ProcessId == Process.GetCurrentProcess().Id) return null;
        var place = new TypingPlace { Box = Valid(focus.Current.BoundingRectangle, false) };
        object pattern;
        if (focus.TryGetCurrentPattern(TextPattern.Pattern, out pattern))
        {
            TextPatternRange[] selection = ((TextPattern)pattern).GetSelection();
            if (selection.Length > 0)
            {
                TextPatternRange range = selection[selection.Length - 1];
                System.Windows.Rect[] rects = range.GetBoundingRectangles();
                if (rects.Length > 0)
                {
                    // The caret sits at the end of the selection.
                    System.Windows.Rect last = rects[rects.Length - 1];
                    place.Caret = Valid(new System.Windows.Rect(last.Right, last.Top, 1, last.Height), true);
                }
                else
                {
                    // An empty selection has no rectangles: the caret is the left edge of the
                    // character after it.
                    range = range.Clone();
                    range.ExpandToEnclosingUnit(TextUnit.Character);
                    rects = range.GetBoundingRectangles();
                    if (rects.Length > 0)
                        place.Caret = Valid(new System.Windows.Rect(rects[0].Left, rects[0].Top, 1, rects[0].Height), true);
                }
            }
        }
        return place.Box != null || place.Caret != null ? place : null;
    }
#endif
}
