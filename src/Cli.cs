/*
 * Parses the command line for the desktop pet and carries out each command, turning the result
 * into a process exit code. Run picks a command from the first argument and sends it to a method
 * here or to Tools.Run, Library, Packages, PetLibrary or SiteAccount. Settings are named values
 * kept by Store. A named mutex shows whether the pet process is running, and requests for a
 * running pet are added as text lines to Store.RequestFile. Commands report bad input by throwing
 * PetError, which Run catches, prints and turns into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

/// <summary>pet_wp — control the desktop pet from the command line.</summary>
internal static class Cli
{
    /// <summary>
    /// Printed by the help command and after an unknown command. It is a verbatim string, so each
    /// doubled quote inside it prints as a single quote character.
    /// </summary>
    const string Help = @"pet_wp — Desktop pet: turn it on/off, pick a pet, choose what plays when

Usage:
  pet_wp                          Status
  pet_wp on | off | toggle        Show / hide the pet
  pet_wp quit                     Stop the pet process (and its login item)
  pet_wp list                     Installed pets
  pet_wp use <pet>                Switch pet
  pet_wp import <sheet.png|codex-pet-folder> [--name ""Name""]   Add a pet from a sprite sheet (docs/pet-sheet-prompt.md)
  pet_wp checklist                Which behaviors have animations, what is missing
  pet_wp sync                     Sync pets between pets_library and local (additive, keeps all)
  pet_wp share <id|all>           Save pet(s) to pets_library so teammates get them
  pet_wp delete <id> [--yes]      Remove a pet from this PC and from pets_library
  pet_wp quiet <on|off|toggle>    Hide the pet during video calls, presentations and players
  pet_wp agent <on|off|toggle>    React when an AI agent (Claude, Codex, Antigravity, ChatGPT…) is working
  pet_wp agents                   Which agents look busy right now, and how it knows
  pet_wp behaviors                What plays for each trigger (alias: info)
  pet_wp validate                 Check pet.json for mistakes
  pet_wp bind <trigger> <animation[,animation…]|none|default>
  pet_wp idle <animation>         What plays while idle (same as: bind idle …)
  pet_wp typing <animation>       What plays while you type
  pet_wp add <animation> <frames-folder|strip.png> [--fps F] [--on TRIGGER]   new animation from frames
  pet_wp tune <animation> key=value…    fps=12 shake=1.5 repeat=2 frames=0,1,4 row=4
  pet_wp remove <animation>
  pet_wp play <animation>         Play an animation right now
  pet_wp preview                  Picture of every animation
  pet_wp sleep | wake
  pet_wp sleep-after <minutes|30s|never>
  pet_wp size <1|1.2|1.5|2|…>     Size as a multiple of the default (0.3–3)
  pet_wp eyes <on|off|toggle>     Eyes follow the mouse
  pet_wp search <on|off|toggle>   Search while the pointer is on another display
  pet_wp follow-typing <on|off|toggle>   Walk or jump over to where you type
  pet_wp tricks <on|off|toggle>   Show off its moves every few seconds when idle
  pet_wp bubbles <on|off|toggle>  Speech bubbles
  pet_wp bubbles <ai|reply|catchphrase|thought|welcome|animate|quiet> <on|off>
  pet_wp bubbles often <rarely|sometimes|often> | size <small|medium|large> | seconds <2-10>
  pet_wp say <reply|thought|catchphrase|welcome> [text]   Make the pet say something now
  pet_wp wander <on|off|toggle>   Stroll around now and then
  pet_wp wander speed <slow|normal|fast>
  pet_wp wander every <often|normal|rarely>
  pet_wp wander area <screen|bottom|all|windows>   windows = hop along window tops
  pet_wp wander now               Go for a stroll right away
  pet_wp flee <on|off|toggle>     Run away when the pointer comes close
  pet_wp tray <on|off|toggle>     Paw icon in the taskbar tray (alias: menubar)
  pet_wp fullscreen <on|off|toggle>  Also show over full-screen apps
  pet_wp reset                    Move the pet back to the bottom-right corner
  pet_wp selftest | ledges        Engine tests / window tops the pet can stand on

Packages (one .petpkg file per pet; the Desktop Pets app does all of this too):
  pet_wp library                  Pets in the online library (zennevel.software/pets)
  pet_wp get <pet>                Download a pet from the library and enable it
  pet_wp update-pets              Bring your library pets up to date (happens by itself too)
  pet_wp packages                 Packages in the packages folder (● = enabled)
  pet_wp add-package <file.petpkg>   Add a package and enable it
  pet_wp enable-package <package>    Install a package's pet
  pet_wp disable-package <pet>       Remove it again (the package stays)
  pet_wp make-package [<pet|folder>] [--version V] [--author A] [--description D] [--out FILE]

Your ZenneVel account (pets you make are sent for review; the best join the library):
  pet_wp account                  Who is signed in, and whether your pets are shared
  pet_wp sign-in [email]          Sign in (free account: zennevel.software/account/register)
  pet_wp sign-out
  pet_wp share-online [--again]   Send your new and changed pets now (--again: all of them)
  pet_wp auto-share <on|off>      Send the pets you make automatically (on by default)

  pet_wp version                  Which Desktop Pets this is
  pet_wp check-update             Is there a newer Desktop Pets? (the app installs it in one click)";

    /// <summary>
    /// Per-user Windows startup key. Values under it start a program when the user signs in, and
    /// LoginItem adds or removes the "wp_pet" value here.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The base directory of the running program. The pet executable is expected in the same
    /// folder, and StartPet also uses this folder as the pet's working directory.
    /// </summary>
    static string BinDir
    {
        get { return AppDomain.CurrentDomain.BaseDirectory; }
    }

    static string PetExe
    {
        get { return Path.Combine(BinDir, "wp_pet.exe"); }
    }

    // MARK: Helpers

    static string Setting(string name)
    {
        // A missing value becomes "" and surrounding spaces are dropped, so callers can test for
        // "0" or "1" and treat "" as never set. For example, Setting("menubar") == "0" is true
        // only when the tray icon was turned off on purpose.
        return (Store.Read(name) ?? "").Trim();
    }

    static void SetSetting(string name, string value)
    {
        // Store.Write takes the value first and the name second, the reverse of this method's
        // parameters.
        Store.Write(value, name);
    }

    /// <summary>
    /// Each request is one line added to the end of the request file. The folder is created first
    /// so the append also works on a fresh install. The encoding writes no byte order mark, so the
    /// file does not start with extra bytes. This method does not check whether the pet is running;
    /// callers that care check it themselves.
    /// </summary>
    static void Request(string line)
    {
        Directory.CreateDirectory(Store.PetDir);
        File.AppendAllText(Store.RequestFile, line + "\n", new UTF8Encoding(false));
    }

    public static bool Running()
    {
        Mutex mutex;
        // The named mutex in the per-session Local namespace is the only running test here. The
        // handle is only opened to check that the mutex exists, so it is released at once.
        if (!Mutex.TryOpenExisting("Local\\wp_pet.running", out mutex))
        {
            return false;
        }
        mutex.Dispose();
        return true;
    }

    static int? PetPid()
    {
        // The stored pid is read only while the mutex exists, so a pid left behind by a pet that
        // has exited is not reported.
        return Running() ? Store.ParseInt(Store.Read("pid")) : (int?)null;
    }

    static int PetCount()
    {
        return Pets.InstalledIDs().Count;
    }

    static string ActiveName()
    {
        // The stored id goes through Pets.Resolve before use. When Resolve gives null, the name is
        // "" and status lines show nothing after the label.
        string id = Pets.Resolve(Store.Read("active"));
        return id != null ? Pets.DisplayName(id) : "";
    }

    /// <summary>
    /// Turns minutes into text. 0 gives "never". Values under 1 become whole seconds, rounded half
    /// up: 0.5 gives (int)(30.5) = "30 sec". Larger values keep up to three decimals with trailing
    /// zeros dropped and a point as separator in every culture, so 1.5 gives "1.5 min".
    /// </summary>
    static string SleepLabel(double minutes)
    {
        if (minutes == 0) { return "never"; }
        if (minutes < 1) { return ((int)(minutes * 60 + 0.5)) + " sec"; }
        return minutes.ToString("0.###", CultureInfo.InvariantCulture) + " min";
    }

    static void Fail(string message)
    {
        // Run prints a PetError message exactly as written, while any other exception gets an
        // "Error: " prefix.
        throw new PetError(message);
    }

    static void LoginItem(bool on)
    {
        try
        {
            // CreateSubKey opens the key, or creates it if it does not exist. The path is quoted
            // so an install folder with spaces still starts. When turning off, the value is
            // deleted only if it exists. Any registry error is swallowed, so on, off and quit
            // still finish.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on)
                {
                    key.SetValue("wp_pet", "\"" + PetExe + "\"");
                }
                else if (key.GetValue("wp_pet") != null)
                {
                    key.DeleteValue("wp_pet");
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Launches the pet process and waits for its mutex. A failed library sync is ignored so the
    /// pet can still start without it. The login item is registered before the launch. The loop
    /// checks up to 50 times, 100 ms apart, so about 5 seconds, and returns false if the mutex
    /// never appears; On then points the user at pet.log.
    /// </summary>
    static bool StartPet()
    {
        // Sync shared pets first.
        try { Library.Sync(true); } catch { }
        if (!File.Exists(PetExe))
        {
            Fail("wp_pet.exe is not installed next to pet_wp.exe — run windows\\install.ps1 first.");
        }
        LoginItem(true);
        // With shell execute the pet starts as its own process, not tied to this console, and its
        // working directory is the install folder.
        Process.Start(new ProcessStartInfo(PetExe) { UseShellExecute = true, WorkingDirectory = BinDir });
        for (int i = 0; i < 50; i++)
        {
            if (Running()) { return true; }
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>
    /// Shared by every on/off setting. An empty stored value is replaced by fallback, which acts as
    /// the default. A null want means toggle. Example: nothing stored, fallback "1", want "toggle"
    /// gives current "1", so the new value is "0". The new value is always saved and "reload"
    /// requested, even when the pet is not running.
    /// </summary>
    static void ToggleSetting(string file, string want, string fallback, string label)
    {
        string current = Setting(file);
        if (current.Length == 0) { current = fallback; }
        string value;
        switch (want ?? "toggle")
        {
            case "on": case "1": case "yes": case "true": value = "1"; break;
            case "off": case "0": case "no": case "false": value = "0"; break;
            case "toggle": case "": value = current == "1" ? "0" : "1"; break;
            // The return keeps value definitely assigned for the lines below, as C# requires.
            default: Fail("Expected on, off or toggle."); return;   // Fail always throws
        }
        SetSetting(file, value);
        Request("reload");
        Console.WriteLine("{0}: {1}", label, value == "1" ? "on" : "off");
    }

    // MARK: Commands

    static void On()
    {
        // A failed sync is ignored. With no pets installed, On prints how to import one and exits
        // with code 1.
        try { Library.Sync(true); } catch { }
        if (PetCount() == 0)
        {
            Console.WriteLine("No pets installed yet. Install one first:");
            Console.WriteLine("  pet_wp import <spritesheet.png>     (a Codex pet sheet works as-is)");
            throw new PetError("no pets installed");
        }
        // enabled is saved before either branch. A running pet gets an "enable" request and its
        // login item is set again. Otherwise StartPet launches the pet, and StartPet registers the
        // login item itself.
        SetSetting("enabled", "1");
        if (Running())
        {
            Request("enable");
            LoginItem(true);
        }
        else if (!StartPet())
        {
            Fail("Could not start the pet — see " + Path.Combine(Store.PetDir, "pet.log"));
        }
        Console.WriteLine("Pet is on: {0}. Right-click it, or the paw in the taskbar tray, for options.", ActiveName());
    }

    static void Off()
    {
        // Hides the pet but keeps the process and its login item, unlike Quit. The "disable"
        // request is sent only when a pet is running, but enabled is saved either way.
        SetSetting("enabled", "0");
        if (Running())
        {
            Request("disable");
        }
        // With the tray icon on it stays as the way back; with it off the pet would
        // become unreachable, so don't claim otherwise.
        if (Setting("menubar") == "0")
        {
            Console.WriteLine("Pet is off. Bring it back with: pet_wp on");
            return;
        }
        Console.WriteLine("Pet hidden. Bring it back with 'pet_wp on' or the paw in the taskbar tray.");
    }

    static void Quit()
    {
        // enabled is cleared and the login item removed even when no pet is running.
        SetSetting("enabled", "0");
        LoginItem(false);
        if (Running())
        {
            // The pid is read before the quit request, because PetPid gives null once the mutex is
            // gone.
            int? pid = PetPid();
            Request("quit");
            // Waits up to 30 × 100 ms for the pet to exit on its own. Only after that is the
            // process killed by pid.
            for (int i = 0; i < 30 && Running(); i++)
            {
                Thread.Sleep(100);
            }
            if (Running() && pid != null)
            {
                // Errors from the lookup or from Kill are ignored, since the process may exit
                // between the check and the kill.
                try { Process.GetProcessById(pid.Value).Kill(); } catch { }
            }
        }
        Console.WriteLine("Pet stopped and removed from login items. 'pet_wp on' starts it again.");
    }

    static void Status()
    {
        if (PetCount() == 0)
        {
            Console.WriteLine("Pet:          none installed — pet_wp import <spritesheet.png>");
            return;
        }
        // A running pet shows as ON unless enabled is exactly "0", so an unset value counts as on.
        // An unknown pid prints as "?".
        int? pid = PetPid();
        string state;
        if (Running())
        {
            state = Setting("enabled") != "0"
                ? "ON (PID " + (pid == null ? "?" : pid.ToString()) + ")"
                : "HIDDEN (PID " + (pid == null ? "?" : pid.ToString()) + ")";
        }
        else
        {
            state = "OFF (not running)";
        }
        // Empty or junk falls back to 15 minutes, 0 means never.
        double minutes = Store.ParseDouble(Setting("sleep_minutes")) ?? 15;
        // The size is shown as stored. It is the text Size saved, so "1.50" stays "1.50".
        string size = Setting("size");
        if (size.Length == 0) { size = "1"; }
        Console.WriteLine("Pet:          " + state);
        Console.WriteLine("Using:        " + ActiveName());
        Console.WriteLine(minutes == 0 ? "Sleep:        never" : "Sleep:        after " + SleepLabel(minutes) + " without keyboard or mouse");
        // Eyes, search and tray count as on unless stored as "0". Run away counts as on only when
        // stored as "1", which matches the "0" fallback that flee uses in ToggleSetting.
        Console.WriteLine("Size: {0}× · Eyes follow mouse: {1} · Search other screens: {2} · Wander: {3} · Run away: {4} · Tray icon: {5}",
            size, Setting("look") == "0" ? "off" : "on", Setting("search") == "0" ? "off" : "on", WanderLabel(),
            Setting("flee") == "1" ? "on" : "off", Setting("menubar") == "0" ? "off" : "on");
    }

    static void ListPets()
    {
        // The active pet is marked with ●. Ids are padded to 22 characters so the display names
        // line up in a column.
        List<string> ids = Pets.InstalledIDs();
        if (ids.Count == 0)
        {
            Console.WriteLine("No pets installed. Install one: pet_wp import <spritesheet.png>");
            return;
        }
        string active = Pets.Resolve(Store.Read("active"));
        foreach (string id in ids)
        {
            Console.WriteLine("  {0} {1} {2}", id == active ? "●" : " ", id.PadRight(22), Pets.DisplayName(id));
        }
    }

    static void Use(string id)
    {
        // The id must equal an installed id exactly, with case counting. With no id, only the list
        // is printed; with an unknown id, it is also named. Both cases exit with code 1.
        if (id == null || !Pets.InstalledIDs().Contains(id))
        {
            if (id != null)
            {
                Console.WriteLine("No pet called '{0}'.", id);
            }
            Console.WriteLine("Installed pets:");
            ListPets();
            throw new PetError("unknown pet");
        }
        // The active pet is saved whether or not the pet is running. The reload request tells a
        // running pet to switch.
        SetSetting("active", id);
        Request("reload");
        Console.WriteLine("Now using: " + ActiveName());
    }

    static void Size(string raw)
    {
        // A trailing x or × is removed, so "1.5x" and "2×" both work. The named sizes are turned
        // into numbers before parsing.
        string text = (raw ?? "").Trim().TrimEnd('x', '×');
        switch (text)
        {
            case "small": text = "0.8"; break;
            case "medium": text = "1"; break;
            case "large": text = "1.5"; break;
            case "huge": text = "2"; break;
        }
        double? scale = Store.ParseDouble(text);
        // The allowed range is 0.3 to 3, both ends included. Fail throws, so an invalid size is
        // never saved. The text is saved as typed, not as the parsed number.
        if (scale == null || scale.Value < 0.3 || scale.Value > 3)
        {
            Fail("Usage: pet_wp size <multiple of the default size, 0.3–3>   e.g. 1.2, 1.5, 2");
        }
        SetSetting("size", text);
        Request("reload");
        Console.WriteLine("Size: {0}×", text);
    }

    static void SleepAfter(string raw)
    {
        // Accepts "never", "off" or "0" for no sleep. A value ending in s or sec is seconds, for
        // example "30s" gives 30/60 = 0.5 minutes. Anything else is minutes, with an optional m or
        // min, for example "10m" gives 10.
        string text = (raw ?? "").Trim().ToLowerInvariant();
        double minutes;
        if (text == "never" || text == "off" || text == "0")
        {
            minutes = 0;
        }
        else if (text.EndsWith("sec") || text.EndsWith("s"))
        {
            // "sec" is tested first so that "45sec" loses three characters and gives 45. Since it
            // also ends in s, it enters this branch either way.
            double? value = Store.ParseDouble(text.EndsWith("sec") ? text.Substring(0, text.Length - 3) : text.Substring(0, text.Length - 1));
            if (value == null) { Fail("Usage: pet_wp sleep-after <minutes|30s|never>"); return; }
            minutes = value.Value / 60;
        }
        else
        {
            double? value = Store.ParseDouble(text.EndsWith("min") ? text.Substring(0, text.Length - 3) : text.TrimEnd('m'));
            if (value == null || value.Value < 0) { Fail("Usage: pet_wp sleep-after <minutes|30s|never>"); return; }
            minutes = value.Value;
        }
        // Saved with at most five decimals and a point separator in every culture. For example, 7s
        // gives 0.11666… and is saved as "0.11667". Status reads the value back with ParseDouble.
        SetSetting("sleep_minutes", minutes.ToString("0.#####", CultureInfo.InvariantCulture));
        Request("reload");
        Console.WriteLine(minutes == 0 ? "The pet will never fall asleep." : "The pet falls asleep after " + SleepLabel(minutes) + " without input.");
    }

    static string WanderLabel()
    {
        // Wandering is off unless the value is "1", so the default is off.
        if (Setting("wander") != "1") { return "off"; }
        string speed = Setting("wander_speed");
        string often = Setting("wander_every");
        string area = Setting("wander_area");
        string shown = area.Length == 0 ? "screen" : area;
        // Known areas get a readable name, and an unknown stored area is shown as it is. Example:
        // speed "fast", every unset, area "bottom" gives "on (fast speed, normal pauses, bottom
        // edge)".
        area = shown == "screen" ? "whole screen" : shown == "bottom" ? "bottom edge" : shown == "all" ? "all displays" : shown == "windows" ? "on top of windows" : area;
        return string.Format("on ({0} speed, {1} pauses, {2})", speed.Length == 0 ? "normal" : speed, often.Length == 0 ? "normal" : often, area);
    }

    static void Bubbles(string what, string value)
    {
        // The first word is either an on/off word for the main bubble switch, which receives that
        // word as its new state, or the name of a sub-option, which takes its state from the
        // second word. When the second word is missing, the sub-option is toggled. Every
        // sub-option defaults to on except quiet, which defaults to off.
        switch (what ?? "toggle")
        {
            case "on": case "off": case "toggle": case "1": case "0": case "yes": case "no": case "true": case "false":
                ToggleSetting("bubbles", what, "1", "Speech bubbles"); break;
            case "ai": ToggleSetting("bubbles_ai", value, "1", "AI updates (glass pill)"); break;
            case "reply": case "replies": ToggleSetting("bubbles_reply", value, "1", "Replies (pop bubble)"); break;
            case "catchphrase": case "catchphrases": ToggleSetting("bubbles_catchphrase", value, "1", "Catchphrases (comic burst)"); break;
            case "thought": case "thoughts": ToggleSetting("bubbles_thought", value, "1", "Thoughts (thought cloud)"); break;
            case "welcome": ToggleSetting("bubbles_welcome", value, "1", "Welcome back (swing tag)"); break;
            case "animate": ToggleSetting("bubbles_animate", value, "1", "Animate bubbles"); break;
            case "quiet": ToggleSetting("bubbles_quiet", value, "0", "Quiet mode: AI updates only"); break;
            case "often":
                // Contains is false for null as well as for unlisted words. Since Fail throws,
                // only one of the listed values is ever saved.
                if (!new[] { "rarely", "sometimes", "often" }.Contains(value)) { Fail("Expected rarely, sometimes or often."); }
                SetSetting("bubbles_often", value); Request("reload"); Console.WriteLine("Talks: " + value); break;
            case "size":
                if (!new[] { "small", "medium", "large" }.Contains(value)) { Fail("Expected small, medium or large."); }
                SetSetting("bubbles_size", value); Request("reload"); Console.WriteLine("Bubble size: " + value); break;
            case "seconds":
                // Allows 2 to 10 seconds, both ends included. The number is saved with a point
                // separator in every culture, so "2.5" is read back correctly.
                double? seconds = Store.ParseDouble(value);
                if (seconds == null || seconds.Value < 2 || seconds.Value > 10) { Fail("Expected a number of seconds from 2 to 10."); }
                SetSetting("bubbles_seconds", seconds.Value.ToString(CultureInfo.InvariantCulture));
                Request("reload");
                Console.WriteLine("Bubbles stay for {0} s", seconds.Value);
                break;
            default: Fail("Expected on, off, or one of: ai reply catchphrase thought welcome animate quiet often size seconds."); break;
        }
    }

    static void Wander(string what, string value)
    {
        switch (what ?? "toggle")
        {
            case "on": case "off": case "toggle": case "1": case "0": case "yes": case "no": case "true": case "false":
                // When the first word is missing, "toggle" is passed. The default state is off.
                ToggleSetting("wander", what ?? "toggle", "0", "Wander"); break;
            case "speed":
                // The value is checked with WanderOption.Find against the speed list, but the text
                // the user typed is what gets saved.
                if (WanderOption.Find(WanderOption.Speeds, value ?? "") == null) { Fail("Usage: pet_wp wander speed <slow|normal|fast>"); }
                SetSetting("wander_speed", value); Request("reload"); Console.WriteLine("Wander speed: " + value);
                break;
            case "every": case "often":
                if (WanderOption.Find(WanderOption.Pauses, value ?? "") == null) { Fail("Usage: pet_wp wander every <often|normal|rarely>"); }
                SetSetting("wander_every", value); Request("reload"); Console.WriteLine("Strolls: " + value);
                break;
            case "area": case "where":
                // Areas are checked with WanderAreas.Parse, and again the typed text is saved,
                // which WanderLabel later shows.
                if (WanderAreas.Parse(value ?? "") == null) { Fail("Usage: pet_wp wander area <screen|bottom|all|windows>"); }
                SetSetting("wander_area", value); Request("reload"); Console.WriteLine("Wanders: " + value);
                break;
            case "now":
                // A stroll right away needs a live pet, so this exits with code 1 when none is
                // running instead of writing a request.
                RequireRunning();
                Request("wander-now");
                Console.WriteLine("Off for a stroll.");
                break;
            default: Fail("Usage: pet_wp wander <on|off|toggle|speed …|every …|area …|now>"); break;
        }
    }

    /// <summary>
    /// Used by commands that act on the pet right away (play, sleep, wake, say, wander now), unlike
    /// the setting commands, which still work when the pet is off.
    /// </summary>
    static void RequireRunning()
    {
        if (!Running())
        {
            Fail("The pet is not running — start it with: pet_wp on");
        }
    }

    /// <summary>Save a pet (or all pets) to the repo's pets_library.</summary>
    static void Share(string id)
    {
        // With no library folder known, nothing can be shared, so the command fails.
        string library = Library.LibraryDir();
        if (library == null)
        {
            Fail("Pets folder not known — run windows\\install.ps1 once from the pets folder.");
        }
        if (id == null || id == "all")
        {
            // No id, or "all", runs a full sync. Sync(false) is the same call that the sync
            // command uses.
            Library.Sync(false);
            Console.WriteLine("Commit the '{0}' folder — teammates will get all pets on startup.", library);
            return;
        }
        string source = PetPack.DirectoryFor(id);
        if (!File.Exists(Path.Combine(source, "pet.json")))
        {
            Console.WriteLine("No pet called '{0}'.", id);
            Console.WriteLine("Usage: pet_wp share <pet-id|all>");
            ListPets();
            throw new PetError("unknown pet");
        }
        string destination = Path.Combine(library, id);
        // Newer files are copied into library/id. Only then is the destination's stamp taken and
        // written to the source, so the stamp matches what was just copied.
        Library.CopyNewer(source, destination);
        Library.WriteStamp(source, Library.Stamp(destination));
        Console.WriteLine("Copied '{0}' to {1}", id, destination);
        Console.WriteLine("Commit that folder — everyone who runs install (or pet_wp sync) gets the pet.");
    }

    /// <summary>Remove a pet from this PC and from the shared library.</summary>
    static void Delete(List<string> args)
    {
        // The --yes or -y flag can appear anywhere. The first argument that is not one of these
        // flags is the pet id.
        bool yes = args.Contains("--yes") || args.Contains("-y");
        string id = args.FirstOrDefault(a => a != "--yes" && a != "-y");
        // A pet counts as installed only if its folder has a pet.json.
        if (id == null || !File.Exists(Path.Combine(PetPack.DirectoryFor(id), "pet.json")))
        {
            if (id != null)
            {
                Console.WriteLine("No pet called '{0}'.", id);
            }
            Console.WriteLine("Usage: pet_wp delete <pet-id> [--yes]");
            ListPets();
            throw new PetError("unknown pet");
        }
        string library = Library.LibraryDir();
        if (!yes)
        {
            Console.Write("Delete '{0}' from this PC{1}? This cannot be undone. [y/N] ", id, library != null ? " and from " + library : "");
            // Only "y", "Y" or "yes" deletes. An empty answer, end of input (ReadLine gives null)
            // or any other text keeps the pet.
            string answer = Console.ReadLine() ?? "";
            if (answer != "y" && answer != "Y" && answer != "yes")
            {
                Console.WriteLine("Kept.");
                return;
            }
        }
        // The local folder is removed with all its contents. The library copy goes too: its folder
        // and any loose id.png or id.webp sheet.
        Directory.Delete(PetPack.DirectoryFor(id), true);
        if (library != null)
        {
            if (Directory.Exists(Path.Combine(library, id)))
            {
                Directory.Delete(Path.Combine(library, id), true);
            }
            foreach (string extension in new string[] { ".png", ".webp" })
            {
                string sheet = Path.Combine(library, id + extension);
                if (File.Exists(sheet))
                {
                    File.Delete(sheet);
                }
            }
        }
        // If the deleted pet was the active one, the active setting is cleared, so the saved id no
        // longer names a deleted pet.
        if (Setting("active") == id)
        {
            Store.Clear("active");
        }
        if (Running())
        {
            Request("reload");
        }
        Console.WriteLine("Deleted '{0}'.{1}", id, library != null ? " If the repo tracks it, commit the removal from " + library + "." : "");
    }

    static void Preview()
    {
        // Always uses the same file name in the temp folder, so each preview overwrites the
        // previous one.
        string gif = Path.Combine(Path.GetTempPath(), "pet_preview.gif");
        // Tools.PetID gets empty arguments, so the pet is chosen without any name from the command
        // line.
        PetPack pack = PetPack.Load(Tools.PetID(new ToolArgs(new string[0], new string[0])));
        Console.WriteLine("Making the preview…");
        Tools.RenderAnimatedPreview(pack, gif);
        // On systems whose path separator is '/', the GIF is opened with xdg-open. Otherwise shell
        // execute opens it in the default viewer.
        Process.Start(Path.DirectorySeparatorChar == '/' ? new ProcessStartInfo("xdg-open", "\"" + gif + "\"") : new ProcessStartInfo(gif) { UseShellExecute = true });
        Console.WriteLine("Opened " + gif);
    }

    static void Play(string name)
    {
        // The checks run in order: a running pet, then an animation name, then an animation that
        // the pet really has. Only then is the request written.
        RequireRunning();
        if (name == null)
        {
            Fail("Usage: pet_wp play <animation>   (see: pet_wp behaviors)");
        }
        PetPack pack = PetPack.Load(Tools.PetID(new ToolArgs(new string[0], new string[0])));
        if (!pack.Animations.ContainsKey(name))
        {
            // The error lists the available animations in ordinal order, so the list is the same
            // every time.
            Fail(string.Format("No animation '{0}'. Have: {1}", name, string.Join(" ", pack.Animations.Keys.OrderBy(k => k, StringComparer.Ordinal))));
        }
        Request("play " + name);
    }

    static void ListPackages()
    {
        List<PetPackage> all = Packages.List();
        if (all.Count == 0)
        {
            Console.WriteLine("No packages in {0}. Add one: pet_wp add-package <file.petpkg>", Packages.Dir);
            return;
        }
        foreach (var p in all)
        {
            // A package with an error shows as broken. A package that is not enabled shows no
            // status. An enabled package shows "enabled" or "enabled, update available".
            string status = p.Error != null ? "broken: " + p.Error : !Packages.IsEnabled(p) ? "" : Packages.HasUpdate(p) ? "enabled, update available" : "enabled";
            Console.WriteLine("  {0} {1} {2} v{3}  {4}", (Packages.IsEnabled(p) ? "●" : " "), p.Id.PadRight(22), p.Name.PadRight(22), p.Version, status);
        }
    }

    static void Account()
    {
        // Refresh gives null when no one is signed in; then only instructions for signing in are
        // printed.
        SiteUser user = SiteAccount.Refresh();
        if (user == null)
        {
            Console.WriteLine("Not signed in. Sign in to send the pets you make to ZenneVel:  pet_wp sign-in");
            Console.WriteLine("No account yet? Create one free at {0}account/register/", SiteAccount.Site);
            return;
        }
        Console.WriteLine("Signed in as {0} <{1}> on {2}", user.Name, user.Email, SiteAccount.Site.Host);
        Console.WriteLine("Pets you make are {0}.", SiteAccount.AutoShare ? "sent for review automatically" : "only sent when you run: pet_wp share-online");
        Console.WriteLine("See them at {0}account/", SiteAccount.Site);
    }

    static void SignIn(string email)
    {
        if (string.IsNullOrEmpty(email))
        {
            Console.Write("Email: ");
            email = (Console.ReadLine() ?? "").Trim();
        }
        // The password is read without echo; see ReadSecret.
        string password = ReadSecret("Password: ");
        CodeChallenge code;
        // When SignIn gives null, a code was sent, and code holds what is needed to enter it.
        SiteUser user = SiteAccount.SignIn(email, password, out code);
        // Keeps asking until a code is accepted. An empty answer stops with "Not signed in.".
        while (user == null)
        {
            Console.Write("We sent a 6-digit code to {0}. Code: ", code.SentTo);
            string digits = (Console.ReadLine() ?? "").Trim();
            if (digits.Length == 0)
            {
                Fail("Not signed in.");
            }
            try
            {
                user = SiteAccount.EnterCode(code, digits);
            }
            catch (PetError error)
            {
                // Only errors whose message starts with "That code" are printed and asked again.
                // Any other error goes up to Run and ends the command.
                if (!error.Message.StartsWith("That code"))
                {
                    throw;
                }
                Console.WriteLine(error.Message);
            }
        }
        Console.WriteLine("Signed in as {0}.", user.Name);
        // With auto-share on, pets are sent right after sign-in. The exit code from ShareOnline is
        // not used here.
        if (SiteAccount.AutoShare)
        {
            ShareOnline(false);
        }
    }

    /// <summary>
    /// Needs a signed-in account. Returns 1 if sharing stopped early or any pet had a problem,
    /// otherwise 0. The share-online command returns this value as its exit code.
    /// </summary>
    static int ShareOnline(bool again)
    {
        if (SiteAccount.Current() == null)
        {
            Fail("Sign in first:  pet_wp sign-in");
        }
        Console.WriteLine("Sending your pets to {0}…", SiteAccount.Site.Host);
        ShareReport report = SiteAccount.ShareOwnPets(again);
        Console.WriteLine(report.Summary() + ".");
        return report.Stopped != null || report.Problems.Count != 0 ? 1 : 0;
    }

    static string ReadSecret(string prompt)
    {
        Console.Write(prompt);
        // Console.ReadKey cannot read redirected input, so piped input is read as a whole line
        // instead.
        if (Console.IsInputRedirected)
        {
            return Console.ReadLine() ?? "";
        }
        StringBuilder secret = new StringBuilder();
        while (true)
        {
            // Keys are read without being shown. Backspace removes the last character, other
            // control keys are ignored, and Enter ends the input. The newline afterwards is needed
            // because the Enter key was not shown.
            ConsoleKeyInfo key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter) { break; }
            if (key.Key == ConsoleKey.Backspace)
            {
                if (secret.Length > 0) { secret.Length -= 1; }
            }
            else if (!char.IsControl(key.KeyChar))
            {
                secret.Append(key.KeyChar);
            }
        }
        Console.WriteLine();
        return secret.ToString();
    }

    static void ListLibrary()
    {
        List<PetPackage> installed = Packages.List();
        Console.WriteLine("Pets library: " + PetLibrary.Url);
        foreach (LibraryPet pet in PetLibrary.Catalog())
        {
            string state = PetLibrary.State(pet, installed);
            // Any state other than "new" means the pet is installed, and the installed package
            // with the same Id tells whether it is enabled.
            bool enabled = state != "new" && Packages.IsEnabled(installed.First(p => p.Id == pet.Id));
            // Size is in bytes; dividing by 1048576 gives MB, printed right-aligned in 6
            // characters with one decimal, so 3145728 bytes prints as "   3.0 MB". The last column
            // shows the command to download the pet or update it, or "downloaded".
            Console.WriteLine("  {0} {1} {2} v{3} {4,6:0.0} MB  {5}", enabled ? "●" : " ", pet.Id.PadRight(22), pet.Name.PadRight(22), pet.Version.PadRight(5), pet.Size / 1048576.0, state == "new" ? "pet_wp get " + pet.Id : state == "update" ? "update: pet_wp get " + pet.Id : "downloaded");
        }
    }

    static void EnablePackage(PetPackage p)
    {
        try
        {
            Packages.Enable(p, false, true);
        }
        catch (PackageConflict)
        {
            // A PackageConflict is turned into a PetError that tells the user what to do, so Run
            // prints it without the "Error: " prefix.
            Fail(string.Format("You already have a pet called '{0}' that is not from a package — delete or rename it first.", p.Id));
        }
        Console.WriteLine("Enabled {0} ({1} v{2}).", p.Name, p.Id, p.Version);
    }

    static void MakePackage(List<string> rest)
    {
        ToolArgs args = new ToolArgs(rest, new string[0]);
        string positional = args.Positional.FirstOrDefault();
        string folder;
        string id;
        // The argument counts as a pet folder only if it is an existing directory with a pet.json.
        // Otherwise it is read as a pet id.
        if (positional != null && Directory.Exists(Store.FullPath(positional)) && File.Exists(Path.Combine(Store.FullPath(positional), "pet.json")))
        {
            // The trailing separator is trimmed so GetFileName returns the folder name rather than
            // "".
            folder = Store.FullPath(positional).TrimEnd('\\', '/');
            // The id comes from Pets.Slug applied to the folder name.
            id = Pets.Slug(Path.GetFileName(folder));
        }
        else
        {
            // With no argument, the id comes from Tools.PetID. The pet must have a pet.json in its
            // installed folder.
            id = positional ?? Tools.PetID(args);
            folder = PetPack.DirectoryFor(id);
            if (!File.Exists(Path.Combine(folder, "pet.json")))
            {
                Fail(string.Format("No pet called '{0}' (see: pet_wp list).", id));
            }
        }
        string output = args.Option("out");
        // When there is no --out and the folder is the pet's own installed folder,
        // CreateFromInstalled builds the package. Otherwise Create writes it to the --out path, or
        // to Packages.Dir as id plus Packages.Extension, and Read loads that file to report its
        // name, id and version.
        PetPackage made = output == null && folder == PetPack.DirectoryFor(id) ? Packages.CreateFromInstalled(id, args.Option("version"), args.Option("author"), args.Option("description")) : Packages.Read(Packages.Create(folder, output != null ? Store.FullPath(output) : Path.Combine(Packages.Dir, id + Packages.Extension), id, args.Option("version"), args.Option("author"), args.Option("description")));
        Console.WriteLine("Made {0} ({1} v{2}): {3}", made.Name, made.Id, made.Version, made.FilePath);
    }

    /// <summary>Runs a command. Return value is the exit code. Throws nothing.</summary>
    public static int Run(string[] argv)
    {
        // With no arguments the command is status. a1 and a2 are the first two words after the
        // command, or null when missing.
        string command = argv.Length > 0 ? argv[0] : "status";
        List<string> rest = argv.Skip(1).ToList();
        string a1 = rest.Count > 0 ? rest[0] : null;
        string a2 = rest.Count > 1 ? rest[1] : null;
        try
        {
            // Cases that return give their own exit code. Cases that break finish with 0.
            switch (command)
            {
                case "on": case "show": case "enable":
                    On();
                    break;
                case "off": case "hide": case "disable":
                    Off();
                    break;
                case "toggle":
                    // Hides the pet only when it is running and not already hidden. Otherwise On
                    // shows it, starting the process if needed.
                    if (Running() && Setting("enabled") != "0") { Off(); } else { On(); }
                    break;
                case "quit": case "stop":
                    Quit();
                    break;
                case "status":
                    Status();
                    break;
                case "list":
                    ListPets();
                    break;
                case "use":
                    Use(a1);
                    break;
                case "import":
                {
                    int code = Tools.Run("import-sheet", rest);
                    // After a successful import the pets are synced quietly. A sync failure does
                    // not change the import's exit code.
                    if (code == 0) { try { Library.Sync(true); } catch { } }
                    return code;
                }
                case "checklist":
                    return Tools.Run("checklist", rest);
                case "sync": case "sync-library": case "install-shared":
                    // The bool from Sync becomes exit code 0 or 1.
                    return Library.Sync(false) ? 0 : 1;
                case "share":
                    Share(a1);
                    break;
                case "delete": case "rm":
                    Delete(rest);
                    break;
                case "quiet":
                    ToggleSetting("quiet", a1, "1", "Hide during calls and presentations");
                    break;
                case "agent":
                    ToggleSetting("agents", a1, "1", "React when an AI agent is working");
                    break;
                case "agents":
                    return Tools.Run("agents", rest);
                case "behaviors": case "behaviours": case "info":
                    return Tools.Run("info", rest);
                case "validate":
                {
                    int code = Tools.Run("validate", rest);
                    if (code == 0)
                    {
                        // The confirmation is printed only when validate returns 0.
                        Console.WriteLine("No problems found.");
                    }
                    return code;
                }
                case "bind":
                    return Tools.Run("bind", rest);
                case "idle": case "typing":
                    if (a1 == null)
                    {
                        Fail(string.Format("Usage: pet_wp {0} <animation>   (see: pet_wp behaviors)", command));
                    }
                    // Rewritten as bind, with the command name as the trigger: "pet_wp idle wave"
                    // becomes bind idle wave. Words after the animation name are dropped.
                    return Tools.Run("bind", new List<string> { command, a1 });
                case "tune":
                    return Tools.Run("tune", rest);
                case "add":
                    return Tools.Run("add", rest);
                case "remove":
                    return Tools.Run("remove", rest);
                case "play":
                    Play(a1);
                    break;
                case "sleep":
                    RequireRunning();
                    Request("sleep");
                    Console.WriteLine("Good night.");
                    break;
                case "wake":
                    RequireRunning();
                    Request("wake");
                    break;
                case "sleep-after":
                    SleepAfter(a1);
                    break;
                case "size":
                    Size(a1);
                    break;
                case "eyes":
                    ToggleSetting("look", a1, "1", "Eyes follow mouse");
                    break;
                case "search":
                    ToggleSetting("search", a1, "1", "Search while the pointer is on another display");
                    break;
                case "tricks":
                    ToggleSetting("tricks", a1, "1", "Show off its moves when idle");
                    break;
                case "bubbles":
                    Bubbles(a1, a2);
                    break;
                case "say":
                    RequireRunning();
                    // Every remaining word is joined with single spaces into one request line, for
                    // example "say thought hi there".
                    Request("say " + string.Join(" ", rest));
                    break;
                case "follow-typing": case "come-to-typing":
                    ToggleSetting("follow_typing", a1, "1", "Come over when you type");
                    break;
                case "wander":
                    Wander(a1, a2);
                    break;
                case "flee": case "runaway":
                    ToggleSetting("flee", a1, "0", "Run away from the mouse");
                    break;
                case "menubar": case "tray":
                    ToggleSetting("menubar", a1, "1", "Tray icon");
                    break;
                case "fullscreen":
                    ToggleSetting("fullscreen", a1, "1", "Show over full-screen apps");
                    break;
                case "reset":
                    // The saved position is cleared even when the pet is not running. A running
                    // pet is also told to move right away.
                    Store.Clear("position");
                    if (Running())
                    {
                        Request("reset-position");
                    }
                    Console.WriteLine("Pet moved back to the corner.");
                    break;
                case "preview":
                    Preview();
                    break;
                case "packages":
                    ListPackages();
                    break;
                case "library":
                    ListLibrary();
                    break;
                case "get":
                {
                    if (a1 == null)
                    {
                        Fail("Usage: pet_wp get <pet>   (see: pet_wp library)");
                    }
                    // The pet id must match a catalog entry exactly. The package is downloaded
                    // first and then enabled through EnablePackage.
                    LibraryPet match = PetLibrary.Catalog().FirstOrDefault(p => p.Id == a1);
                    if (match == null)
                    {
                        Fail(string.Format("No pet '{0}' in the library (see: pet_wp library).", a1));
                    }
                    Console.Write("Downloading {0}…", match.Name);
                    PetPackage got = PetLibrary.Download(match, null, false);
                    Console.WriteLine(" done.");
                    EnablePackage(got);
                    break;
                }
                case "update-pets":
                {
                    int n = PetLibrary.UpdateInstalled();
                    // n is the number of pets UpdateInstalled brought up to date.
                    Console.WriteLine(n == 0 ? "Your pets are all up to date." : string.Format("{0} pet(s) updated.", n));
                    break;
                }
                case "add-package":
                    if (a1 == null)
                    {
                        Fail("Usage: pet_wp add-package <file.petpkg>");
                    }
                    // The path is made absolute with Store.FullPath before the package is added
                    // and enabled.
                    EnablePackage(Packages.Add(Store.FullPath(a1)));
                    break;
                case "enable-package":
                    if (a1 == null)
                    {
                        Fail("Usage: pet_wp enable-package <package>   (see: pet_wp packages)");
                    }
                    // If the argument names an existing file, its absolute path is passed to Find;
                    // otherwise the argument is passed as it is.
                    EnablePackage(Packages.Find(File.Exists(Store.FullPath(a1)) ? Store.FullPath(a1) : a1));
                    break;
                case "disable-package":
                    if (a1 == null)
                    {
                        Fail("Usage: pet_wp disable-package <pet>");
                    }
                    Packages.Disable(a1);
                    Console.WriteLine("Disabled '{0}' (the package is still in {1}).", a1, Packages.Dir);
                    break;
                case "make-package":
                    MakePackage(rest);
                    break;
                case "version": case "--version":
                    Console.WriteLine("Desktop Pets {0}", AppVersion.Value);
                    break;
                case "check-update": case "update":
                {
                    AppRelease release = AppUpdates.Check();
                    // A null release means no newer version was found.
                    if (release == null)
                    {
                        Console.WriteLine("Desktop Pets {0} is the newest version.", AppVersion.Value);
                    }
                    else
                    {
                        Console.WriteLine("Desktop Pets {0} is available (you have {1}):", release.Version, AppVersion.Value);
                        foreach (string note in release.Notes)
                        {
                            Console.WriteLine("  • " + note);
                        }
                        Console.WriteLine("Open Desktop Pets to update it in one click.");
                    }
                    break;
                }
                case "account":
                    Account();
                    break;
                case "sign-in": case "signin": case "login":
                    SignIn(a1);
                    break;
                case "sign-out": case "signout": case "logout":
                    SiteAccount.SignOut();
                    Console.WriteLine("Signed out. Your pets stay on this PC.");
                    break;
                case "share-online": case "upload":
                    // --again can appear anywhere after the command.
                    return ShareOnline(rest.Contains("--again"));
                case "auto-share":
                    ToggleSetting("share_pets", a1, "1", "Send the pets you make automatically");
                    break;
                // Commands passed straight to Tools.Run under the same name, with the remaining
                // arguments.
                case "selftest": case "ledges": case "typing-spot": case "contact": case "animations": case "triggers": case "import-sheet":
                    return Tools.Run(command, rest);
                case "help": case "-h": case "--help":
                    Console.WriteLine(Help);
                    break;
                default:
                    // An unknown command prints the help text and returns 1 without throwing.
                    Console.WriteLine("Unknown command '{0}'.", command);
                    Console.WriteLine();
                    Console.WriteLine(Help);
                    return 1;
            }
            return 0;
        }
        catch (Exception error)
        {
            // Every failure is printed to standard error, so standard output only ever holds
            // normal results.
            Console.Error.WriteLine(error is PetError ? error.Message : "Error: " + error.Message);
            return 1;
        }
    }
}
