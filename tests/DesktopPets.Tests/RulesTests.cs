/*
 * Checks the rules the pet_wp commands rely on: the Json parser and writer, ToolArgs splitting,
 * PetSettings defaults and limits, how validate, bind, tune and add-package treat broken pets and
 * packages, files in a pet's subfolder, and WebP sheet import. Most tests run commands in process
 * through Kit.Run and read exit codes, stderr text and files. They share the settings store and
 * the pets folder, so several of them clear settings or delete the pets they create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

/// <summary>The rules the jobs rest on: JSON, tool arguments, settings, broken pets and
/// packages, WebP sheets.</summary>
public class RulesTests
{
    [Fact]
    public void JsonRoundTripsAndSaysWhereItBreaks()
    {
        string text = "{\"name\": \"Zo\\u00eb \\\"Z\\\"\\n\\t/\\\\\", \"n\": [0, -1.5, 1e-05, 12345678901, 0.1],"
                    + " \"ok\": true, \"no\": null, \"o\": {}, \"a\": []}";
        // A leading byte order mark is accepted, and an object parses to a Dictionary whose key
        // order follows the text.
        var m = (Dictionary<string, object>)Json.Parse("\uFEFF" + text);
        Assert.Equal(new[] { "name", "n", "ok", "no", "o", "a" }, m.Keys);
        Assert.Equal("Zoë \"Z\"\n\t/\\", m["name"]);
        // Every number comes back as a double, 12345678901 included.
        Assert.Equal(new List<object> { 0.0, -1.5, 1e-05, 12345678901.0, 0.1 }, m["n"]);
        Assert.Equal((true, null), (m["ok"], m["no"]));
        string written = Json.Write(m);
        // Writing is stable: parsing the written text and writing it again gives the same string.
        Assert.Equal(written, Json.Write(Json.Parse(written)));
        // Nesting is indented two spaces per level, whole doubles are written without a fraction,
        // and 1e-05 keeps its exponent form.
        Assert.Contains("\"n\": [\n    0,\n    -1.5,\n    1e-05,\n    12345678901,\n    0.1\n  ],\n  \"ok\": true", written);
        Assert.Equal("\"\\u0001\"", Json.Write("\u0001"));
        // NaN is written as null, and an empty dictionary as {}.
        Assert.Equal("[\n  null,\n  {}\n]", Json.Write(new List<object> { double.NaN, new Dictionary<string, object>() }));

        // In order: empty input, trailing comma, missing comma, unterminated string, leading zero,
        // cut-off literal, trailing text, single quotes, unknown escape, no digit after the point,
        // and a raw control character inside a string.
        foreach (var bad in new[] { "", "{\"a\": 1,}", "[1 2]", "\"open", "{\"a\": 01}", "tru", "{} x", "{'a': 1}", "\"\\x\"", "[1.]", "\"a\u0001\"" })
            Assert.Throws<FormatException>(() => Json.Parse(bad));
        var error = Assert.Throws<FormatException>(() => Json.Parse("{\n  \"a\": [1,\n  }"));
        Assert.EndsWith("at line 3, column 3", error.Message);
    }

    [Fact]
    public void ToolArgsSplitsFlagsOptionsAndPositionals()
    {
        // The second array lists the flag names. Because --replace is a flag, --name takes "Big
        // Cat" as its value, and --cell takes its value after "=". The single-dash "-x" and the
        // bare "--" stay positional, and "--" does not end option parsing, since "--pet" after it
        // still becomes a flag.
        var a = new ToolArgs(new[] { "sheet.png", "--replace", "--name", "Big Cat", "--cell=10x20", "-x", "--", "--pet" },
                             new[] { "replace", "yes" });
        Assert.Equal(new[] { "sheet.png", "-x", "--" }, a.Positional);
        // A flag has no option value, so Option returns null for replace.
        Assert.Equal(("Big Cat", "10x20", (string)null), (a.Option("name"), a.Option("cell"), a.Option("replace")));
        // Sorted ordinally because the order of Flags is not part of the rule.
        Assert.Equal(new[] { "pet", "replace" }, a.Flags.OrderBy(f => f, StringComparer.Ordinal));
    }

    [Fact]
    public void MissingOrJunkSettingsReadAsDefaults()
    {
        string[] names = { "enabled", "menubar", "look", "search", "tricks", "follow_typing", "wander", "flee", "quiet",
                           "agents", "fullscreen", "bubbles", "bubbles_ai", "bubbles_reply", "bubbles_catchphrase",
                           "bubbles_thought", "bubbles_welcome", "bubbles_animate", "bubbles_quiet", "size", "sleep_minutes",
                           "position", "wander_speed", "wander_every", "wander_area", "bubbles_often", "bubbles_size",
                           "bubbles_seconds" };
        // Clears every listed setting, so each property below reads its default.
        foreach (var n in names) Store.Clear(n);
        var s = PetSettings.Load();
        Assert.True(s.Enabled && s.MenuBar && s.Look && s.Search && s.Tricks && s.FollowTyping && s.Quiet && s.Agents
                    && s.FullScreen && s.Bubbles && s.BubblesAi && s.BubblesAnimate);
        Assert.False(s.Wander || s.Flee || s.BubblesQuiet);
        Assert.True(new[] { SpeechKind.Reply, SpeechKind.Thought, SpeechKind.Catchphrase, SpeechKind.Welcome }.All(s.Says));
        // Size 1.0, 15 sleep minutes and no anchor position are the defaults.
        Assert.Equal((1.0, 15.0, false), (s.Size, s.SleepMinutes, s.Anchor.HasValue));
        Assert.Equal(("normal", "normal", WanderArea.Screen), (s.WanderSpeed, s.WanderEvery, s.WanderArea));
        Assert.Equal(("sometimes", "medium", 4.0), (s.BubblesOften, s.BubblesSize, s.BubblesSeconds));

        // Expected outcomes: size 9 is clamped to 3.0 and bubbles_seconds 99 to 10.0;
        // sleep_minutes -3 falls back to 15; unknown words for speed, area and often fall back to
        // their defaults; position "left" gives no anchor.
        var junk = new[] { ("size", "9"), ("sleep_minutes", "-3"), ("wander_speed", "warp"), ("wander_area", "moon"),
                           ("bubbles_often", "always"), ("bubbles_seconds", "99"), ("position", "left") };
        foreach (var (n, v) in junk) Store.Write(v, n);
        s = PetSettings.Load();
        Assert.Equal((3.0, 15.0, false), (s.Size, s.SleepMinutes, s.Anchor.HasValue));
        Assert.Equal(("normal", WanderArea.Screen, "sometimes", 10.0), (s.WanderSpeed, s.WanderArea, s.BubblesOften, s.BubblesSeconds));
        // Cleared again so later tests read defaults.
        foreach (var (n, _) in junk) Store.Clear(n);
    }

    [Fact]
    public void ABrokenPetJsonFailsValidateAndIsLeftAlone()
    {
        string dir = Kit.NewPet("broken-a");
        string path = Path.Combine(dir, "pet.json");
        string broken = "{\"name\": \"Broken\",\n \"animations\": {\n";
        File.WriteAllText(path, broken);
        var r = Kit.Run("validate");
        Assert.Equal(1, r.Code);
        Assert.Contains("is not valid JSON: expected a string key at line 3", r.Err);
        Assert.Equal(1, Kit.Run("bind", "click", "wave").Code);
        Assert.Equal(1, Kit.Run("tune", "idle", "fps=3").Code);
        // bind and tune must refuse a file they cannot parse and leave it byte for byte unchanged,
        // while list still shows the pet.
        Assert.Equal(broken, File.ReadAllText(path));
        Assert.Contains("broken-a", Kit.Run("list").Out);

        // Valid JSON whose only animation uses a row that validate must report as unusable.
        File.WriteAllText(path, "{\"animations\": {\"idle\": {\"row\": 40}}}");
        r = Kit.Run("validate");
        Assert.Equal(1, r.Code);
        Assert.Contains("broken-a: pet.json has no usable animations", r.Err);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Writes each text entry into a new archive at path and returns path, so a call can sit inside
    /// Kit.Run's arguments. Entry names with "/" become folders in the archive.
    /// </summary>
    static string Zip(string path, params (string name, string text)[] entries)
    {
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        return path;
    }

    [Fact]
    public void DamagedPackagesAreRefused()
    {
        string dir = Kit.TempDir();
        string junk = Path.Combine(dir, "junk.petpkg");
        // A short byte array that add-package must report as not a zip archive.
        File.WriteAllBytes(junk, new byte[] { 80, 75, 3, 4, 1, 2, 3 });
        var r = Kit.Run("add-package", junk);
        Assert.Equal(1, r.Code);
        Assert.Contains("not a zip archive", r.Err);

        // A real archive with a readme and a file under art/, but no pet.json anywhere.
        r = Kit.Run("add-package", Zip(Path.Combine(dir, "nopet.petpkg"), ("readme.txt", "hi"), ("art/sheet.png", "x")));
        Assert.Equal(1, r.Code);
        Assert.Contains("no pet.json inside", r.Err);

        // A package whose pet has nothing playable is checked before it goes live.
        r = Kit.Run("add-package", Zip(Path.Combine(dir, "hollow.petpkg"), ("hollow/pet.json", "{\"animations\": {}}")));
        Assert.Equal(1, r.Code);
        Assert.Contains("no usable animations", r.Err);
        // Nothing is installed for the hollow pet, no ".installing-*" staging folder is left
        // behind, and neither refused package is copied into Packages.Dir.
        Assert.False(Directory.Exists(PetPack.DirectoryFor("hollow")));
        Assert.Empty(Directory.GetDirectories(Store.PetsDir, ".installing-*"));
        Assert.False(File.Exists(Path.Combine(Packages.Dir, "junk.petpkg")) || File.Exists(Path.Combine(Packages.Dir, "nopet.petpkg")));
    }

    [Fact]
    public void PetFilesInASubfolderTravelWithThePet()
    {
        string dir = Kit.NewPet("nested-a");
        Directory.CreateDirectory(Path.Combine(dir, "extra"));
        Kit.Sheet(Path.Combine(dir, "extra", "wave.png"), 192, 208, 2, 2);
        // The sheet path is relative to the pet folder, so the pet now depends on a file inside
        // its subfolder.
        Assert.Equal(0, Kit.Run("tune", "wave", "sheet=extra/wave.png", "row=0", "frames=0,1").Code);
        Kit.WithLibrary(library =>
        {
            var r = Kit.Run("share", "nested-a");
            Assert.True(r.Code == 0, r.Err);
            // Sharing to the library copies the subfolder along with the pet.
            Assert.True(File.Exists(Path.Combine(library, "nested-a", "extra", "wave.png")));
        });
        var made = Kit.Run("make-package", "nested-a");
        Assert.True(made.Code == 0, made.Err);
        Assert.Equal(0, Kit.Run("disable-package", "nested-a").Code);
        Assert.Equal(0, Kit.Run("enable-package", "nested-a").Code);
        // Making, disabling and re-enabling the package leaves the nested sheet in place, and
        // validate still passes.
        Assert.True(File.Exists(Path.Combine(dir, "extra", "wave.png")));
        Assert.Equal(0, Kit.Run("validate").Code);
    }

    [Fact]
    public void AWebPSheetImportsPixelForPixel()
    {
        // The file name has a space in it; the imported pet id becomes "web-cat".
        string webp = Path.Combine(Kit.TempDir(), "Web Cat.webp");
        using (var image = SixLabors.ImageSharp.Image.Load<Rgba32>(Kit.CodexPng))
            SixLabors.ImageSharp.ImageExtensions.Save(image, webp, new WebpEncoder { FileFormat = WebpFileFormatType.Lossless });
        var r = Kit.Tool("import-sheet", webp);
        Assert.True(r.Code == 0, r.Err);
        var m = Kit.Manifest("web-cat");
        // The imported sheet keeps WebP as its format, and the layout is recognised as codex-v1.
        Assert.Equal(("spritesheet.webp", "codex-v1"), (m["sheet"], m["format"]));
        Assert.Equal(8.0, Kit.Anim("web-cat", "run_left")["frames"]);
        var frame = PetPack.Load("web-cat").Frames["run_left"][3];
        // Frame 3 of run_left must hold the colour Kit gives the cell in row 2, column 3, and its
        // corner pixel must stay fully transparent.
        Assert.Equal(Kit.CellColor(2, 3).ToArgb(), frame.Image.GetPixel(96, 200).ToArgb());
        Assert.Equal(0, frame.Image.GetPixel(10, 10).A);
    }
}
