/*
 * Drives the manager and setup windows on the test thread and checks what their clicks leave
 * behind: store keys, files, registry values and a log of opened paths and addresses. Each test
 * gets a fresh instance, whose constructor writes store keys and puts a folder first on PATH. That
 * folder holds a script named xdg-open that appends its arguments to a log, and Dispose restores
 * PATH. The helpers reach private fields and methods by name through reflection, and they pump
 * WinForms messages so that handlers, timers and Shown run. Answering closes each modal dialog
 * that a call opens, so a test never blocks on one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>The windows: the manager's pages, its header and links, and the setup, driven
/// through their controls (or the method a click calls) under Xvfb.</summary>
public sealed class WindowTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor changes PATH, so Dispose can put back the exact value the
    /// process had.
    /// </summary>
    readonly string path = Environment.GetEnvironmentVariable("PATH");
    /// <summary>
    /// The per-user startup key; RunValue reads its "wp_pet" value to tell whether setup registered
    /// the startup entry.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Static, so every test shares one log path, and the script lives in that same temporary
    /// folder.
    /// </summary>
    static readonly string xdgLog = Path.Combine(Kit.TempDir(), "xdg-open.log");

    /// <summary>
    /// Runs before each test, because xUnit makes a new instance of the class for every test.
    /// </summary>
    public WindowTests()
    {
        // No call leaves this machine; no greeting or unasked update check gets in the way.
        Store.Write("http://127.0.0.1:9/pets/library.json", "library_url");
        // Matches the version that the other tests expect, so only
        // FirstRunTourWhatsNewOncePerVersionAndLinks, which clears or lowers this key itself, gets
        // a greeting.
        Store.Write("1.4.0", "app_version_seen");
        Store.Write(DateTime.UtcNow.Ticks.ToString(), "update_checked");
        // "Open" logs what it was asked to open instead of opening it.
        string bin = Path.GetDirectoryName(xdgLog), fake = Path.Combine(bin, "xdg-open");
        // The script's folder is static, so it is written once per run and later tests reuse it.
        if (!File.Exists(fake))
        {
            // "$@" writes all arguments as one line per call, and the single-quoted log path keeps
            // the shell from splitting it.
            File.WriteAllText(fake, "#!/bin/sh\necho \"$@\" >> '" + xdgLog + "'\n");
            // File.WriteAllText gives no execute bit, so chmod is run and awaited before anything
            // can look the script up.
            Process.Start("chmod", "+x \"" + fake + "\"").WaitForExit();
        }
        // Putting the folder first makes a PATH lookup of xdg-open find the script before any
        // system copy.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        // The log is emptied per test, so each Contains check on it sees only this test's calls.
        File.WriteAllText(xdgLog, "");
    }

    /// <summary>
    /// Only PATH is restored; the script and the log stay for the next test.
    /// </summary>
    public void Dispose() { Environment.SetEnvironmentVariable("PATH", path); }

    // ---- helpers ----------------------------------------------------------------

    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Looks the field up on the runtime type, private members included; a wrong name gives a null
    /// FieldInfo and so a NullReferenceException, and a wrong T gives an InvalidCastException.
    /// </summary>
    static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any).GetValue(o);
    /// <summary>
    /// GetMethod by name alone throws AmbiguousMatchException on overloads, and exceptions thrown
    /// by the method arrive wrapped in TargetInvocationException.
    /// </summary>
    static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

    /// <summary>
    /// Polls done every 20 ms and runs pending messages in between, so handlers, timers and Shown
    /// can fire on this thread.
    /// </summary>
    internal static bool Pump(Func<bool> done, int ms = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        // Asks done once more at the end, so a result reached just at the deadline still counts;
        // callers assert on it, or ignore it when waiting is enough.
        return done();
    }

    /// <summary>
    /// Depth-first, parent before children, every descendant at any depth but never c itself.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));
    /// <summary>
    /// Control.Visible is false while any parent is hidden, so only a button the user could see
    /// matches; First fails the test when none does.
    /// </summary>
    static PillButton Button(Control root, string text) => All(root).OfType<PillButton>().First(b => b.Text == text && b.Visible);
    static string Read(string key) => Store.Read(key);

    /// <summary>Runs act while every modal dialog that opens is recorded (type and texts) and
    /// answered: message boxes with Yes, others with OK after their first text box gets fill.</summary>
    static List<string> Answering(Action act, string fill = null)
    {
        var seen = new List<string>();
        // Forms already open before act are never recorded or closed.
        var known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        using (var timer = new System.Windows.Forms.Timer { Interval = 150 })
        {
            // A WinForms timer ticks on the UI thread, including inside the message loop of a
            // ShowDialog that act is blocked in, which is how dialogs get answered.
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Skips hidden and non-modal forms, and any form already handled, so each
                    // dialog is recorded and answered once.
                    if (known.Contains(f) || !f.Modal || !f.Visible) continue;
                    known.Add(f);
                    var text = f.GetType().GetField("msgbox_text", Any);
                    // A form type that has a msgbox_text field is recorded with that field's
                    // value; any other form is recorded with the texts of all its controls joined
                    // by spaces.
                    seen.Add(f.GetType().Name + ": " + (text != null ? text.GetValue(f) : string.Join(" ", All(f).Select(c => c.Text))));
                    var box = All(f).OfType<TextBox>().FirstOrDefault();
                    // Fills only the first text box in depth-first order, and only when fill is
                    // given.
                    if (fill != null && box != null) box.Text = fill;
                    // Setting DialogResult on a modal form ends its ShowDialog; MessageBoxForm
                    // gets Yes and every other form gets OK.
                    f.DialogResult = f.GetType().Name == "MessageBoxForm" ? DialogResult.Yes : DialogResult.OK;
                }
            };
            timer.Start();
            // act runs inside the using, so the timer is disposed when act returns and cannot
            // touch dialogs from later steps.
            act();
        }
        return seen;
    }

    static void WithManager(Action<ManagerForm> test, params string[] items)
    {
        // The items reach the form as if passed on its command line, so a test can start it with
        // package files or links.
        var form = new ManagerForm(items.ToList());
        try
        {
            form.Show();
            // The catalog load (refused at once) and the startup items run after Shown.
            Pump(() => form.Visible && !Get<bool>(form, "catalogLoading"));
            test(form);
        }
        finally { form.Close(); form.Dispose(); Application.DoEvents(); }
    }

    /// <summary>
    /// Calls the private Reload with true, then pumps, so cards are rebuilt before they are looked
    /// up again.
    /// </summary>
    static void Reload(ManagerForm m) { Call(m, "Reload", true); Application.DoEvents(); }
    /// <summary>
    /// Matches a card by a label with that exact text or by its AccessibleName; First fails the
    /// test if neither exists.
    /// </summary>
    static Control Card(ManagerForm m, string name) => All(Get<Control>(m, "list")).OfType<CrewCard>().First(c => All(c).OfType<Label>().Any(l => l.Text == name) || c.AccessibleName == name);
    static string Toast(ManagerForm m) => Get<Control>(m, "toast").AccessibleName;

    /// <summary>pet_wp and the rest in InstallDir, where Setup.RunCli finds them from a test.</summary>
    static void EnsureInstalled()
    {
        // Installs only when pet_wp.exe is missing, so an install left by an earlier test is
        // reused.
        if (!File.Exists(Path.Combine(Setup.InstallDir, "pet_wp.exe"))) Setup.Install(false, false, delegate { });
    }

    /// <summary>
    /// Null when the key is missing or the value is not a string.
    /// </summary>
    static string RunValue() { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k == null ? null : k.GetValue("wp_pet") as string; }
    /// <summary>
    /// Reads the raw value without expanding variables, so the exact folder setup wrote can be
    /// found after splitting on ';'.
    /// </summary>
    static string UserPath() { using (var k = Registry.CurrentUser.OpenSubKey("Environment")) return k == null ? "" : (k.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string); }
    /// <summary>
    /// The label of the first button other than Cancel names what setup would do, such as Install,
    /// Reinstall or Update; the form is disposed without ever being shown.
    /// </summary>
    static string SetupButton() { using (var f = new SetupForm()) return All(f).OfType<PillButton>().First(b => b.Text != "Cancel").Text; }

    // ---- the setup ----------------------------------------------------------------

    [Fact]
    public void SetupInstallsForThisUserRepairsAndUninstallKeepingThePets()
    {
        // The test needs a machine with nothing installed.
        if (Setup.InstalledVersion != null) Setup.Remove();
        // Pets are moved aside so the install sees none, which is why start_when_ready is expected
        // to be "1"; the finally puts them back.
        string pets = Path.Combine(Store.PetDir, "pets"), aside = pets + ".aside";
        if (Directory.Exists(pets)) Directory.Move(pets, aside);
        var said = new List<string>();
        try
        {
            Assert.Equal("Install Desktop Pets", SetupButton());
            // said gathers every message setup reports; the last one must announce the finished
            // install.
            Setup.Install(true, true, said.Add);
            foreach (string name in new[] { "Desktop Pets.exe", "wp_pet.exe", "pet_wp.exe", "pet_wp.exe.config" })
                Assert.True(File.Exists(Path.Combine(Setup.InstallDir, name)), name);
            Assert.Equal("1.4.0", Setup.InstalledVersion);
            Assert.Equal("\"" + Path.Combine(Setup.InstallDir, "wp_pet.exe") + "\"", RunValue());
            Assert.Contains(Setup.InstallDir, UserPath().Split(';'));
            Assert.Equal("1", Read("start_when_ready"));   // no pets yet: the manager starts it later
            Assert.Equal("Desktop Pets is installed.", said.Last());
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\desktoppets\shell\open\command"))
                Assert.Equal("\"" + Setup.ManagerExe + "\" \"%1\"", k.GetValue(""));
        }
        finally { if (Directory.Exists(aside)) { if (Directory.Exists(pets)) Directory.Delete(pets, true); Directory.Move(aside, pets); } }

        // An installed pet is added now so that Remove, at the end, can be shown to leave it in
        // place.
        string kept = Kit.NewPet("keeper");
        Assert.Equal("Reinstall", SetupButton());
        using (var setup = new SetupForm())
        {
            setup.Show();
            // With every check box cleared, the reinstall must drop the Run entry, the PATH entry
            // and start_when_ready, as asserted below.
            foreach (var box in All(setup).OfType<AccentCheck>()) box.Checked = false;
            Button(setup, "Reinstall").PerformClick();
            // The test expects setup to ignore this close and still be visible right after it; it
            // then waits up to 30 s for the window to go.
            setup.Close();   // the close box while it installs: the window stays until it is done
            Assert.True(setup.Visible);
            Assert.True(Pump(() => !setup.Visible, 30000));
        }
        // The manager that setup starts is killed, so it outlives neither the test nor the checks
        // after it.
        Assert.True(Pump(() => Managers().Any(), 10000), "the manager did not open");
        foreach (var p in Managers()) try { p.Kill(); } catch { }
        Assert.Null(RunValue());
        Assert.DoesNotContain(Setup.InstallDir, UserPath().Split(';'));
        Assert.Null(Read("start_when_ready"));
        // With an older DisplayVersion under the Uninstall key, the setup button is expected to
        // offer "Update to 1.4.0".
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Desktop Pets"))
            k.SetValue("DisplayVersion", "1.3.9");
        Assert.Equal("Update to 1.4.0", SetupButton());

        // Remove must delete the install folder, the version and the protocol key, but leave the
        // pet made above.
        Setup.Remove();
        Assert.False(Directory.Exists(Setup.InstallDir));
        Assert.Null(Setup.InstalledVersion);
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\desktoppets"));
        Assert.True(File.Exists(Path.Combine(kept, "pet.json")));
    }

    [Fact]
    public void RunCliPassesQuotedArgumentsAndReturnsCodeAndOutput()
    {
        EnsureInstalled();
        // A space in the folder name and in the file name tests the quoting of each argument.
        string dir = Path.Combine(Kit.TempDir(), "with space");
        Directory.CreateDirectory(dir);
        File.Copy(Kit.CodexPng, Path.Combine(dir, "sheet one.png"));
        // Quotes, a backslash, an accented letter and an emoji must all come back unchanged as the
        // pet's display name.
        string name = "Mr \"Blob\" \\ é 🎉";
        // Key holds the exit code and Value the output text, which the assertion shows as its
        // message on failure.
        var made = Setup.RunCli("import", Path.Combine(dir, "sheet one.png"), "--id", "quoted", "--name", name);
        Assert.True(made.Key == 0, made.Value);
        Assert.Contains("Imported", made.Value);
        Assert.Equal(name, Pets.DisplayName("quoted"));
        // An unknown pet should give exit code 1 and output that names it.
        var bad = Setup.RunCli("use", "no-such-pet");
        Assert.Equal(1, bad.Key);
        Assert.Contains("no-such-pet", bad.Value);
    }

    [Fact]
    public void ApplyUpdateWaitsThenInstallsWithTheSameChoicesAndReopensTheManager()
    {
        // Installed without the startup entry (RunValue is expected to stay null below) but with
        // the PATH entry, so the update can be seen to keep these choices.
        Setup.Install(false, true, delegate { });
        string exe = Setup.ManagerExe;
        // An old write time lets the later year check prove that ApplyUpdate rewrote the manager
        // executable.
        File.SetLastWriteTimeUtc(exe, new DateTime(2020, 1, 1));
        // The id of a process that has already ended, so ApplyUpdate is not held up by a live
        // process.
        var ended = Process.Start("true");
        ended.WaitForExit();
        try
        {
            Setup.ApplyUpdate(ended.Id);
            Assert.True(File.GetLastWriteTimeUtc(exe).Year > 2020);
            Assert.Null(RunValue());
            Assert.Contains(Setup.InstallDir, UserPath().Split(';'));
            Assert.True(Pump(() => Managers().Any(), 10000), "the manager did not reopen");
        }
        finally { foreach (var p in Managers()) try { p.Kill(); } catch { } }
    }

    /// <summary>
    /// Scans the numeric folders under /proc and keeps processes whose cmdline contains the manager
    /// path; processes that exit during the scan are dropped by the catches, and ToList fixes the
    /// result at one moment.
    /// </summary>
    static IEnumerable<Process> Managers() =>
        Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(d => d.All(char.IsDigit)).Where(d =>
        {
            try { return File.ReadAllText("/proc/" + d + "/cmdline").Contains(Setup.ManagerExe); } catch { return false; }
        }).Select(d => { try { return Process.GetProcessById(int.Parse(d)); } catch { return null; } }).Where(p => p != null).ToList();

    // ---- My Pets ----------------------------------------------------------------

    [Fact]
    public void PackageCardsUseKeepUpdateShowAndRemove()
    {
        // The package is built from the installed crew pet, so its file exists before the manager
        // opens.
        Kit.NewPet("crew");
        var package = Packages.CreateFromInstalled("crew", "1.0", "Ann", "A crew pet");
        // Making other the active pet is what leaves crew with a Use button.
        Kit.NewPet("other");   // active, so the crew card offers Use
        WithManager(m =>
        {
            Button(Card(m, "Pet crew"), "Use").PerformClick();
            Assert.Equal("crew", Read("active"));
            Assert.Contains("is on your desktop", Toast(m));

            Reload(m);
            var keep = All(Card(m, "Pet crew")).OfType<ToggleSwitch>().First();
            // OnClick is called directly to flip the switch; turning it off is expected to delete
            // the pet's folder.
            Call(keep, "OnClick", EventArgs.Empty);
            Assert.False(Directory.Exists(PetPack.DirectoryFor("crew")));
            Reload(m);
            // The card has been rebuilt by Reload, so the switch is looked up again before it is
            // clicked back on.
            Call(All(Card(m, "Pet crew")).OfType<ToggleSwitch>().First(), "OnClick", EventArgs.Empty);
            Assert.True(Packages.IsEnabled(package));

            // A 2.0 package is written over the same file, so the card offers Update, which should
            // install that version.
            Packages.Create(PetPack.DirectoryFor("crew"), package.FilePath, "crew", "2.0", "Ann", null);
            Reload(m);
            Button(Card(m, "Pet crew"), "Update").PerformClick();
            Assert.Equal("2.0", Packages.Marker("crew").Version);

            Reload(m);
            var more = Button(Card(m, "Pet crew"), "\u2022\u2022\u2022");
            // The event key field is named ClickEvent or EventClick depending on the runtime, so
            // both names are tried.
            var key = typeof(Control).GetField("ClickEvent", Any) ?? typeof(Control).GetField("EventClick", Any);
            var click = ((System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component).GetProperty("Events", Any).GetValue(more))[key.GetValue(null)];
            // The menu the button opens is not a child control, so it is found among the fields of
            // its click handler's target.
            var menu = click.GetInvocationList().Select(d => d.Target).Select(t => t.GetType().GetFields(Any).Select(f => f.GetValue(t)).OfType<ContextMenuStrip>().FirstOrDefault()).First(x => x != null);
            menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Show in Folder").PerformClick();
            Assert.True(Pump(() => File.ReadAllText(xdgLog).Contains(Packages.Dir), 5000));

            // The removal asks for confirmation, which Answering answers Yes; the package file
            // must then be gone.
            var asked = Answering(() => Button(Card(m, "Pet crew"), "Remove").PerformClick());
            Assert.Contains(asked, a => a.Contains("Remove Pet crew?"));
            Assert.False(File.Exists(package.FilePath));
        });
    }

    [Fact]
    public void OwnPetCardsMakePackageRemoveAndLeaveTheEmptyState()
    {
        // All pets and package files are cleared first, so removing the one pet made here leaves
        // the empty state.
        foreach (string id in Pets.InstalledIDs()) Packages.RemovePet(id);
        foreach (string f in Directory.Exists(Packages.Dir) ? Directory.GetFiles(Packages.Dir) : new string[0]) File.Delete(f);
        Kit.NewPet("mine");
        WithManager(m =>
        {
            // The package dialog gets OK, and the follow-up message box gets Yes, which opens the
            // package folder.
            var made = Answering(() => Button(Card(m, "Pet mine"), "Make Package…").PerformClick());
            Assert.Contains(made, a => a.StartsWith("PackageDialog"));
            Assert.True(File.Exists(Path.Combine(Packages.Dir, "mine.petpkg")));
            Assert.True(Pump(() => File.ReadAllText(xdgLog).Contains(Packages.Dir), 5000));   // "show it in its folder?" yes

            // Both the package and the pet are deleted and the pet is made again, so its card
            // shows Remove rather than package actions.
            File.Delete(Path.Combine(Packages.Dir, "mine.petpkg"));
            Packages.RemovePet("mine");
            Kit.NewPet("mine");
            Reload(m);
            Answering(() => Button(Card(m, "Pet mine"), "Remove").PerformClick());
            Assert.False(Directory.Exists(PetPack.DirectoryFor("mine")));
            Reload(m);
            // With no pets left, the list is expected to hold a control announcing that there are
            // none.
            Assert.Contains(All(Get<Control>(m, "list")), c => c.AccessibleName == "No pets yet");
        });
    }

    [Fact]
    public void FilesPassedOrForwardedAreAddedAndLinksOpenTheirPage()
    {
        // The package file is made and the pet removed, so the file passed at startup has
        // something to install.
        Kit.NewPet("wrapped");
        string file = Path.Combine(Kit.TempDir(), "wrapped.petpkg");
        Packages.Create(PetPack.DirectoryFor("wrapped"), file, "wrapped", "1.0", null, null);
        Packages.RemovePet("wrapped");
        string folder = Path.Combine(Kit.TempDir(), "Stripes");
        Directory.CreateDirectory(folder);
        // Copies a whole pet's files into a folder named Stripes; adding that folder is expected
        // to give a pet with the id "stripes".
        foreach (string f in Directory.GetFiles(Kit.NewPet("tmp"))) File.Copy(f, Path.Combine(folder, Path.GetFileName(f)));
        WithManager(m =>
        {
            Assert.True(Pump(() => Packages.Marker("wrapped") != null, 10000));
            Assert.True(Get<Control>(m, "editPage").Visible);

            // A second launch queues its items (a pet folder, a sheet and a link) for this window.
            string sheet = Path.Combine(Kit.TempDir(), "sheety.png");
            File.Copy(Kit.CodexPng, sheet);
            // The folder path ends in a separator, and the sheet and link are queued with it.
            ManagerForm.Forward(new List<string> { folder + "/", "desktoppets://speech-bubbles", sheet });
            // The sheet's import asks for a name, answered "Sheety", and that pet is then expected
            // to be the active one.
            var asked = Answering(() => Call(m, "TakeForwarded"), "Sheety");
            Assert.NotNull(Packages.Marker("stripes"));
            Assert.True(Get<Control>(m, "bubblesPage").Visible);
            Assert.Contains(asked, a => a.StartsWith("Form") && a.Contains("Shown in the pet's menu"));
            Assert.Equal("sheety", Read("active"));
            // No app_request file may remain once the queued items have been taken.
            Assert.False(File.Exists(Path.Combine(Store.PetDir, "app_request")));
        }, file, "desktoppets://edit-pets");
    }

    // ---- Edit Pets, Speech Bubbles, Settings ---------------------------------------

    [Fact]
    public void EditPetsAddsEditsDeletesSavesAndResetsLines()
    {
        Kit.NewPet("talker");
        string saved = Path.Combine(Store.PetDir, "lines", "talker.json");
        WithManager(m =>
        {
            // Page index 3 is opened before ShowEdit fills it with talker's lines.
            Call(m, "ShowPage", 3);
            Call(m, "ShowEdit", "talker");
            // The stage's burst is lettered in an installed face, not a stand-in such as dingbats.
            string face = Paint.Family("Impact", "Arial Black", "Segoe UI Black").Name;
            Assert.Contains(face, new[] { "Impact", "Arial Black", "Segoe UI Black", System.Drawing.FontFamily.GenericSansSerif.Name });
            var composer = Get<TextBox>(m, "composer");
            composer.Text = "Zoom zoom";
            // The composer's text becomes a saved line in talker's lines file.
            Button(Get<Control>(m, "editPage"), "Add line").PerformClick();
            Assert.Contains("Zoom zoom", File.ReadAllText(saved));

            var rows = Get<Dictionary<SpeechKind, FlowLayoutPanel>>(m, "editLists")[SpeechKind.Catchphrase].Controls.OfType<LineRow>().ToList();
            rows[0].Box.Text = "Edited line";   // autosaves after 1.4 s
            Assert.True(Pump(() => File.ReadAllText(saved).Contains("Edited line"), 5000));
            // Emptying a row and leaving it is expected to delete that line, so the count drops by
            // one.
            rows[1].Box.Text = "";
            Call(rows[1].Box, "OnLeave", EventArgs.Empty);
            Assert.Equal(rows.Count - 1, PetLines.For("talker", SpeechKind.Catchphrase, false).Count);

            // The composer holds only the emoji, so adding the line above must have cleared it.
            Call(m, "InsertEmoji", "🎉");   // into the composer
            Assert.Equal("🎉", composer.Text);
            Button(Get<Control>(m, "editPage"), "Save").PerformClick();
            Assert.StartsWith("Saved.", Toast(m));
            // The reset asks first and is answered Yes; afterwards no custom lines may remain.
            Answering(() => Button(Get<Control>(m, "editPage"), "Reset to the pet's own lines").PerformClick());
            Assert.False(File.Exists(saved) && PetLines.Custom("talker").Count > 0);

            // A lines file that can't be read is not written over.
            File.WriteAllText(saved, "{ broken");
            // Reopens the editor so it reads the broken file before the next add.
            Call(m, "ShowEdit", "talker");
            composer.Text = "Kept out";
            var refused = Answering(() => Button(Get<Control>(m, "editPage"), "Add line").PerformClick());
            Assert.Contains(refused, a => a.Contains("Couldn't save the lines"));
            Assert.Equal("{ broken", File.ReadAllText(saved));
        });
    }

    [Fact]
    public void SpeechBubbleChoicesRunPetWp()
    {
        EnsureInstalled();
        WithManager(m =>
        {
            Call(m, "ShowPage", 4);
            // Index 0 stores "rarely" and, below, index 2 of the size control stores "large"; each
            // key is read right after the change.
            Get<Segmented>(m, "oftenBox").Selected = 0;
            Assert.Equal("rarely", Read("bubbles_often"));
            Get<Segmented>(m, "bubbleSizeBox").Selected = 2;
            Assert.Equal("large", Read("bubbles_size"));
            Get<Dictionary<string, AccentCheck>>(m, "bubbleChecks")["bubbles_quiet"].Checked = true;
            Assert.Equal("1", Read("bubbles_quiet"));
            Get<Dictionary<string, AccentCheck>>(m, "bubbleChecks")["bubbles_reply"].Checked = false;
            Assert.Equal("0", Read("bubbles_reply"));
            // The slider's value may be written later, so the key is polled for up to 8 s.
            Get<Slider>(m, "secondsBar").Value = 7;
            Assert.True(Pump(() => Read("bubbles_seconds") == "7", 8000));
        });
    }

    [Fact]
    public void SettingsSwitchesChoicesAndButtonsRunPetWp()
    {
        EnsureInstalled();
        Kit.NewPet("settled");
        Store.Write("5,5", "position");
        WithManager(m =>
        {
            Call(m, "ShowPage", 2);
            var look = Get<Dictionary<string, ToggleSwitch>>(m, "switches")["look"];
            // The switch starts in either state, so the stored value is checked against whatever
            // state the click left.
            Call(look, "OnClick", EventArgs.Empty);
            Assert.Equal(look.Checked ? "1" : "0", Read("look"));
            // A slider value of 15 is expected to be stored as "1.5", a tenth of its value.
            Get<Slider>(m, "sizeBar").Value = 15;
            Assert.True(Pump(() => Read("size") == "1.5", 8000));
            var sleep = Get<ComboBox>(m, "sleepBox");
            sleep.SelectedIndex = 0;
            // A missing key counts as "0".
            Assert.Equal("0", Read("sleep_minutes") ?? "0");
            // A stored time that no preset matches gets a custom item; taking a preset and then
            // that item again keeps the preset.
            Store.Write("7", "sleep_minutes");
            Call(m, "LoadSettings");
            sleep.SelectedIndex = 0;
            // Choosing index 0 and then the last item, the custom one made for the stored 7
            // minutes, must leave "0" stored.
            sleep.SelectedIndex = sleep.Items.Count - 1;
            Assert.Equal("0", Read("sleep_minutes"));
            Get<ComboBox>(m, "areaBox").SelectedIndex = 1;
            Assert.Equal(WanderAreas.Raw(WanderAreas.All[1]), Read("wander_area"));
            Get<Segmented>(m, "speedBox").Selected = 2;
            Assert.Equal(WanderOption.Speeds[2].Name, Read("wander_speed"));
            var page = Get<Control>(m, "settingsPage");
            Button(page, "Move to the Corner").PerformClick();
            // Moving to the corner clears the saved position.
            Assert.Null(Read("position"));
            Button(page, "Open Pet Folder").PerformClick();
            Button(page, "Preview All Animations").PerformClick();
            // Both buttons open something through xdg-open: the pet folder path and a .gif file
            // must appear in the log.
            Assert.True(Pump(() => File.ReadAllText(xdgLog).Contains(Store.PetDir) && File.ReadAllText(xdgLog).Contains(".gif"), 10000), File.ReadAllText(xdgLog));
        });
    }

    [Fact]
    public void UninstallShowsWholeInsideTheSettingsPage()
    {
        WithManager(m =>
        {
            Call(m, "ShowPage", 2);
            Call(m, "ShowUpdateState");
            Application.DoEvents();
            var page = Get<Control>(m, "settingsPage");
            var uninstall = Button(page, "Uninstall Desktop Pets…");
            // Walks from the button up to the page; each control must fit inside its parent, and
            // the page's DisplayRectangle is used because it takes any scrolling into account.
            for (Control c = uninstall; c != page; c = c.Parent)
            {
                var room = c.Parent == page ? page.DisplayRectangle : c.Parent.ClientRectangle;
                Assert.True(room.Contains(c.Bounds), c.GetType().Name + " " + c.Bounds + " outside " + room);
            }
        });
    }

    // ---- header, greetings and links --------------------------------------------------

    [Fact]
    public void HeaderSwitchZoomiesAndHelpMenu()
    {
        // Removing every pet means turning the pet switch on has nothing to show.
        foreach (string id in Pets.InstalledIDs()) Packages.RemovePet(id);
        WithManager(m =>
        {
            var on = Get<ToggleSwitch>(m, "petSwitch");
            // The switch must explain that there is no pet and stay off.
            var asked = Answering(() => Call(on, "OnClick", EventArgs.Empty));
            Assert.Contains(asked, a => a.Contains("No pet to put on the desktop yet"));
            Assert.False(on.Checked);
            Assert.StartsWith("No pet yet", Get<Label>(m, "statusLabel").Text);

            var header = Get<HeaderStrip>(m, "header");
            // A left click on the header at the scaled point (30, 30) is expected to say
            // "Zoomies!".
            Call(header, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, Ui.Px(30), Ui.Px(30), 0));
            Assert.Equal("Zoomies!", Toast(m));
            if (Anim.Enabled) Assert.Contains(Application.OpenForms.Cast<Form>(), f => f is PawConfetti);

            var help = (ContextMenuStrip)Call(m, "HelpMenu");
            help.Items.Cast<ToolStripItem>().First(i => i.Text == "Online Guide").PerformClick();
            // The guide item passes the online guide's address to xdg-open.
            Assert.True(Pump(() => File.ReadAllText(xdgLog).Contains("https://zennevel.software/pets/guide/"), 5000));
            asked = Answering(() => help.Items.Cast<ToolStripItem>().First(i => i.Text == "About Desktop Pets").PerformClick());
            Assert.Contains(asked, a => a.Contains("Desktop Pets 1.4.0"));
        });
    }

    [Fact]
    public void FirstRunTourWhatsNewOncePerVersionAndLinks()
    {
        foreach (string id in Pets.InstalledIDs()) Packages.RemovePet(id);
        WithManager(m =>
        {
            // With no version seen, GreetOnce shows the guide; a second call shows nothing.
            Store.Clear("app_version_seen");
            Assert.Contains(Answering(() => Call(m, "GreetOnce")), a => a.StartsWith("GuideForm"));
            Assert.Empty(Answering(() => Call(m, "GreetOnce")));
            // An older seen version brings the release dialog instead, and the seen version is
            // raised to 1.4.0.
            Store.Write("1.3.0", "app_version_seen");
            Assert.Contains(Answering(() => Call(m, "GreetOnce")), a => a.StartsWith("ReleaseDialog"));
            Assert.Equal("1.4.0", Read("app_version_seen"));

            Assert.Contains(Answering(() => Call(m, "OpenLink", "desktoppets://whats-new")), a => a.StartsWith("ReleaseDialog"));
            Assert.Contains(Answering(() => Call(m, "OpenLink", "desktoppets://guide")), a => a.StartsWith("GuideForm"));
            // An install link opens the library page with "Some%20Pet" turned into the pending id
            // "some-pet".
            Call(m, "OpenLink", "desktoppets://install/Some%20Pet");
            Assert.True(Get<Control>(m, "libraryPage").Visible);
            Assert.Equal("some-pet", Get<string>(m, "pendingGet"));
            // The test waits for the catalog load to end before WithManager closes the form.
            Pump(() => !Get<bool>(m, "catalogLoading"));
        });
    }
}
