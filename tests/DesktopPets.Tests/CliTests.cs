/*
 * Each test runs the command line through Kit.Run, or a wp_pet tool through Kit.Tool, then checks
 * the exit code and printed text. It reads the results back from disk through the classes the pet
 * itself uses: Kit.Manifest, Kit.Anim and Kit.Behaviors for pet.json, Store for settings,
 * PetPack.Load for cut frames, and Packages and Library for packages and the shared library.
 * Kit.Requests is read before and after a command, so a test can see whether a "reload" was queued
 * for the running pet. No two tests create a pet of the same id, so folders left by one test do
 * not meet another's names. Library tests run inside Kit.WithLibrary, which hands the body the
 * library folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

/// <summary>The command-line jobs of pet_wp (and the wp_pet tools they hand on to), one test a
/// job, each on pets it makes itself.</summary>
public class CliTests
{
    [Fact]
    public void StatusAndListShowTheActivePet()
    {
        // Right after NewPet, status reports this pet as the one in use, shown by its display name
        // "Pet status-a".
        Kit.NewPet("status-a");
        var status = Kit.Run();
        Assert.Equal(0, status.Code);
        Assert.Contains("Using:        Pet status-a", status.Out);
        Assert.Contains("OFF (not running)", status.Out);
        // In list, ● marks the active pet, followed by its id and its display name.
        Assert.Matches(@"● status-a\s+Pet status-a", Kit.Run("list").Out);
    }

    [Fact]
    public void UseSwitchesThePet()
    {
        Kit.NewPet("use-a");
        Kit.NewPet("use-b");
        // use writes the id to the stored "active" setting and queues a reload request.
        Assert.Equal(0, Kit.Run("use", "use-a").Code);
        Assert.Equal("use-a", Store.Read("active"));
        Assert.Equal("reload", Kit.Requests().Last());
        // An unknown id exits 1 and leaves "active" as it was.
        Assert.Equal(1, Kit.Run("use", "no-such-pet").Code);
        Assert.Equal("use-a", Store.Read("active"));
    }

    [Fact]
    public void ImportReadsACodexSheetWithNameIdAndReplace()
    {
        // With no --id, the id is derived from --name, so "Import Fox" becomes import-fox.
        var r = Kit.Run("import", Kit.CodexPng, "--name", "Import Fox");
        Assert.Equal(0, r.Code);
        var m = Kit.Manifest("import-fox");
        Assert.Equal("Import Fox", m["name"]);
        Assert.Equal("codex-v1", m["format"]);
        // Each row of the standard sheet becomes an animation named by CodexRow.Rows at the same
        // index, with the frame count from Kit.CodexFrames. JSON numbers come back as double,
        // hence the cast.
        for (int row = 0; row < Kit.CodexFrames.Length; row++)
            Assert.Equal((double)Kit.CodexFrames[row], Kit.Anim("import-fox", CodexRow.Rows[row].Name)["frames"]);

        // A second import under the same id is refused; --replace swaps the sheet and keeps bindings.
        Assert.Equal(0, Kit.Run("bind", "click", "jump", "--pet", "import-fox").Code);
        // The click binding set just before is what the replace must keep.
        Assert.Equal(1, Kit.Run("import", Kit.CodexPng, "--name", "Import Fox").Code);
        Assert.Equal(0, Kit.Run("import", Kit.CodexPng, "--replace", "--name", "Import Fox").Code);
        // After --replace, click still maps to jump.
        Assert.Equal("jump", Kit.Behaviors("import-fox")["click"]);

        // Given only --id, the pet's name becomes "codex" rather than the id.
        Assert.Equal(0, Kit.Run("import", Kit.CodexPng, "--id", "import-fox2").Code);
        Assert.Equal("codex", Kit.Manifest("import-fox2")["name"]);
    }

    [Fact]
    public void ImportCutsOtherSheetsByCell()
    {
        // The sheet has 100×100 cells, with rows of 3 and 2 frames. Importing it without --cell
        // exits 1; only the run with --cell 100x100 succeeds.
        string sheet = Kit.Sheet(Path.Combine(Kit.TempDir(), "Small Blob.png"), 100, 100, 3, 3, 2);
        Assert.Equal(1, Kit.Run("import", sheet).Code);
        Assert.Equal(0, Kit.Run("import", sheet, "--cell", "100x100").Code);
        // The id comes from the file name, so "Small Blob.png" gives small-blob.
        var m = Kit.Manifest("small-blob");
        Assert.Equal(new List<object> { 100.0, 100.0 }, m["cell"]);
        // The first row is named idle and the second row1, each with its own frame count.
        Assert.Equal(3.0, Kit.Anim("small-blob", "idle")["frames"]);
        Assert.Equal(2.0, Kit.Anim("small-blob", "row1")["frames"]);
        // PetPack really cuts three idle bitmaps at the given cell size, not only a count in the
        // manifest.
        Assert.Equal(3, PetPack.Load("small-blob").Frames["idle"].Count);
    }

    [Fact]
    public void ImportSheetTakesCodexAndPetFolders()
    {
        // A Codex pet folder: pet.json names the pet and its sheet.
        string codex = Path.Combine(Kit.TempDir(), "download");
        Directory.CreateDirectory(codex);
        File.Copy(Kit.CodexPng, Path.Combine(codex, "spritesheet.png"));
        File.WriteAllText(Path.Combine(codex, "pet.json"), "{\"id\": \"x\", \"displayName\": \"Folder Fox\", \"spritesheetPath\": \"spritesheet.png\"}");
        // The id follows displayName "Folder Fox" (folder-fox), not pet.json's own "id" of x.
        Assert.Equal(0, Kit.Tool("import-sheet", codex).Code);
        Assert.Equal("Folder Fox", Kit.Manifest("folder-fox")["name"]);
        // idle gets the 6 frames of the sheet named by spritesheetPath.
        Assert.Equal(6.0, Kit.Anim("folder-fox", "idle")["frames"]);

        // An installed pet's own folder is copied whole, pet.json included.
        Kit.EditManifest("folder-fox", m => m["behaviors"] = new Dictionary<string, object> { ["click"] = "jump" });
        // The click binding added just before survives the copy under the new --id, so the
        // manifest is carried over rather than rebuilt from the sheet.
        Assert.Equal(0, Kit.Tool("import-sheet", PetPack.DirectoryFor("folder-fox"), "--id", "folder-fox-copy").Code);
        Assert.Equal("jump", Kit.Behaviors("folder-fox-copy")["click"]);
        Assert.True(File.Exists(Path.Combine(PetPack.DirectoryFor("folder-fox-copy"), "spritesheet.png")));
    }

    [Fact]
    public void ChecklistPassesOnlyWhenEveryBehaviourHasAnAnimation()
    {
        // A pet from NewPet lacks some behaviours' animations, so checklist exits 1. It marks idle
        // with ✓ and sleep with ✗, plus a hint naming the animation to add.
        Kit.NewPet("check-v1");
        var v1 = Kit.Run("checklist");
        Assert.Equal(1, v1.Code);
        Assert.Matches(@"✓ idle\s+idle", v1.Out);
        Assert.Matches(@"✗ sleep\s+no animation — add one named sleep", v1.Out);

        // A v2 sheet: look rows 9–10 and extra rows sleep, typing, wake, fall, land.
        string v2 = Kit.Sheet(Path.Combine(Kit.TempDir(), "full.png"), 192, 208, 8,
                              Kit.CodexFrames.Concat(new[] { 8, 8, 4, 4, 4, 4, 4 }).ToArray());
        // The sheet is imported as check-v2 and then made active, and checklist is run only after
        // that switch.
        Assert.Equal(0, Kit.Run("import", v2, "--id", "check-v2").Code);
        Assert.Equal(0, Kit.Run("use", "check-v2").Code);
        var full = Kit.Run("checklist");
        Assert.Equal(0, full.Code);
        // The two look rows of 8 frames each give 16 directions.
        Assert.Contains("16 look directions", full.Out);
        // A full pass counts one more behavior than Triggers.All.Length.
        Assert.Contains($"Complete: all {Triggers.All.Length + 1} behaviors have animations.", full.Out);
    }

    [Fact]
    public void BehaviorsShowsAnimationsAndTriggers()
    {
        Kit.NewPet("info-a");
        var r = Kit.Run("behaviors");
        Assert.Equal(0, r.Code);
        Assert.Contains("Pet info-a  (info-a)", r.Out);
        // run_right is row 1 with 8 frames at 12 fps. An unbound click shows its default, wave.
        Assert.Matches(@"run_right\s+8 frames @ 12 fps\s+spritesheet.png row 1", r.Out);
        Assert.Matches(@"click\s+→ wave \(default\)", r.Out);
        // info prints exactly the same text as behaviors.
        Assert.Equal(r.Out, Kit.Run("info").Out);
    }

    [Fact]
    public void ValidateExitsOneOnProblems()
    {
        Kit.NewPet("valid-a");
        var ok = Kit.Run("validate");
        Assert.Equal(0, ok.Code);
        Assert.Contains("No problems found.", ok.Out);

        // Two faults are added: click bound to an animation that does not exist, and an animation
        // at row 20, past the sheet's rows. validate then exits 1 and names both.
        Kit.EditManifest("valid-a", m =>
        {
            m["behaviors"] = new Dictionary<string, object> { ["click"] = "nope" };
            J.Obj(m["animations"])["ghost"] = new Dictionary<string, object> { ["row"] = 20.0 };
        });
        var bad = Kit.Run("validate");
        Assert.Equal(1, bad.Code);
        Assert.Contains("behavior 'click' uses missing animation 'nope'", bad.Out);
        Assert.Contains("row 20 is outside spritesheet.png", bad.Out);
    }

    [Fact]
    public void AnimationsListsNamesInOrder()
    {
        Kit.NewPet("anims-a");
        var r = Kit.Run("animations");
        Assert.Equal(0, r.Code);
        // "failed" also lends its first frames to "fall" and "carried".
        var expected = CodexRow.Rows.Select(x => x.Name).Concat(new[] { "fall", "carried" }).OrderBy(n => n, StringComparer.Ordinal);
        // The output holds one name per line, sorted ordinally, with empty lines dropped before
        // comparing.
        Assert.Equal(expected, r.Out.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void TriggersListsWhatPlaysForEach()
    {
        Kit.NewPet("trig-a");
        var lines = Kit.Run("triggers").Out.Split('\n');
        // Each trigger line has three tab-separated fields: trigger, comma-joined animations and
        // description. For sleep the middle field is empty, as no animation is bound.
        Assert.Contains("idle\tidle\tstanding around", lines);
        Assert.Contains("fidget\twave,jump,waiting,review\tnow and then while idle (a pool)", lines);
        Assert.Contains("sleep\t\tasleep after a while without input", lines);
        // Only trigger lines contain a tab, so their count equal to Triggers.All.Length means one
        // line per trigger.
        Assert.Equal(Triggers.All.Length, lines.Count(l => l.Contains("\t")));
    }

    [Fact]
    public void BindWritesBehaviors()
    {
        Kit.NewPet("bind-a");
        // A comma list is stored as a JSON array.
        Assert.Equal(0, Kit.Run("bind", "click", "jump,wave").Code);
        Assert.Equal(new List<object> { "jump", "wave" }, Kit.Behaviors("bind-a")["click"]);
        Assert.Equal("reload", Kit.Requests().Last());
        // "none" stores an explicit null, which PetPack reads as an empty list, so hover plays
        // nothing.
        Assert.Equal(0, Kit.Run("bind", "hover", "none").Code);
        Assert.True(Kit.Behaviors("bind-a").ContainsKey("hover") && Kit.Behaviors("bind-a")["hover"] == null);
        Assert.Empty(PetPack.Load("bind-a").BehaviorList(Trigger.Hover));
        // "default" removes the key altogether rather than storing a value.
        Assert.Equal(0, Kit.Run("bind", "click", "default").Code);
        Assert.False(Kit.Behaviors("bind-a").ContainsKey("click"));

        // Both failing binds, one to an unknown animation and one to the unknown trigger petted,
        // exit 1 and leave pet.json byte for byte unchanged.
        string before = File.ReadAllText(Path.Combine(PetPack.DirectoryFor("bind-a"), "pet.json"));
        Assert.Equal(1, Kit.Run("bind", "click", "nope").Code);
        Assert.Equal(1, Kit.Run("bind", "petted", "wave").Code);
        Assert.Equal(before, File.ReadAllText(Path.Combine(PetPack.DirectoryFor("bind-a"), "pet.json")));
    }

    [Fact]
    public void IdleAndTypingBindTheirTriggers()
    {
        Kit.NewPet("idle-a");
        // idle and typing bind animations to the triggers of the same name.
        Assert.Equal(0, Kit.Run("idle", "wave").Code);
        Assert.Equal(0, Kit.Run("typing", "jump").Code);
        Assert.Equal("wave", Kit.Behaviors("idle-a")["idle"]);
        Assert.Equal("jump", Kit.Behaviors("idle-a")["typing"]);
    }

    [Fact]
    public void TuneOverridesAndCreatesAnimations()
    {
        Kit.NewPet("tune-a");
        // Each key=value sets one field of the animation. frames=0,2 picks frames 0 and 2, so the
        // loaded idle has 2 bitmaps.
        Assert.Equal(0, Kit.Run("tune", "idle", "fps=12", "frames=0,2", "shake=1.5", "repeat=3").Code);
        var idle = Kit.Anim("tune-a", "idle");
        Assert.Equal(12.0, idle["fps"]);
        Assert.Equal(new List<object> { 0.0, 2.0 }, idle["frames"]);
        Assert.Equal(1.5, idle["shake"]);
        Assert.Equal(3.0, idle["repeat"]);
        Assert.Equal(2, PetPack.Load("tune-a").Frames["idle"].Count);
        Assert.Equal("reload", Kit.Requests().Last());

        // tune on the missing animation spin fails when it gets no row, and a non-numeric fps
        // fails too.
        Assert.Equal(1, Kit.Run("tune", "spin", "fps=5").Code);
        Assert.Equal(1, Kit.Run("tune", "idle", "fps=fast").Code);
        // With row=3 and frames=0,1, spin is created and loads 2 frames.
        Assert.Equal(0, Kit.Run("tune", "spin", "row=3", "frames=0,1").Code);
        Assert.Equal(2, PetPack.Load("tune-a").Frames["spin"].Count);
    }

    [Fact]
    public void AddBuildsAStripFromAFolderOrAStrip()
    {
        string dir = Kit.NewPet("add-a");
        string frames = Kit.TempDir();
        // Natural order: 1, 2, 10.
        foreach (var n in new[] { 1, 2, 10 })
            using (var bmp = new Bitmap(60, 80))
            {
                // Each frame is a plain 60×80 fill in a colour keyed by its number, so the strip's
                // third cell can be matched to frame 10.
                using (var g = Graphics.FromImage(bmp)) g.Clear(Kit.CellColor(n, 0));
                bmp.Save(Path.Combine(frames, n + ".png"), ImageFormat.Png);
            }
        // --fps sets the speed, and --on hop binds the trigger hop to the new animation.
        Assert.Equal(0, Kit.Run("add", "hop", frames, "--fps", "9", "--on", "hop").Code);
        using (var strip = new Bitmap(Path.Combine(dir, "hop.png")))
        {
            // Three frames in 192×208 cells make a 576×208 strip.
            Assert.Equal(new Size(3 * 192, 208), strip.Size);
            // At x 480, the middle of the third cell, and y 200, near its bottom, lies frame 10's
            // colour. The cell's top-left at x 394, y 10 is transparent, so the 60×80 frame is
            // placed inside the cell, not stretched over it.
            Assert.Equal(Kit.CellColor(10, 0).ToArgb(), strip.GetPixel(2 * 192 + 96, 200).ToArgb());
            Assert.Equal(0, strip.GetPixel(2 * 192 + 10, 10).A);
        }
        var hop = Kit.Anim("add-a", "hop");
        // The animation points at its own strip file, hop.png.
        Assert.Equal("hop.png", hop["sheet"]);
        Assert.Equal(3.0, hop["frames"]);
        Assert.Equal(9.0, hop["fps"]);
        Assert.Equal("hop", Kit.Behaviors("add-a")["hop"]);

        string two = Kit.Sheet(Path.Combine(frames, "strip.png"), 192, 208, 2, 2);
        // A strip already cut in 192×208 cells is read as 2 frames without extra options.
        Assert.Equal(0, Kit.Run("add", "spin", two).Code);
        Assert.Equal(2, PetPack.Load("add-a").Frames["spin"].Count);
    }

    [Fact]
    public void RemoveDropsTheAnimationItsBindingAndItsStrip()
    {
        string dir = Kit.NewPet("remove-a");
        string strip = Kit.Sheet(Path.Combine(Kit.TempDir(), "strip.png"), 192, 208, 2, 2);
        Assert.Equal(0, Kit.Run("add", "hop", strip, "--on", "hop").Code);
        // Removing hop drops its manifest entry, its hop binding and its own hop.png.
        Assert.Equal(0, Kit.Run("remove", "hop").Code);
        Assert.Null(Kit.Anim("remove-a", "hop"));
        Assert.False(Kit.Behaviors("remove-a").ContainsKey("hop"));
        Assert.False(File.Exists(Path.Combine(dir, "hop.png")));
        // wave lives on the shared spritesheet.png, so removing it keeps that file; a second
        // removal exits 1.
        Assert.Equal(0, Kit.Run("remove", "wave").Code);
        Assert.True(File.Exists(Path.Combine(dir, "spritesheet.png")));
        Assert.Equal(1, Kit.Run("remove", "wave").Code);
    }

    [Fact]
    public void ContactDrawsEveryAnimation()
    {
        Kit.NewPet("contact-a");
        string file = Path.Combine(Kit.TempDir(), "contact.png");
        var r = Kit.Run("contact", "--out", file);
        Assert.Equal(0, r.Code);
        // One contact row is expected per loaded animation.
        int rows = PetPack.Load("contact-a").Animations.Count;
        // With 20 animations, for example, the sheet would be 40 + 8·100 = 840 wide and 76 +
        // 20·142 = 2916 high.
        using (var sheet = new Bitmap(file))
        {
            // 8 half-size cells of 96 + 4 wide; each row 24 + 104 + 14 high.
            Assert.Equal(new Size(40 + 8 * 100, 76 + rows * 142), sheet.Size);
            // Idle's first frame, halved, in the first row (at 20, 56 + 24).
            Assert.Equal(Kit.CellColor(0, 0).ToArgb(), sheet.GetPixel(20 + 48, 80 + 90).ToArgb());
        }
    }

    [Fact]
    public void PreviewWritesAnAnimatedGif()
    {
        Kit.NewPet("preview-a");
        // preview writes to this fixed temp path. The file is deleted first so that one left from
        // an earlier run cannot pass.
        string gif = Path.Combine(Path.GetTempPath(), "pet_preview.gif");
        File.Delete(gif);
        // The temporary HOME's viewer for GIFs, which xdg-open starts: it notes the file it was given.
        string home = Environment.GetEnvironmentVariable("HOME"), opened = Path.Combine(home, "opened");
        string viewer = Path.Combine(home, "viewer"), apps = Path.Combine(home, ".local", "share", "applications");
        // The viewer is a shell script that writes its first argument to the "opened" file.
        File.WriteAllText(viewer, "#!/bin/sh\necho \"$1\" > \"" + opened + "\"\n");
        Process.Start("chmod", "+x \"" + viewer + "\"").WaitForExit();
        Directory.CreateDirectory(apps);
        // This desktop entry and the mimeapps.list below make the script the default image/gif
        // handler under this HOME.
        File.WriteAllText(Path.Combine(apps, "gif-viewer.desktop"), "[Desktop Entry]\nType=Application\nName=Viewer\nExec=" + viewer + " %f\nMimeType=image/gif;\n");
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        File.WriteAllText(Path.Combine(home, ".config", "mimeapps.list"), "[Default Applications]\nimage/gif=gif-viewer.desktop\n");
        var r = Kit.Run("preview");
        Assert.True(r.Code == 0, r.Err);
        Assert.Contains("Opened " + gif, r.Out);
        // The viewer may write after preview has returned, so the test polls for up to 100 × 100
        // ms, that is 10 seconds.
        for (int i = 0; i < 100 && !File.Exists(opened); i++) System.Threading.Thread.Sleep(100);
        Assert.Equal(gif, File.ReadAllText(opened).Trim());
        using (var image = Image.FromFile(gif))
        {
            Assert.Equal(ImageFormat.Gif.Guid, image.RawFormat.Guid);
            // The GIF is 360 wide and 312 + 96 = 408 high.
            Assert.Equal(new Size(360, 312 + 96), image.Size);
            // It must hold more frames than the standard sheet's frames summed over all rows.
            Assert.True(image.GetFrameCount(FrameDimension.Time) > Kit.CodexFrames.Sum());
        }
    }

    [Fact]
    public void EverySettingCommandWritesItsSettingAndAsksForReload()
    {
        // The cases run in order and some rely on earlier ones: "bubbles toggle" flips the "0"
        // written by "bubbles off" to "1", and "size 1.2x" overrides "size large". A bare "30s" is
        // 30/60 = 0.5 minutes, a bare 10 means minutes, and "never" stores 0.
        var cases = new[]
        {
            ("sleep-after 30s", "sleep_minutes", "0.5"), ("sleep-after 10", "sleep_minutes", "10"),
            ("sleep-after never", "sleep_minutes", "0"), ("size large", "size", "1.5"), ("size 1.2x", "size", "1.2"),
            ("eyes off", "look", "0"), ("search off", "search", "0"), ("tricks off", "tricks", "0"),
            ("follow-typing off", "follow_typing", "0"), ("bubbles off", "bubbles", "0"), ("bubbles toggle", "bubbles", "1"),
            ("bubbles ai off", "bubbles_ai", "0"), ("bubbles reply off", "bubbles_reply", "0"),
            ("bubbles catchphrase off", "bubbles_catchphrase", "0"), ("bubbles thought off", "bubbles_thought", "0"),
            ("bubbles welcome off", "bubbles_welcome", "0"), ("bubbles animate off", "bubbles_animate", "0"),
            ("bubbles quiet on", "bubbles_quiet", "1"), ("bubbles often rarely", "bubbles_often", "rarely"),
            ("bubbles size large", "bubbles_size", "large"), ("bubbles seconds 6", "bubbles_seconds", "6"),
            ("wander on", "wander", "1"), ("wander speed fast", "wander_speed", "fast"),
            ("wander every rarely", "wander_every", "rarely"), ("wander area windows", "wander_area", "windows"),
            ("flee on", "flee", "1"), ("tray off", "menubar", "0"), ("fullscreen off", "fullscreen", "0"),
            ("quiet off", "quiet", "0"), ("agent off", "agents", "0"), ("auto-share off", "share_pets", "0"),
        };
        // For each case the raw stored string is checked, along with exactly one new request,
        // "reload".
        foreach (var (command, file, value) in cases)
        {
            int before = Kit.Requests().Length;
            var r = Kit.Run(command.Split(' '));
            Assert.True(r.Code == 0, command + ": " + r.Err);
            Assert.Equal(value, Store.Read(file));
            Assert.Equal(new[] { "reload" }, Kit.Requests().Skip(before));
        }
        // Each bad value exits 1. The read-back below shows the values stayed: size is still 1.2
        // after "size 5" and bubbles seconds still 6 after "20".
        foreach (var wrong in new[] { "size 5", "sleep-after soon", "bubbles seconds 20", "wander area moon", "eyes maybe" })
            Assert.Equal(1, Kit.Run(wrong.Split(' ')).Code);

        // The pet reads back what the commands wrote.
        var s = PetSettings.Load();
        // PetSettings parses the stored strings: "tray off" clears MenuBar, "agent off" clears
        // Agents and "wander area windows" gives WanderArea.Windows.
        Assert.Equal(1.2, s.Size);
        Assert.Equal(0, s.SleepMinutes);
        Assert.False(s.Look || s.Search || s.Tricks || s.FollowTyping || s.MenuBar || s.FullScreen || s.Quiet || s.Agents);
        Assert.True(s.Wander && s.Flee && s.Bubbles && s.BubblesQuiet);
        Assert.False(s.BubblesAi || s.BubblesAnimate);
        Assert.Equal(("rarely", "large", 6.0), (s.BubblesOften, s.BubblesSize, s.BubblesSeconds));
        Assert.Equal(("fast", "rarely", WanderArea.Windows), (s.WanderSpeed, s.WanderEvery, s.WanderArea));

        Store.Write("10,20", "position");
        // reset removes the stored position written just before.
        Assert.Equal(0, Kit.Run("reset").Code);
        Assert.Null(Store.Read("position"));
    }

    [Fact]
    public void MakePackagePacksAPetAndPackagesListsIt()
    {
        string dir = Kit.NewPet("pack-a");
        // --version and --author end up in package.json.
        var r = Kit.Run("make-package", "pack-a", "--version", "2.1", "--author", "Tess");
        Assert.True(r.Code == 0, r.Err);
        // Without --out, the package is written to Packages.Dir as the id plus .petpkg.
        string file = Path.Combine(Packages.Dir, "pack-a.petpkg");
        using (var zip = ZipFile.OpenRead(file))
        {
            // The zip holds exactly these four entries, compared in ordinal order.
            Assert.Equal(new[] { "package.json", "pet.json", "preview.png", "spritesheet.png" },
                         zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
            using (var reader = new StreamReader(zip.GetEntry("package.json").Open()))
            {
                var meta = (Dictionary<string, object>)Json.Parse(reader.ReadToEnd());
                Assert.Equal(("pack-a", "Pet pack-a", "2.1", "Tess"), (meta["id"], meta["name"], meta["version"], meta["author"]));
            }
        }
        // A .package marker appears in the installed pet's folder.
        Assert.True(File.Exists(Path.Combine(dir, ".package")));
        // packages shows the pet as active with ●, its display name, v2.1 and "enabled".
        Assert.Matches(@"● pack-a\s+Pet pack-a\s+v2.1\s+enabled", Kit.Run("packages").Out);

        // A loose pet folder, packed to a file of one's choosing.
        string loose = Path.Combine(Kit.TempDir(), "Loose Pet");
        Directory.CreateDirectory(loose);
        foreach (var f in new[] { "pet.json", "spritesheet.png" }) File.Copy(Path.Combine(dir, f), Path.Combine(loose, f));
        string output = Path.Combine(Kit.TempDir(), "loose.petpkg");
        // A loose folder's id comes from its name, so "Loose Pet" gives loose-pet. A null Error
        // means the file reads back as a valid package.
        Assert.Equal(0, Kit.Run("make-package", loose, "--out", output).Code);
        Assert.Equal(("loose-pet", null), (Packages.Read(output).Id, Packages.Read(output).Error));
    }

    [Fact]
    public void DisableAndEnablePackage()
    {
        string dir = Kit.NewPet("toggle-pkg");
        Assert.Equal(0, Kit.Run("make-package", "toggle-pkg").Code);
        // Disabling deletes the installed folder, so the pet leaves the installed list. The
        // package stays listed, with no ● and no "enabled" after its version.
        Assert.Equal(0, Kit.Run("disable-package", "toggle-pkg").Code);
        Assert.False(Directory.Exists(dir));
        Assert.DoesNotContain("toggle-pkg", Pets.InstalledIDs());
        Assert.Matches(@"  toggle-pkg\s+Pet toggle-pkg\s+v1.0\s+$", Kit.Run("packages").Out.Split('\n').First(l => l.Contains("toggle-pkg")));

        // Enabling reinstalls from the package with all 6 idle frames, and the folder's marker
        // then carries the package file's Sha.
        Assert.Equal(0, Kit.Run("enable-package", "toggle-pkg").Code);
        Assert.Equal(6, PetPack.Load("toggle-pkg").Frames["idle"].Count);
        Assert.Equal(Packages.Read(Path.Combine(Packages.Dir, "toggle-pkg.petpkg")).Sha, Packages.Marker("toggle-pkg").Sha);
        // An id that was never packaged cannot be disabled and exits 1.
        Assert.Equal(1, Kit.Run("disable-package", "status-never-packed").Code);
    }

    [Fact]
    public void AddPackageCopiesAndInstallsIt()
    {
        string dir = Kit.NewPet("source-pkg");
        string output = Path.Combine(Kit.TempDir(), "shared.petpkg");
        // The package is made before wave is removed, so it still holds wave.
        Assert.Equal(0, Kit.Run("make-package", "source-pkg", "--out", output).Code);
        Assert.Equal(0, Kit.Run("remove", "wave", "--pet", "source-pkg").Code);
        Assert.Equal(1, Kit.Run("add-package", output).Code);   // a pet of that id not from a package
        // Once the folder is gone, add-package copies the file to Packages.Dir, installs it
        // (bringing wave back from the package) and leaves it enabled.
        Directory.Delete(dir, true);

        var r = Kit.Run("add-package", output);
        Assert.True(r.Code == 0, r.Err);
        Assert.True(File.Exists(Path.Combine(Packages.Dir, "source-pkg.petpkg")));
        Assert.NotNull(Kit.Anim("source-pkg", "wave"));
        Assert.True(Packages.IsEnabled(Packages.Find("source-pkg")));
    }

    [Fact]
    public void SyncBringsLibraryPetsInAndSendsLocalPetsOut()
    {
        Store.Clear("repo");
        // With the stored "repo" setting cleared, sync exits 1.
        Assert.Equal(1, Kit.Run("sync").Code);
        Kit.NewPet("sync-local");
        Kit.WithLibrary(library =>
        {
            // A loose sheet in the library is imported under the file's stem as team_mate, named
            // "Team Mate", and gets a .shared-stamp. In the same run the local pet sync-local goes
            // out as a library folder whose Library.Stamp equals the local one.
            File.Copy(Kit.CodexPng, Path.Combine(library, "team_mate.png"));
            var r = Kit.Run("sync");
            Assert.True(r.Code == 0, r.Err);
            Assert.Equal("Team Mate", Kit.Manifest("team_mate")["name"]);
            Assert.True(File.Exists(Path.Combine(PetPack.DirectoryFor("team_mate"), ".shared-stamp")));
            Assert.True(File.Exists(Path.Combine(library, "sync-local", "pet.json")));
            Assert.Equal(Library.Stamp(PetPack.DirectoryFor("sync-local")), Library.Stamp(Path.Combine(library, "sync-local")));
        });
    }

    [Fact]
    public void SyncImportsALibrarySheetOnceAndAgainOnlyWhenItChanges()
    {
        Kit.WithLibrary(library =>
        {
            string sheet = Path.Combine(library, "space_cat.png");
            File.Copy(Kit.CodexPng, sheet);
            Assert.Contains("Imported sheet from library: space_cat", Kit.Run("sync").Out);
            string manifest = Path.Combine(PetPack.DirectoryFor("space_cat"), "pet.json");
            DateTime written = File.GetLastWriteTimeUtc(manifest);
            int requests = Kit.Requests().Length;

            // With the sheet unchanged, sync imports nothing and leaves the manifest's write time
            // alone. It queues no request and sends the imported pet back to the library as no
            // folder.
            var again = Kit.Run("sync");
            Assert.True(again.Code == 0, again.Err);
            Assert.DoesNotContain("Imported", again.Out);
            Assert.Equal(written, File.GetLastWriteTimeUtc(manifest));
            Assert.Equal(requests, Kit.Requests().Length);
            Assert.False(Directory.Exists(Path.Combine(library, "space_cat")));

            // Rewriting the sheet with a 3-frame first row counts as a change, so it is imported
            // again and idle has 3 frames.
            Kit.Sheet(sheet, 192, 208, 8, 3, 8, 8, 4, 5, 8, 6, 6, 6);
            Assert.Contains("Imported sheet from library: space_cat", Kit.Run("sync").Out);
            Assert.Equal(3.0, Kit.Anim("space_cat", "idle")["frames"]);
        });
    }

    [Fact]
    public void ShareCopiesAPetToTheLibrary()
    {
        string dir = Kit.NewPet("share-a");
        Kit.WithLibrary(library =>
        {
            // share copies the whole folder into the library. The local .shared-stamp holds
            // Library.Stamp of that copy, and the copy itself carries no stamp file.
            Assert.Equal(0, Kit.Run("share", "share-a").Code);
            Assert.True(File.Exists(Path.Combine(library, "share-a", "spritesheet.png")));
            Assert.Equal(Library.Stamp(Path.Combine(library, "share-a")), File.ReadAllText(Path.Combine(dir, ".shared-stamp")).Trim());
            Assert.False(File.Exists(Path.Combine(library, "share-a", ".shared-stamp")));
            // Sharing an unknown pet exits 1.
            Assert.Equal(1, Kit.Run("share", "no-such-pet").Code);
        });
    }

    [Fact]
    public void DeleteRemovesAPetHereAndFromTheLibrary()
    {
        string dir = Kit.NewPet("delete-a");
        Kit.WithLibrary(library =>
        {
            Assert.Equal(0, Kit.Run("share", "delete-a").Code);
            File.Copy(Kit.CodexPng, Path.Combine(library, "delete-a.png"));
            // delete --yes removes the local folder, the library folder and a loose library sheet
            // of the same id, and leaves no active pet. A second delete exits 1.
            Assert.Equal(0, Kit.Run("delete", "delete-a", "--yes").Code);
            Assert.False(Directory.Exists(dir));
            Assert.False(Directory.Exists(Path.Combine(library, "delete-a")));
            Assert.False(File.Exists(Path.Combine(library, "delete-a.png")));
            Assert.Null(Store.Read("active"));
            Assert.Equal(1, Kit.Run("delete", "delete-a", "--yes").Code);
        });
    }

    [Fact]
    public void VersionHelpAndUnknownCommand()
    {
        var version = Kit.Run("version");
        // version prints a single line with the product name and version.
        Assert.Equal((0, "Desktop Pets 1.4.0"), (version.Code, version.Out.Trim()));
        var help = Kit.Run("help");
        Assert.Equal(0, help.Code);
        // help includes the usage line for import.
        Assert.Contains("pet_wp import <sheet.png|codex-pet-folder>", help.Out);
        var unknown = Kit.Run("frobnicate");
        Assert.Equal(1, unknown.Code);
        // An unknown command exits 1 and is followed by usage that includes list.
        Assert.StartsWith("Unknown command 'frobnicate'.", unknown.Out);
        Assert.Contains("pet_wp list", unknown.Out);
        // The tool's unknown-command exit code is 2, unlike pet_wp's 1.
        Assert.Equal(2, Kit.Tool("frobnicate").Code);
    }

    [Fact]
    public void SelftestPassesEveryCheck()
    {
        Kit.NewPet("selftest-a");
        var r = Kit.Run("selftest");
        // On failure the assert message carries both the output and the errors of selftest.
        Assert.True(r.Code == 0, r.Out + r.Err);
    }
}
