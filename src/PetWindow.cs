/*
 * Draws the pet offscreen and shows it through a layered popup window. LayeredCanvas owns a 32-bit
 * top-down DIB selected into a memory DC, wraps those same pixels in a premultiplied-alpha Bitmap
 * for GDI+ drawing, and Present hands that DC to UpdateLayeredWindow at a screen position. Ensure
 * must run before drawing or presenting, and rebuilds only when the size changes. PetWindow never
 * takes focus, toggles click-through through its transparent extended style, and forwards mouse
 * input to its PetController.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Everything the pet draws, as one premultiplied DIB for UpdateLayeredWindow.
internal sealed class LayeredCanvas : IDisposable
{
    public int Width, Height;
    public Bitmap Bitmap;
    public Graphics Graphics;

    IntPtr memDC, dib, oldBitmap;

    public void Ensure(int w, int h)
    {
        // Zero or negative sizes clamp to 1, so the canvas is always at least 1x1.
        w = Math.Max(1, w); h = Math.Max(1, h);
        if (Bitmap != null && w == Width && h == Height) return;
        Dispose();
        IntPtr screen = Native.GetDC(IntPtr.Zero);
        memDC = Native.CreateCompatibleDC(screen);
        Native.ReleaseDC(IntPtr.Zero, screen);
        Native.BITMAPINFOHEADER bi = new Native.BITMAPINFOHEADER();
        bi.biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER));
        bi.biWidth = w;
        bi.biHeight = -h;               // top-down
        bi.biPlanes = 1;
        bi.biBitCount = 32;
        IntPtr bits;
        dib = Native.CreateDIBSection(memDC, ref bi, 0, out bits, IntPtr.Zero, 0);
        oldBitmap = Native.SelectObject(memDC, dib);
        Width = w; Height = h;
        // The Bitmap shares the DIB's memory (stride w * 4 for 32 bits per pixel), so GDI+ drawing
        // lands directly in the pixels memDC presents, already premultiplied as AlphaFormat 1
        // requires.
        Bitmap = new Bitmap(w, h, w * 4, PixelFormat.Format32bppPArgb, bits);
        Graphics = Graphics.FromImage(Bitmap);
    }

    public bool Present(IntPtr hwnd, int x, int y)
    {
        if (Bitmap == null) return false;
        // A synchronous flush makes sure pending GDI+ drawing has reached the DIB before
        // UpdateLayeredWindow reads it.
        Graphics.Flush(FlushIntention.Sync);
        Native.POINT point = new Native.POINT(x, y);
        Native.POINT from = new Native.POINT(0, 0);
        Native.SIZE size = new Native.SIZE(Width, Height);
        Native.BLENDFUNCTION blend = new Native.BLENDFUNCTION();
        // SourceConstantAlpha 255 leaves per-pixel alpha untouched, AlphaFormat 1 (AC_SRC_ALPHA)
        // uses that alpha, and the final flag 2 (ULW_ALPHA) asks for alpha blending.
        blend.BlendOp = 0; blend.BlendFlags = 0; blend.SourceConstantAlpha = 255; blend.AlphaFormat = 1;
        return Native.UpdateLayeredWindow(hwnd, IntPtr.Zero, ref point, ref size, memDC, ref from, 0, ref blend, 2);
    }

    public void Recreate()
    {
        // Dispose nulls Bitmap, so the following Ensure rebuilds every object even though the size
        // is unchanged.
        int w = Width, h = Height;
        Dispose();
        Ensure(w, h);
    }

    public void Dispose()
    {
        if (Graphics != null) Graphics.Dispose();
        if (Bitmap != null) Bitmap.Dispose();
        // The original bitmap is selected back before DeleteDC, so the DIB is no longer selected
        // into any DC when DeleteObject frees it.
        if (memDC != IntPtr.Zero) { Native.SelectObject(memDC, oldBitmap); Native.DeleteDC(memDC); }
        if (dib != IntPtr.Zero) Native.DeleteObject(dib);
        Graphics = null; Bitmap = null; memDC = dib = IntPtr.Zero;
    }
}

// One pet's window: a WS_EX_LAYERED ToolWindow, sized to what it draws.
internal sealed class PetWindow : NativeWindow
{
    public PetController Controller;
    /// <summary>
    /// Starts true to match the TRANSPARENT bit the constructor sets.
    /// </summary>
    bool clickThrough = true;

    public PetWindow()
    {
        CreateParams cp = new CreateParams();
        cp.Caption = "Desktop pet";
        cp.Style = unchecked((int)0x80000000);  // WS_POPUP: no border
        // TOPMOST + TRANSPARENT + TOOLWINDOW + NOACTIVATE + LAYERED
        cp.ExStyle = 0x00000008 | 0x00000020 | 0x00000080 | 0x08000000 | 0x00080000;
        cp.Width = 1; cp.Height = 1;
        CreateHandle(cp);
    }

    public void SetClickThrough(bool on)
    {
        // An unchanged request returns early, so the window style is rewritten only on a real
        // change.
        if (on == clickThrough) return;
        clickThrough = on;
        int ex = Native.GetExStyle(Handle);
        Native.SetExStyle(Handle, on ? ex | 0x00000020 : ex & ~0x00000020);
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case 0x0021: // WM_MOUSEACTIVATE
                m.Result = (IntPtr)3; // MA_NOACTIVATE: never take focus
                return;
            case 0x0201: // WM_LBUTTONDOWN
            case 0x0203: // WM_LBUTTONDBLCLK, which Mono sends for the second press of a double click
                // Capture keeps mouse-move and button-up coming to this window even if the cursor
                // leaves it; moves only count as drags while captured.
                Native.SetCapture(Handle);
                if (Controller != null) Controller.MouseDown();
                return;
            case 0x0200: // WM_MOUSEMOVE
                if (Controller != null && Native.GetCapture() == Handle) Controller.MouseDragged();
                return;
            case 0x0202: // WM_LBUTTONUP
                if (Controller != null) Controller.MouseUp();
                if (Native.GetCapture() == Handle) Native.ReleaseCapture();
                return;
            case 0x0205: // WM_RBUTTONUP
                if (Controller != null) Controller.ShowContextMenu();
                return;
            case 0x0215: // WM_CAPTURECHANGED
                // Uses break rather than return, so default processing still runs after the
                // controller hears capture was lost.
                if (Controller != null) Controller.CaptureLost();
                break;
            case 0x02E0: // WM_DPICHANGED
                if (Log.Debug) Log.Write(String.Format("WM_DPICHANGED {0}", (long)m.WParam & 0xFFFF));
                break;
        }
        base.WndProc(ref m);
    }
}
