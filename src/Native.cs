/*
 * Declares the Win32 functions the pet calls in user32, gdi32, kernel32, dwmapi, shell32 and
 * shcore, along with the sequential-layout structs they marshal and the flag values they take. The
 * helpers at the end wrap calls that need a struct size, a buffer, a handle or a result check.
 * Instead of throwing, they turn a failed call into a plain result such as (0,0), 0, false, null
 * or "", or, in WindowBounds, into a second call. Helpers that open a process handle close it in a
 * finally block, so the handle is released even when the query fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// The Win32 calls the pet makes, with the structs and constants they take,
// plus small helpers that wrap the calls needing more than one step.
internal static class Native
{
    // ---- Structs --------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        /// <summary>
        /// With LayoutKind.Sequential the native side reads fields by position, so in every struct
        /// here the field order and widths must match the Win32 definition.
        /// </summary>
        public int X, Y;
        public POINT(int x, int y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE
    {
        public int cx, cy;
        public SIZE(int cx, int cy) { this.cx = cx; this.cy = cy; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// These are edges, not a size: Left 10 and Right 110 mean a width of 100.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BLENDFUNCTION
    {
        public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
    }

    // 40 bytes. It stands in for a whole BITMAPINFO, which is enough for 32-bpp BI_RGB.
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        /// <summary>
        /// Win32 reads biSize to learn which header version follows, so it has to hold 40, the size
        /// of this struct.
        /// </summary>
        public int biSize;
        public int biWidth, biHeight;
        public short biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTDEVICE
    {
        public ushort UsagePage, Usage;
        public uint Flags;
        /// <summary>
        /// Target is pointer-sized, so the struct is 12 bytes in a 32-bit process and 16 in a
        /// 64-bit one, and the size passed to RegisterRawInputDevices has to be measured, not
        /// fixed.
        /// </summary>
        public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// GetMonitorInfo reads cbSize to decide what to fill, so it must hold 40, this struct's
        /// size, before the call; rcWork is the monitor area minus taskbars and docked bars.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
    }

    // What WM_POWERBROADCAST's lParam points at for PBT_POWERSETTINGCHANGE; Data is a DWORD for
    // the settings used here.
    [StructLayout(LayoutKind.Sequential)]
    public struct POWERBROADCAST_SETTING
    {
        public Guid PowerSetting;
        public uint DataLength;
        /// <summary>
        /// Data sits after the 16-byte Guid and DataLength, at byte 20, where Windows puts the
        /// first bytes of the setting's value.
        /// </summary>
        public uint Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO
    {
        /// <summary>
        /// These are two uints, which is why SecondsSinceAnyInput sets cbSize to 8.
        /// </summary>
        public uint cbSize, dwTime;
    }

    /// <summary>
    /// The callback returns true to keep enumerating and false to stop early; it runs on the
    /// calling thread during the enumerating call.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    public delegate bool MonitorEnumProc(IntPtr monitor, IntPtr dc, IntPtr rect, IntPtr lParam);

    // ---- Constants ------------------------------------------------------

    public static readonly IntPtr HWND_TOPMOST = (IntPtr)(-1);
    /// <summary>
    /// Used as a parent, this makes a message-only window, which receives messages but is never
    /// shown or enumerated.
    /// </summary>
    public static readonly IntPtr HWND_MESSAGE = (IntPtr)(-3);

    /// <summary>
    /// The flags combine with OR: SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE, 0x13, changes only the
    /// z-order and does not take focus.
    /// </summary>
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4,
                      SWP_NOACTIVATE = 0x10, SWP_NOOWNERZORDER = 0x200;
    /// <summary>
    /// Passed to GetWindow, this gives the window just above in z-order.
    /// </summary>
    public const uint GW_HWNDPREV = 3;
    public const int SM_CXDOUBLECLK = 36, SM_CYDOUBLECLK = 37;
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const int WM_INPUT = 0x00FF;
    /// <summary>
    /// This is the cmd for GetRawInputData that asks for the whole RAWINPUT record, header and
    /// device data.
    /// </summary>
    public const uint RID_INPUT = 0x10000003;
    public const uint RIM_TYPEMOUSE = 0, RIM_TYPEKEYBOARD = 1;
    /// <summary>
    /// This bit is set in a keyboard record's flags when the key is released and is clear when it
    /// is pressed.
    /// </summary>
    public const ushort RI_KEY_BREAK = 0x0001;
    /// <summary>
    /// These bits are in a mouse record's button flags; when one is set, the button data holds the
    /// signed wheel delta.
    /// </summary>
    public const ushort RI_MOUSE_WHEEL = 0x0400, RI_MOUSE_HWHEEL = 0x0800;
    /// <summary>
    /// This bit is set in MONITORINFO.dwFlags for the primary monitor.
    /// </summary>
    public const uint MONITORINFOF_PRIMARY = 1;

    // ---- user32 ---------------------------------------------------------

    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool GetLayeredWindowAttributes(IntPtr hwnd, out uint key, out byte alpha, out uint flags);
    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] public static extern uint GetDoubleClickTime();
    [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("user32.dll")] public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dcDst, ref POINT ptDst, ref SIZE size,
        IntPtr dcSrc, ref POINT ptSrc, uint key, ref BLENDFUNCTION blend, uint flags);
    [DllImport("user32.dll")] public static extern IntPtr SetCapture(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern IntPtr GetCapture();
    [DllImport("user32.dll")] public static extern bool ReleaseCapture();
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read why registration failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);
    /// <summary>
    /// Called with data IntPtr.Zero, it only stores the needed byte count in size; headerSize is
    /// the size of RAWINPUTHEADER.
    /// </summary>
    [DllImport("user32.dll")] public static extern uint GetRawInputData(IntPtr hRawInput, uint cmd, IntPtr data, ref uint size, uint headerSize);
    [DllImport("user32.dll")] public static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumProc cb, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] public static extern IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid setting, int flags);

    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
    /// <summary>
    /// A bool out parameter marshals as a 4-byte Win32 BOOL, the type this setting writes.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")] static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    /// <summary>
    /// The StringBuilder's capacity is the buffer, and max tells Windows how many characters it may
    /// write.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    // ---- gdi32 ----------------------------------------------------------

    [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
    /// <summary>
    /// The bitmap owns the pixel memory whose address comes back in bits; that memory lives until
    /// DeleteObject is called on the returned handle.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
    /// <summary>
    /// Returns the object that was selected before, so it can be selected back before the DC is
    /// deleted.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);

    // ---- kernel32 -------------------------------------------------------

    [DllImport("kernel32.dll", SetLastError = true)] public static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    /// <summary>
    /// Each time comes back as a FILETIME read as a long in 100-nanosecond units: a point in time
    /// for creation and exit, a duration for kernel and user time.
    /// </summary>
    [DllImport("kernel32.dll")] public static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll")] static extern uint GetTickCount();
    /// <summary>
    /// size goes in as the buffer's capacity in characters and comes back as the length written.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    static extern bool QueryFullProcessImageName(IntPtr h, uint flags, StringBuilder path, ref uint size);
    [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(IntPtr h, out uint code);

    // ---- dwmapi, shell32, shcore -----------------------------------------

    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);
    /// <summary>
    /// This second overload serves attributes that return a RECT; the size argument tells DWM how
    /// much the out value can hold.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);
    /// <summary>
    /// Returns an HRESULT, 0 on success.
    /// </summary>
    [DllImport("shell32.dll")] static extern int SHQueryUserNotificationState(out int state);
    // Windows 8.1 and later.
    [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

    // ---- Helpers --------------------------------------------------------

    /// <summary>The pointer in physical screen px; (0,0) if it cannot be read.</summary>
    public static PointD CursorPosition()
    {
        POINT p;
        // A failed read cannot be told apart from the pointer really being at (0,0).
        return GetCursorPos(out p) ? new PointD(p.X, p.Y) : new PointD(0, 0);
    }

    /// <summary>Seconds since the last input in the session, from any device and any app.</summary>
    public static double SecondsSinceAnyInput()
    {
        // cbSize must equal the struct's size, 8, or the call fails.
        var info = new LASTINPUTINFO { cbSize = 8 };
        // A failed call reports 0 seconds, as if input had just happened. Across a wrap, a tick
        // count of 5 against a dwTime of 4294967291 still gives 10 ms, so 0.01 s.
        if (!GetLastInputInfo(ref info)) return 0;
        // Both are tick counts that wrap after 49.7 days, so the unchecked difference is right.
        return unchecked(GetTickCount() - info.dwTime) / 1000.0;
    }

    /// <summary>True when Windows animations are turned off.</summary>
    public static bool ReduceMotion()
    {
        // animate is read only when the call succeeds, so a failed call counts as animations on.
        bool animate;
        // SPI_GETCLIENTAREAANIMATION
        return SystemParametersInfo(0x1042, 0, out animate, 0) && !animate;
    }

    /// <summary>True for cloaked windows: on another virtual desktop, or a suspended store app.</summary>
    public static bool IsCloaked(IntPtr hwnd)
    {
        // A failed DWM call counts as not cloaked.
        int cloaked;
        // DWMWA_CLOAKED
        return DwmGetWindowAttribute(hwnd, 14, out cloaked, 4) == 0 && cloaked != 0;
    }

    /// <summary>The window's visible frame, without the invisible resize borders.</summary>
    public static RectD WindowBounds(IntPtr hwnd)
    {
        // A nonzero HRESULT means DWM gave no frame, and GetWindowRect then fills the same RECT,
        // invisible borders included.
        RECT r;
        // DWMWA_EXTENDED_FRAME_BOUNDS, falling back to the full window rectangle.
        if (DwmGetWindowAttribute(hwnd, 9, out r, Marshal.SizeOf(typeof(RECT))) != 0) GetWindowRect(hwnd, out r);
        // Edges become position and size: left 100 and right 500 give a width of 400.
        return new RectD(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    /// <summary>The full path of a process's executable, or null.</summary>
    public static string ProcessPath(uint pid)
    {
        // Limited query access is enough for the image name and the exit code, and Windows grants
        // it for more processes than full query access.
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var path = new StringBuilder(1024);
            // A path longer than the 1024-character buffer makes the call fail, and the result is
            // then null.
            uint size = (uint)path.Capacity;
            return QueryFullProcessImageName(h, 0, path, ref size) ? path.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>Whether the pid belongs to a running process.</summary>
    public static bool ProcessAlive(int pid)
    {
        // Any failure other than access denied, such as a pid with no process behind it, gives
        // false.
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
        // ERROR_ACCESS_DENIED: it exists, but belongs to someone we may not look at.
        if (h == IntPtr.Zero) return Marshal.GetLastWin32Error() == 5;
        try
        {
            // The result is true only when the exit-code query succeeds and reports the process as
            // not yet exited.
            uint code;
            // STILL_ACTIVE
            return GetExitCodeProcess(h, out code) && code == 259;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>The file name of the foreground window's executable ("Zoom.exe"), or null.</summary>
    public static string ForegroundExe()
    {
        IntPtr hwnd = GetForegroundWindow();
        // Without a foreground window there is nothing to look up, so the result is null.
        if (hwnd == IntPtr.Zero) return null;
        uint pid;
        GetWindowThreadProcessId(hwnd, out pid);
        // A pid of 0 means no owning process was found, so no handle is opened.
        string path = pid == 0 ? null : ProcessPath(pid);
        // Only the file name is kept, so a full path ending in \App\App.exe gives "App.exe".
        return path == null ? null : Path.GetFileName(path);
    }

    /// <summary>The raw QUERY_USER_NOTIFICATION_STATE (2 busy, 3 D3D full screen, 4 presentation, 5 normal, 6 quiet time), or 0.</summary>
    public static int NotificationState()
    {
        int state;
        // A failing HRESULT gives 0, which no real state uses, so callers can tell the two apart.
        return SHQueryUserNotificationState(out state) == 0 ? state : 0;
    }

    /// <summary>The window's class name, or "".</summary>
    public static string ClassName(IntPtr hwnd)
    {
        var name = new StringBuilder(256);
        // A 0 return means the call failed, and the result is then "".
        return GetClassName(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    // GWL_EXSTYLE is a 32-bit value, so GetWindowLongPtr is not needed.
    public static int GetExStyle(IntPtr hwnd) { return GetWindowLong(hwnd, -20); }
    /// <summary>
    /// The value replaces the whole extended style rather than changing single bits, so bits to
    /// keep must come from GetExStyle; the old value and any error are discarded.
    /// </summary>
    public static void SetExStyle(IntPtr hwnd, int style) { SetWindowLong(hwnd, -20, style); }
}
