using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

// The pet's hidden top-level window: it owns the pet's menu (the pet window itself never
// activates, so it cannot), and it hears when the display turns off or on.
internal sealed class MenuHost : NativeWindow
{
    // GUID_CONSOLE_DISPLAY_STATE: data 0 = off, 1 = on, 2 = dimmed.
    static readonly Guid DisplayState = new Guid("6fe69556-704a-47a0-8f24-c28d936fda47");
    readonly PetController owner;

    public MenuHost(PetController owner)
    {
        this.owner = owner;
        var create = new CreateParams();
        // Not "Desktop Pets": the manager finds its own window by that title.
        create.Caption = "Desktop pet menu";
        CreateHandle(create);
        Guid setting = DisplayState;
        Native.RegisterPowerSettingNotification(Handle, ref setting, 0); // DEVICE_NOTIFY_WINDOW_HANDLE
    }

    protected override void WndProc(ref Message m)
    {
        // WM_POWERBROADCAST with PBT_POWERSETTINGCHANGE
        if (m.Msg == 0x0218 && m.WParam.ToInt64() == 0x8013 && m.LParam != IntPtr.Zero)
        {
            var s = (Native.POWERBROADCAST_SETTING)Marshal.PtrToStructure(m.LParam, typeof(Native.POWERBROADCAST_SETTING));
            if (s.PowerSetting == DisplayState) owner.SetDisplayOff(s.Data == 0);
        }
        base.WndProc(ref m);
    }
}

// A popup menu built item by item, shown modally; Track returns the picked item's action.
internal sealed class PopupMenu : IDisposable
{
    readonly ContextMenuStrip strip;      // only on the root
    readonly ToolStripItemCollection items;
    readonly PopupMenu root;
    Action picked;

    public PopupMenu()
    {
        strip = new ContextMenuStrip();
        items = strip.Items;
        root = this;
    }

    PopupMenu(PopupMenu root, ToolStripItemCollection items) { this.root = root; this.items = items; }

    /// <summary>An item; a null action greys it out.</summary>
    public void Item(string text, Action action, bool check)
    {
        var item = new ToolStripMenuItem(Escape(text)) { Enabled = action != null, Checked = check };
        if (action != null) item.Click += delegate { root.picked = action; };
        items.Add(item);
    }

    /// <summary>Appends a submenu and returns the builder for its items.</summary>
    public PopupMenu Sub(string text)
    {
        var item = new ToolStripMenuItem(Escape(text));
        items.Add(item);
        return new PopupMenu(root, item.DropDownItems);
    }

    public void Separator() { items.Add(new ToolStripSeparator()); }

    /// <summary>Shows the menu at a screen point until it closes; the picked action, or null.</summary>
    public Action Track(IntPtr owner, PointD at)
    {
        bool open = true;
        strip.Closed += delegate { open = false; };
        // A popup closes on an outside click only while its owner is in the foreground.
        Native.SetForegroundWindow(owner);
        // Mono's tray icon still holds the mouse while its MouseUp handler (this menu) runs, so
        // every click would go back to the icon: it lets go here. .NET has no XplatUI.
        var grab = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")?.GetMethod("GrabInfo", BindingFlags.NonPublic | BindingFlags.Static);
        if (grab != null)
        {
            var info = new object[3];
            grab.Invoke(null, info);
            var holder = Control.FromHandle((IntPtr)info[0]);
            if (holder != null) holder.Capture = false;
        }
        strip.Show(new Point((int)Math.Round(at.X), (int)Math.Round(at.Y)));
        bool wasDown = (Buttons() & 0x8000) != 0;
        while (open && strip.Visible)
        {
            Application.DoEvents();
            Thread.Sleep(10);
            // A fresh press outside every open level closes it, even where the system does not;
            // the low bit catches a click too short to be seen down.
            int state = Buttons();
            bool down = (state & 0x8000) != 0;
            if ((down && !wasDown) || (state & 1) != 0)
            {
                PointD p = Native.CursorPosition();
                if (!Over(strip, new Point((int)p.X, (int)p.Y))) strip.Close();
            }
            wasDown = down;
        }
        // Lets a click that closed the menu finish running its handler.
        Application.DoEvents();
        // Mono can leave a closed menu holding the keyboard; the message loop then throws on the
        // next press on any window that is not a Control (the pet's). .NET has no such property.
        var capture = typeof(Application).GetProperty("KeyboardCapture", BindingFlags.NonPublic | BindingFlags.Static);
        if (capture != null) capture.SetValue(null, null);
        return picked;
    }

    public void Dispose()
    {
        // Disposes the items and their submenus too.
        if (strip != null) strip.Dispose();
    }

    // Without escaping, "&" would mark the next letter as the access key.
    static string Escape(string text) { return text.Replace("&", "&&"); }

    static int Buttons()
    {
        // VK_LBUTTON, VK_RBUTTON, VK_MBUTTON; the high bit means down now, the low one pressed
        // since the last query.
        return Native.GetAsyncKeyState(1) | Native.GetAsyncKeyState(2) | Native.GetAsyncKeyState(4);
    }

    static bool Over(ToolStripDropDown menu, Point p)
    {
        if (menu.Visible && menu.Bounds.Contains(p)) return true;
        foreach (ToolStripItem item in menu.Items)
        {
            var sub = item as ToolStripMenuItem;
            if (sub != null && sub.HasDropDownItems && sub.DropDown.Visible && Over(sub.DropDown, p)) return true;
        }
        return false;
    }
}
