/*
 * Runs the built wp_pet.exe under mono as a separate process on a freshly made pet, and checks it
 * through pet.log, the settings store and pet_wp commands sent with Kit.Run. WithPet prepares
 * settings, deletes the old log, starts the process and waits for its start line, and in its
 * finally block kills the process if it is still running. Send runs a command and then waits until
 * the pet has emptied the request file, so the next command does not overwrite one the pet has not
 * taken yet. WaitLog searches the log from an optional character offset, so a message can be
 * awaited after an earlier line. The last test drives BehaviorEngine directly, with no process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>The pet (wp_pet with no arguments) as a process under the test's X display, driven
/// as pet_wp drives it, and read back through pet.log and its settings.</summary>
public class PetTests
{
    /// <summary>
    /// Climbs five folders up from the test output folder to reach bin/Debug/net48, so moving the
    /// test project or building another configuration breaks this path.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "..", "..", "..", "..", "..", "bin", "Debug", "net48", "wp_pet.exe"));
    /// <summary>
    /// Evaluated on each use, so it follows Store.PetDir for whichever pet was made last.
    /// </summary>
    static string LogFile => Path.Combine(Store.PetDir, "pet.log");

    /// <summary>Starts the pet on a fresh pet of its own and runs the test against it.</summary>
    static void WithPet(string id, Action<Process> test)
    {
        Kit.NewPet(id);
        Store.Write("1", "debug");                                        // modes and speech are logged
        Store.Write("0", "agents");                                       // no other AI app takes the stage
        // Points library_url at a fixed local address, so the pet's library requests stay on this
        // machine.
        Store.Write("http://127.0.0.1:9/pets/library.json", "library_url");
        // With no stored position, the pet starts at its default place and not where an earlier
        // test left it.
        Store.Clear("position");
        // Without this delete, WaitLog could match the start line written by an earlier run.
        File.Delete(LogFile);
        // The path is quoted because it may contain spaces. The process is started directly, so
        // pet.Id is the id the pet writes into the pid setting, which the first test checks.
        var pet = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false });
        try
        {
            // The start line names the pet id, which confirms that the right pet loaded before any
            // command is sent.
            WaitLog("wp_pet started (Pet " + id + ")");
            test(pet);
        }
        finally
        {
            if (!pet.HasExited) pet.Kill();
            // Bounded so a pet that ignores the kill cannot hang the test run.
            pet.WaitForExit(5000);
        }
    }

    /// <summary>
    /// Re-reads the whole log every 50 ms until text occurs at or after character offset from, and
    /// fails after ms milliseconds with the full log in the message.
    /// </summary>
    static void WaitLog(string text, int ms = 15000, int from = 0)
    {
        var clock = Stopwatch.StartNew();
        // The existence check comes first because the log only appears once the pet writes to it.
        while (!(File.Exists(LogFile) && ReadLog().IndexOf(text, from, StringComparison.Ordinal) >= 0))
        {
            Assert.True(clock.ElapsedMilliseconds < ms, "pet.log never said: " + text + "\n" + (File.Exists(LogFile) ? ReadLog() : ""));
            Thread.Sleep(50);
        }
    }

    static string ReadLog()
    {
        // Sharing ReadWrite and Delete lets this read succeed while the pet holds the log open for
        // writing, and does not block the next test's delete.
        using (var s = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            return new StreamReader(s).ReadToEnd();
    }

    static void Send(params string[] args)
    {
        Kit.Result r = Kit.Run(args);
        Assert.True(r.Code == 0, string.Join(" ", args) + ": " + r.Out + r.Err);
        // The pet empties the request file once it has taken the request.
        var clock = Stopwatch.StartNew();
        // The wait ends when the file is missing, empty, or after 5 s. A timeout does not fail
        // here; the following assertions do.
        while (File.Exists(Store.RequestFile) && new FileInfo(Store.RequestFile).Length > 0 && clock.ElapsedMilliseconds < 5000)
            Thread.Sleep(50);
    }

    [Fact]
    public void PetRunsAndAnswersStatusSayPlaySleepWakeAndQuit()
    {
        WithPet("pt", pet =>
        {
            Assert.Equal(pet.Id.ToString(), Store.Read("pid"));
            Assert.Contains("ON (PID " + pet.Id + ")", Kit.Run("status").Out);
            foreach (string kind in new[] { "reply", "thought", "catchphrase", "welcome" })
            {
                Send("say", kind, "line for " + kind);
                // Each spoken line is logged as "says (Kind): text", so waiting for "): " plus the
                // text matches every kind.
                WaitLog("): line for " + kind);
            }
            Assert.Contains("says (Catchphrase): line for catchphrase", ReadLog());
            Send("say", "reply");                                         // a line of its own
            // With no text given the pet picks its own line, so only the prefix is awaited.
            WaitLog("says (Reply): ", 3000);
            Send("play", "jump");
            WaitLog("mode → manual(jump)");
            Send("sleep");
            WaitLog("mode → loop(sleep)");
            // Offset of the latest sleep entry, so the idle entry awaited next must come after it.
            int asleep = ReadLog().LastIndexOf("mode → loop(sleep)");
            Send("wake");                                                 // this pet has no wake row
            WaitLog("mode → loop(idle)", from: asleep);
            Send("quit");
            Assert.True(pet.WaitForExit(5000), "the pet did not end on quit");
            Assert.Null(Store.Read("pid"));                               // removed by the pet itself, not a kill
            Assert.Contains("OFF", Kit.Run("status").Out);
        });
    }

    [Fact]
    public void OffOnToggleResetAndWanderNowReachThePet()
    {
        WithPet("pu", pet =>
        {
            Send("off");
            Assert.Equal("0", Store.Read("enabled"));
            // Gives the pet time to hide its window before status is expected to report HIDDEN.
            Thread.Sleep(1500);
            Assert.Contains("HIDDEN (PID " + pet.Id + ")", Kit.Run("status").Out);
            Send("on");
            Assert.Equal("1", Store.Read("enabled"));
            Send("toggle");
            Assert.Equal("0", Store.Read("enabled"));
            Send("toggle");
            Assert.Equal("1", Store.Read("enabled"));
            Assert.False(pet.HasExited);
            Store.Write("100,100", "position");
            Send("reset");
            Assert.Null(Store.Read("position"));
            Send("wander", "now");
            // The wander request is expected to start a walk at once, and no request may be logged
            // as unknown.
            WaitLog("walk from");
            Assert.DoesNotContain("Unknown request", ReadLog());
        });
    }

    /// <summary>Whether another process's window floats shown above the rest: the pet's.</summary>
    static bool PetShown()
    {
        bool shown = false;
        // Checks every top-level window and ORs the results. The callback returns true so
        // enumeration continues past the first match.
        Native.EnumWindows((h, _) => { shown |= Native.IsWindowVisible(h) && (Native.GetExStyle(h) & 8) != 0; return true; }, IntPtr.Zero);
        return shown;
    }

    [Fact]
    public void APetHidesOverAFocusedFullScreenWindowOnlyWithFullscreenOff()
    {
        WithPet("pf", pet =>
        {
            var screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            IntPtr dpy = StubTests.XOpenDisplay(IntPtr.Zero);
            try
            {
                IntPtr root = StubTests.XDefaultRootWindow(dpy);
                // Sized from the primary screen so this window covers it entirely.
                IntPtr full = StubTests.XCreateSimpleWindow(dpy, root, 0, 0, (uint)screen.Width, (uint)screen.Height, 0, UIntPtr.Zero, UIntPtr.Zero);
                IntPtr normal = StubTests.XCreateSimpleWindow(dpy, root, 100, 100, 300, 200, 0, UIntPtr.Zero, UIntPtr.Zero);
                StubTests.XMapWindow(dpy, full);
                StubTests.XMapWindow(dpy, normal);
                // Flushes the create and map requests so the windows exist before the pet is told
                // anything.
                StubTests.XSync(dpy, false);
                Send("on");                                                // other tests leave the pet off
                Send("fullscreen", "on");                                  // and full screen off
                Assert.True(WindowTests.Pump(PetShown, 5000), "the pet never showed");

                Send("fullscreen", "off");
                Assert.True(Native.SetForegroundWindow(full));
                // With fullscreen off, focusing the full-screen window should hide the pet within
                // 8 s.
                Assert.True(WindowTests.Pump(() => !PetShown(), 8000), "the pet stayed over a full-screen window");
                Native.SetForegroundWindow(normal);
                Assert.True(WindowTests.Pump(PetShown, 8000), "the pet did not come back over a normal window");

                Send("fullscreen", "on");
                Native.SetForegroundWindow(full);
                // There is no event to wait for when the pet must stay shown, so the test waits a
                // fixed 5 s and then checks once.
                Thread.Sleep(5000);
                Assert.True(PetShown(), "the pet hid over a full-screen window with fullscreen on");
            }
            finally { StubTests.XCloseDisplay(dpy); }
        });
    }

    [Fact]
    public void AHiddenPetWithoutATrayIconEndsAtStart()
    {
        // Written before WithPet starts the process, so the pet reads them at start; the finally
        // block clears them so later tests get defaults.
        Store.Write("0", "enabled");
        Store.Write("0", "menubar");
        try
        {
            // The test body only waits up to 10 s for the process to end on its own.
            WithPet("pv", pet => Assert.True(pet.WaitForExit(10000), "a hidden pet with no tray icon kept running"));
            Assert.Contains("Pet hidden and tray icon off — exiting.", ReadLog());
        }
        finally { Store.Clear("enabled"); Store.Clear("menubar"); }
    }

    [Fact]
    public void ADoubleClickPlaysItsReactionOverTheFirstClicks()
    {
        // Every one-shot lasts 1 s and fidgets are off, so no random animation competes with the
        // clicks.
        var e = new BehaviorEngine { OneShotDuration = t => 1.0 };
        e.Bound.UnionWith(new[] { Trigger.Idle, Trigger.Click, Trigger.DoubleClick });
        e.Config.FidgetEnabled = false;
        // Two clicks 0.3 s apart. At time 10.4 the engine must return the double-click one-shot,
        // not a reaction to the earlier click.
        e.Click(false, 10);                       // the first press and release of a double click
        e.Click(true, 10.3);
        // The key, mouse and scroll idle times are large and AnyIdle is small, so the sample
        // describes a user who has just acted.
        var s = new InputSample { Now = 10.4, KeyIdle = 99, MouseIdle = 99, ScrollIdle = 99, AnyIdle = 0.1 };
        Assert.Equal(PetMode.Once(Trigger.DoubleClick), e.Update(s));
    }
}
