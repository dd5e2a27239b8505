using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

// One monitor, in physical screen px.
internal sealed class Display
{
    /// <summary>The whole monitor.</summary>
    public readonly RectD Bounds;
    /// <summary>The monitor minus the taskbar and docked bars.</summary>
    public readonly RectD Work;
    /// <summary>The monitor's DPI / 96: the multiplier for every size drawn on it.</summary>
    public readonly double Scale;
    public readonly bool Primary;

    Display(RectD bounds, RectD work, double scale, bool primary)
    {
        Bounds = bounds; Work = work; Scale = scale; Primary = primary;
    }

    /// <summary>Every monitor, read afresh; never null.</summary>
    public static List<Display> All()
    {
        var list = new List<Display>();
        Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate(IntPtr monitor, IntPtr dc, IntPtr rect, IntPtr lp)
        {
            var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO)) };
            if (!Native.GetMonitorInfo(monitor, ref info)) return true;
            list.Add(new Display(Rect(info.rcMonitor), Rect(info.rcWork), ScaleOf(monitor),
                                 (info.dwFlags & Native.MONITORINFOF_PRIMARY) != 0));
            return true;
        }, IntPtr.Zero);
        return list;
    }

    static RectD Rect(Native.RECT r) { return new RectD(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top); }

    static double ScaleOf(IntPtr monitor)
    {
        try
        {
            uint x, y;
            // MDT_EFFECTIVE_DPI
            if (Native.GetDpiForMonitor(monitor, 0, out x, out y) == 0 && x > 0) return x / 96.0;
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        // Before Windows 8.1 every monitor shares the system DPI.
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96.0;
    }
}
