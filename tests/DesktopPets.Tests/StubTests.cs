using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>wp_pet agents and ledges, which see processes and X windows through the Win32
/// stand-in (stubs/win32).</summary>
public class StubTests
{
    static string Line(string output, string agent) =>
        output.Split('\n').FirstOrDefault(l => l.Contains(" " + agent + " ")) ?? "(no " + agent + " line)\n" + output;

    [Fact]
    public void AgentsListsABusyLookalikeWithItsCpuAndNothingWhenIdle()
    {
        // An agent of the test's own in agents.txt, as a user adds one, so no other process
        // on the machine can make it look busy.
        string exe = Path.Combine(Kit.TempDir(), "lookalike-agent");
        string profiles = Path.Combine(Store.PetDir, "agents.txt");
        File.WriteAllText(profiles, "Lookalike | | /lookalike-agent | 8\n");
        try
        {
            string idle = Line(Kit.Tool("agents").Out, "Lookalike");
            Assert.Contains("○ Lookalike", idle);

            // A shell copied (mode and all) under the agent's executable name, spinning.
            File.Copy("/bin/sh", exe);
            var busy = Process.Start(new ProcessStartInfo(exe, "-c \"while :; do :; done\"") { UseShellExecute = false });
            try
            {
                // Until its exec, the child is still a forked mono.
                for (int i = 0; i < 50 && Native.ProcessPath((uint)busy.Id) != exe; i++) System.Threading.Thread.Sleep(20);
                var r = Kit.Tool("agents");
                string line = Line(r.Out, "Lookalike");
                Assert.True(line.Contains("● Lookalike"), line);
                Assert.True(int.Parse(Regex.Match(line, @"cpu:\s*(\d+)%").Groups[1].Value) >= 8, line);
                Assert.Contains("At least one agent is working.", r.Out);
            }
            finally { busy.Kill(); busy.WaitForExit(); }
        }
        finally { File.Delete(profiles); }
    }

    [DllImport("libX11.so.6")] internal static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] internal static extern IntPtr XDefaultRootWindow(IntPtr dpy);
    [DllImport("libX11.so.6")] internal static extern IntPtr XCreateSimpleWindow(IntPtr dpy, IntPtr parent, int x, int y, uint w, uint h, uint border, UIntPtr fg, UIntPtr bg);
    [DllImport("libX11.so.6")] internal static extern int XMapWindow(IntPtr dpy, IntPtr w);
    [DllImport("libX11.so.6")] internal static extern int XSync(IntPtr dpy, bool discard);
    [DllImport("libX11.so.6")] internal static extern int XCloseDisplay(IntPtr dpy);

    [Fact]
    public void LedgesListsTheTopOfAnOpenXWindow()
    {
        // Windows that other tests' processes leave for a moment may be listed too; this one is not yet.
        Assert.DoesNotContain("y 300, x 200–602", Kit.Tool("ledges").Out);
        // Another X client's 400×300 window at (200, 300) with a 1 px border.
        IntPtr dpy = XOpenDisplay(IntPtr.Zero);
        Assert.NotEqual(IntPtr.Zero, dpy);
        try
        {
            IntPtr w = XCreateSimpleWindow(dpy, XDefaultRootWindow(dpy), 200, 300, 400, 300, 1, UIntPtr.Zero, UIntPtr.Zero);
            XMapWindow(dpy, w);
            XSync(dpy, false);
            var r = Kit.Tool("ledges");
            Assert.Equal(0, r.Code);
            Assert.Contains($"window {w.ToInt64()}: y 300, x 200–602", r.Out);
        }
        finally { XCloseDisplay(dpy); }
    }
}
