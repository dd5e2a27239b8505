/*
 * Runs the pet's command-line tools. Run maps a command word to a handler, and PetID picks the pet
 * it acts on: either the --pet option or the stored active pet. Most handlers load a PetPack and
 * print or draw it. Import, bind, tune, add and remove change the pet's pet.json, and each of
 * those except import goes through EditManifest. EditManifest rebuilds a PetPack from the edited
 * dictionary before writing it back, then can ask the running pet to reload. Import builds a
 * manifest from a sheet's geometry, or copies a whole pet folder. It then makes the new pet active
 * when no installed pet is active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>Command-line tools: add an animation from a folder of frames, bind animations
/// to actions, and render contact sheets.</summary>
internal static class Tools
{
    /// <summary>
    /// Run prints this text verbatim for help and for any command it does not recognise, so keep it
    /// in step with the cases in Run's switch.
    /// </summary>
    public const string Usage = @"wp_pet — desktop pet (normally driven through `pet_wp`)

  wp_pet                                  run the pet (started at login)
  wp_pet list                             installed pets: id, name, * = active
  wp_pet info [--pet ID]                  animations, eyes and behaviors of a pet
  wp_pet validate [--pet ID]              like info, but exits 1 on any problem
  wp_pet animations [--pet ID]            animation names, one per line
  wp_pet triggers [--pet ID]              trigger <TAB> animations <TAB> description
  wp_pet import-sheet <sheet|codex-pet-folder> [--name NAME] [--id ID] [--cell WxH] [--replace]
  wp_pet bind <trigger> <anim[,anim…]|none|default> [--pet ID]
  wp_pet tune <anim> key=value… [--pet ID]
         keys: row frames(N or 0,1,4) fps repeat shake scale offset(x,y) effect(zzz|none) sheet cell(WxH)
         tuning an animation that does not exist yet creates it from the pet's sheet
  wp_pet add <anim> <frames-folder|strip.png> [--frames N] [--fps F] [--repeat N] [--on TRIGGER] [--pet ID]
         a folder of frame images, or one strip of equal cells (a 192×208-cell strip is used as-is)
  wp_pet checklist [--pet ID]             which triggers have an animation, and what is missing
  wp_pet remove <anim> [--pet ID]
  wp_pet contact --out FILE.png [--pet ID]  render every animation into one preview image
  wp_pet agents                           which AI agents look busy right now, and why
  wp_pet ledges                           window tops the pet can stand on (wander on top of windows)
  wp_pet sync                             sync pets between library and local (additive)
  wp_pet selftest                         behavior-engine tests + validate installed pets";

    /// <summary>
    /// Every handler signals a user error by throwing rather than by returning a code. Exit codes
    /// are 0 for success, 1 for a failed check or any exception, and 2 for an unknown command.
    /// </summary>
    public static int Run(string command, IList<string> rawArgs)
    {
        // The arguments are parsed once for every command. The names given here are the switches
        // that later code reads through args.Flags, as import-sheet does with "replace".
        var args = new ToolArgs(rawArgs, new[] { "replace", "yes" });
        try
        {
            switch (command)
            {
                case "sync":
                    // Sync returning false becomes exit code 1; the boolean argument is passed
                    // straight through.
                    return Library.Sync(false) ? 0 : 1;
                case "selftest":
                    return SelfTest.Run();
                case "list":
                    List();
                    return 0;
                case "info":
                    Info(args);
                    return 0;
                case "validate":
                    // validate prints the same report as info. Info returns false when the pack
                    // lists any problem, and that is what makes the exit code 1.
                    return Info(args) ? 0 : 1;
                case "animations":
                    // Ordinal ordering keeps the one-name-per-line output in the same order under
                    // every culture, which matters for scripts that read it.
                    foreach (var anim in PetPack.Load(PetID(args)).Animations.Keys.OrderBy(k => k, StringComparer.Ordinal))
                        Console.WriteLine(anim);
                    return 0;
                case "triggers":
                    var pack = PetPack.Load(PetID(args));
                    // Each line has three tab-separated columns: the raw trigger name, the
                    // comma-joined animations bound to it (empty when none), then the trigger's
                    // help text.
                    foreach (var trig in Triggers.All)
                        Console.WriteLine("{0}\t{1}\t{2}", Triggers.Raw(trig),
                                          string.Join(",", pack.BehaviorList(trig)), Triggers.Help(trig));
                    return 0;
                case "import-sheet":
                    ImportSheet(args);
                    return 0;
                case "bind":
                    BindTool(args);
                    return 0;
                case "tune":
                    Tune(args);
                    return 0;
                case "remove":
                    Remove(args);
                    return 0;
                case "contact":
                    Contact(args);
                    return 0;
                case "agents":
                    AgentsTool();
                    return 0;
                case "add":
                    Add(args);
                    return 0;
                case "checklist":
                    // checklist returns false when any behavior lacks an animation or the pack has
                    // problems, giving exit code 1.
                    return Checklist(args) ? 0 : 1;
                case "ledges":
                    Ledges(args);
                    return 0;
                // typing-spot is a probe command that prints twenty one-second readings of where
                // the pet would sit while the user types.
                case "typing-spot":
                    TypingSpotTool();
                    return 0;
                case "help": case "--help": case "-h":
                    Console.WriteLine(Usage);
                    return 0;
                default:
                    // An unknown command still prints usage but exits with 2, so a caller can tell
                    // a bad command word apart from a command that ran and failed.
                    Console.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception ex)
        {
            // Any exception ends here, not only PetError. Just its message goes to stderr, with no
            // stack trace, and the exit code is 1.
            Console.Error.WriteLine("Error: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Picks the pet a command acts on. An explicit --pet must match an installed id exactly.
    /// Otherwise the stored "active" value goes through Pets.Resolve. Either failure throws
    /// PetError, which Run reports as exit code 1.
    /// </summary>
    public static string PetID(ToolArgs args)
    {
        var requested = args.Option("pet");
        if (requested != null)
        {
            if (!Pets.InstalledIDs().Contains(requested))
                throw new PetError($"no pet named '{requested}' — see: pet_wp list");
            return requested;
        }
        // Whatever Pets.Resolve returns for the stored value is the pet used; a null result means
        // no pet can be chosen.
        var active = Pets.Resolve(Store.Read("active"));
        if (active == null)
            throw new PetError("no pets installed — import one with: pet_wp import <spritesheet.png>");
        return active;
    }

    /// <summary>Edit a pet's pet.json without destroying unknown fields (Dictionary throughout),
    /// then optionally tell the running pet to reload.</summary>
    public static PetPack EditManifest(string id, bool notify, Action<Dictionary<string, object>> change)
    {
        // The manifest is kept as a plain dictionary, so keys this code does not know about pass
        // through untouched. The change callback can throw to abort the edit before anything is
        // written.
        var dir = PetPack.DirectoryFor(id);
        var manifest = PetPack.ReadManifest(dir);
        change(manifest);
        // The PetPack is built from the edited dictionary before the write. If constructing it
        // throws, pet.json stays as it was.
        var pack = new PetPack(dir, id, manifest);
        PetPack.WriteManifest(manifest, dir);
        // Reload is requested only after the file is on disk, so the running pet reads the new
        // manifest.
        if (notify) Pets.Notify("reload");
        return pack;
    }

    /// <summary>
    /// Right-pads to a column width. A longer string is returned whole, so a long name pushes the
    /// rest of its line right instead of being cut.
    /// </summary>
    static string Pad(string s, int width) => s.Length >= width ? s : s + new string(' ', width - s.Length);

    /// <summary>
    /// Prints up to three decimals, drops trailing zeros, and always uses '.' as the separator. For
    /// example, 12.0 prints as 12, 7.5 as 7.5 and 1/3 as 0.333.
    /// </summary>
    static string Num(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    public static void List()
    {
        // The same Resolve call as PetID is applied to the stored value, so the '*' marks the pet
        // that commands would act on by default.
        var active = Pets.Resolve(Store.Read("active"));
        foreach (var id in Pets.InstalledIDs())
            Console.WriteLine("{0}\t{1}\t{2}", id, Pets.DisplayName(id), id == active ? "*" : "");
    }

    /// <summary>
    /// Prints a readable report of one pet and returns true only when the pack lists no problems;
    /// validate turns that into its exit status.
    /// </summary>
    public static bool Info(ToolArgs args)
    {
        var pack = PetPack.Load(PetID(args));
        Console.WriteLine("{0}  ({1})", pack.Name, pack.Id);
        Console.WriteLine("  Folder: " + pack.Dir);
        Console.WriteLine();
        Console.WriteLine("  Animations");
        foreach (var anim in pack.Animations.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            var spec = pack.Animations[anim];
            // Frames is indexed with every key of Animations, so the two dictionaries must share
            // keys or this lookup throws KeyNotFoundException.
            var frames = pack.Frames[anim];
            // PadRight(20) lines up the sheet/row column when the frame text is short. For
            // example, "6 frames @ 8 fps" is padded to 20 characters.
            var extra = string.Format("{0} frames @ {1} fps", frames.Count, Num(spec.Fps)).PadRight(20)
                      + string.Format("{0} row {1}", spec.Sheet, spec.Row);
            // Cells are listed only when they differ from the plain run 0..n-1. Columns [0,1,2]
            // add nothing, while [0,1,4] add " cells 0,1,4".
            if (spec.Columns != null && !spec.Columns.SequenceEqual(Enumerable.Range(0, spec.Columns.Count)))
                extra += " cells " + string.Join(",", spec.Columns);
            if (spec.RepeatCount > 1) extra += "  ×" + spec.RepeatCount;
            if (spec.Shake > 0) extra += "  shake " + Num(spec.Shake);
            if (spec.Effect != null) extra += "  effect " + spec.Effect;
            if (spec.Barrage != null) extra += $"  barrage {spec.Barrage.Count}× {spec.Barrage.Image}";
            if (spec.Bubble != null) extra += "  sleep bubble";
            if (spec.Slashes != null) extra += $"  {spec.Slashes.Count} slashes";
            if (spec.Crows != null) extra += $"  crows ({spec.Crows.ModeName})";
            Console.WriteLine("    {0} {1}", Pad(anim, 16), extra);
        }
        Console.WriteLine();
        // A pack with no look frames gets an explicit line saying the eyes stay still, rather than
        // silently omitting the eyes section.
        if (pack.LookFrames.Count == 0)
            Console.WriteLine("  Eyes: no look-direction frames — the pet will not follow the mouse");
        else
            Console.WriteLine("  Eyes: {0} look directions (rows {1}) follow the mouse",
                              pack.LookFrames.Count, string.Join(", ", pack.LookRows));
        Console.WriteLine();
        Console.WriteLine("  Behaviors  (pet_wp bind <trigger> <animation>)");
        foreach (var trig in Triggers.All)
        {
            var list = pack.BehaviorList(trig);
            var shown = list.Count == 0 ? "—" : string.Join(" | ", list);
            // An empty Sleep binding still has a visible result, so it is described instead of
            // shown as a dash.
            if (trig == Trigger.Sleep && list.Count == 0) shown = "(still pose + z's)";
            // "(default)" marks a non-empty list that the manifest did not set for this trigger
            // itself. Explicit bindings and empty lists get no mark.
            var note = pack.ExplicitBehaviors.Contains(trig) || list.Count == 0 ? "" : " (default)";
            // Padding the trigger to 13 and the bound list to 26 characters keeps the help text in
            // one column for typical names.
            Console.WriteLine("    {0} → {1} {2}", Pad(Triggers.Raw(trig), 13), Pad(shown + note, 26), Triggers.Help(trig));
        }
        if (pack.Notes.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine("  Notes");
            foreach (var n in pack.Notes) Console.WriteLine("    ! " + n);
        }
        if (pack.Problems.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine("  Problems");
            foreach (var p in pack.Problems) Console.WriteLine("    ✗ " + p);
        }
        return pack.Problems.Count == 0;
    }

    static void ImportSheet(ToolArgs args)
    {
        // The source path goes through Store.FullPath first. Problems found in the imported pack
        // are printed, but they do not make the command fail.
        if (args.Positional.Count == 0)
            throw new PetError("usage: pet_wp import <sheet.png|codex-pet-folder> [--name NAME] [--id ID] [--cell WxH]");
        var pack = ImportPetSheet(Store.FullPath(args.Positional[0]), args.Option("name"),
                                  args.Option("id"), args.Option("cell"), args.Flags.Contains("replace"));
        Pets.Notify("reload");
        Console.WriteLine("Imported {0} as '{1}' — {2} animations{3}.",
                          pack.Name, pack.Id, pack.Animations.Count,
                          pack.LookFrames.Count == 0 ? "" : ", 16 look directions");
        foreach (var problem in pack.Problems)
            Console.WriteLine("  ✗ " + problem);
    }

    /// <summary>Id and display name for a pet built from <paramref name="source"/>. Naming
    /// comes from the pet's own pet.json when it has one — a folder named "source" must not
    /// import as "source" without saying so.</summary>
    public static KeyValuePair<string, string> ImportTarget(string source, string name, string id)
    {
        var displayName = name;
        // Only a folder source is searched for pet.json; a file source always falls through to its
        // file name.
        if (displayName == null && Directory.Exists(source))
            try
            {
                // A manifest's "displayName" wins. Its "name" is used only when the manifest also
                // has an "animations" object. Any read or parse failure, such as a missing
                // pet.json, is swallowed and the fallback below applies.
                var manifest = Json.Parse(File.ReadAllText(Path.Combine(source, "pet.json"))) as Dictionary<string, object>;
                displayName = J.Str(manifest, "displayName") ?? (J.Obj(J.Get(manifest, "animations")) != null ? J.Str(manifest, "name") : null);
            }
            catch { }
        if (displayName == null)
            displayName = Path.GetFileNameWithoutExtension(source.TrimEnd('\\', '/'));
        // An explicit id is used as given; otherwise the id is the slug of the chosen display
        // name.
        return new KeyValuePair<string, string>(id ?? Pets.Slug(displayName), displayName);
    }

    /// <summary>
    /// Takes one of two paths. A folder whose pet.json has both an "animations" object and a
    /// "sheet" string is installed whole by ImportPetFolder. Anything else is reduced to one sheet
    /// image, whose rows are scanned for frames to build a new manifest. Both paths write pet.json
    /// and make the pet active when no installed pet is.
    /// </summary>
    public static PetPack ImportPetSheet(string source, string name, string requestedID, string cellOption, bool replace)
    {
        if (!File.Exists(source) && !Directory.Exists(source))
            throw new PetError("not found: " + source);

        if (Directory.Exists(source))
        {
            // A whole pet folder: use it as-is instead of flattening it into a one-row atlas.
            Dictionary<string, object> folderManifest = null;
            // A missing or unparsable pet.json is ignored here, and folderManifest stays null.
            try { folderManifest = Json.Parse(File.ReadAllText(Path.Combine(source, "pet.json"))) as Dictionary<string, object>; }
            catch { }
            if (J.Obj(J.Get(folderManifest, "animations")) != null
                && J.Str(folderManifest, "sheet") != null)
                return ImportPetFolder(source, folderManifest, name, requestedID, replace);

            // The manifest's "spritesheetPath" names the image when present. Otherwise the first
            // file starting with "spritesheet." in ordinal order is taken, so spritesheet.png is
            // picked before spritesheet.webp.
            var image = J.Str(folderManifest, "spritesheetPath")
                        ?? Directory.GetFiles(source).Select(Path.GetFileName)
                              .OrderBy(f => f, StringComparer.Ordinal)
                              .FirstOrDefault(f => f.StartsWith("spritesheet."));
            if (image == null)
                throw new PetError("no spritesheet found in " + source);
            // A name given by the caller still wins over the folder's displayName.
            name = name ?? J.Str(folderManifest, "displayName");
            // From here on, source is the image file itself. The copied sheet's extension and the
            // fallback display name come from it.
            source = Path.Combine(source, image);
        }

        var raw = RawImage.Load(source);
        if (raw == null)
            throw new PetError("cannot read image: " + source);

        var displayName = name ?? Path.GetFileNameWithoutExtension(source);
        var requested = requestedID ?? Pets.Slug(displayName);
        var dir = PetPack.DirectoryFor(requested);
        // "existed" decides both the refusal below and, later, whether the old manifest is merged
        // into the new one.
        bool existed = File.Exists(Path.Combine(dir, "pet.json"));
        if (existed && !replace)
            throw new PetError($"a pet called '{requested}' already exists — pass --replace to swap its sheet, or --id NEW");

        // The sheet counts as the standard layout only when it is exactly 1536 px wide (eight
        // 192-px columns) and a whole number of 208-px rows tall. Its height must be exactly 1872
        // (nine rows) or at least 2288 (eleven rows or more). A 1536×2080 sheet has ten rows, so
        // it does not qualify and needs --cell.
        var codex = raw.Width == 1536 && raw.Height % 208 == 0 &&
                    (raw.Height == 1872 || raw.Height >= 2288);
        // --cell overrides the detected size even on a standard sheet. The codex flag still
        // decides how rows are named and whether format and look entries are written.
        SizeD? cell = J.Size(cellOption) ?? (codex ? (SizeD?)new SizeD(192, 208) : null);
        if (cell == null)
            throw new PetError($"unknown layout {raw.Width}×{raw.Height} — pass the cell size, e.g. --cell 192x208");
        // Cell sizes are truncated to whole pixels before any scanning.
        int cw = (int)cell.Value.W, ch = (int)cell.Value.H;
        // Counts a row's frames as the run of consecutive non-blank cells starting at column 0.
        // Scanning stops at the first blank cell, or when the next cell would pass the image's
        // right edge. A gap therefore ends the animation even if art follows it, and a row below
        // the image bottom counts 0.
        Func<int, int> countRow = row =>
        {
            int n = 0;
            while ((n + 1) * cw <= raw.Width && (row + 1) * ch <= raw.Height &&
                   raw.HasVisiblePixels(new Rectangle(n * cw, row * ch, cw, ch), 16))
                n++;
            return n;
        };

        Directory.CreateDirectory(dir);
        // The copied sheet keeps the source's extension, lowercased, so Fox.PNG is stored as
        // spritesheet.png.
        var sheetFile = "spritesheet" + Path.GetExtension(source).ToLowerInvariant();
        var target = Path.Combine(dir, sheetFile);
        // The copy is skipped when source and target are the same file (case-insensitive full
        // paths), as happens when re-importing the sheet already inside the pet's folder.
        if (!string.Equals(Path.GetFullPath(target), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
            File.Copy(source, target, true);

        var anims = new Dictionary<string, object>();
        var manifest = new Dictionary<string, object>
        {
            ["name"] = displayName,
            ["sheet"] = sheetFile,
            ["cell"] = J.Numbers(cw, ch),
        };
        if (codex)
        {
            // A sheet exactly 1872 px tall has nine rows and is labelled codex-v1. Every taller
            // qualifying sheet is labelled codex-v2.
            manifest["format"] = raw.Height == 1872 ? "codex-v1" : "codex-v2";
            // CodexRow.Rows supplies the name, fps and repeat count for each standard row index.
            // Empty rows are skipped, so a sheet lacking a row simply lacks that animation.
            for (int row = 0; row < CodexRow.Rows.Length; row++)
            {
                int frames = countRow(row);
                if (frames == 0) continue;
                var standard = CodexRow.Rows[row];
                // Numbers are boxed as double throughout the manifest, including row and frame
                // counts.
                var entry = new Dictionary<string, object>
                {
                    ["row"] = (double)row,
                    ["frames"] = (double)frames,
                    ["fps"] = standard.Fps,
                };
                // "repeat" is written only when the standard row repeats more than once, which
                // keeps single-play entries short.
                if (standard.RepeatCount > 1) entry["repeat"] = (double)standard.RepeatCount;
                anims[standard.Name] = entry;
            }
            // Sheets with at least eleven rows also get look-direction settings: rows 9 and 10
            // carry 16 directions.
            if (raw.Height >= 2288)
                manifest["look"] = new Dictionary<string, object>
                {
                    ["rows"] = J.Numbers(9, 10), ["count"] = 16.0,
                    ["anchor"] = J.Numbers(0.5, 0.4), ["deadzone"] = 40.0
                };
            // Rows past the standard ones are named in order; any beyond these get numbered.
            var extra = new[] { "sleep", "typing", "wake", "fall", "land", "irritated", "agent", "done" };
            // Each fps belongs to the name at the same index in "extra". The int literals become
            // double because the array's type is set by 4.0.
            var extraFps = new[] { 4.0, 12, 10, 10, 7, 10, 8, 8 };
            // Extra rows are read only when the sheet is taller than 2288 px, and row 11 is the
            // first of them. A 2912-px sheet has 14 rows, so rows 11–13 become sleep, typing and
            // wake. A ninth extra row (k = 8) would be named custom1.
            int total = raw.Height / 208;
            for (int row = 11; raw.Height > 2288 && row < total; row++)
            {
                int frames = countRow(row);
                if (frames == 0) continue;
                int k = row - 11;
                var animName = k < extra.Length ? extra[k] : $"custom{k - extra.Length + 1}";
                var entry = new Dictionary<string, object>
                {
                    ["row"] = (double)row, ["frames"] = (double)frames,
                    ["fps"] = k < extra.Length ? extraFps[k] : 8.0
                };
                // Only the row named "sleep" gets a default bubble; every other extra row has just
                // row, frames and fps.
                if (animName == "sleep")     // give the pet its drifting z's here too
                    entry["bubble"] = new Dictionary<string, object>
                    {
                        ["at"] = new List<object> { J.Numbers(96, 138) }, ["size"] = 34.0,
                        ["toward"] = J.Numbers(-0.9, 0.3)
                    };
                anims[animName] = entry;
            }
        }
        else
        {
            // For a non-standard sheet, every whole row of the given cell height is scanned; a
            // partial last row is dropped by the integer division. Row 0 becomes "idle" and the
            // others "row1", "row2" and so on, all at 8 fps. An empty row leaves a gap in the
            // numbering rather than shifting later names.
            for (int row = 0; row < raw.Height / ch; row++)
            {
                int frames = countRow(row);
                if (frames > 0)
                    anims[row == 0 ? "idle" : "row" + row] =
                        new Dictionary<string, object> { ["row"] = (double)row, ["frames"] = (double)frames, ["fps"] = 8.0 };
            }
        }
        manifest["animations"] = anims;
        // A new import starts with no behavior bindings. A replacement gets its old ones back
        // below, because the merge starts from the old manifest.
        manifest["behaviors"] = new Dictionary<string, object>();

        // A replacement keeps the behavior bindings and effect overrides the pet already has.
        if (existed)
        {
            Dictionary<string, object> old = null;
            // An unreadable old manifest is ignored, and the freshly built manifest is written in
            // its place.
            try { old = PetPack.ReadManifest(dir); } catch { }
            if (old != null)
            {
                // Merging starts from the old manifest, so every field not rewritten here
                // survives, including behaviors, the old "name" and any unknown keys.
                var merged = old;
                var oldAnims = J.Obj(J.Get(old, "animations")) ?? new Dictionary<string, object>();
                // Each newly scanned animation replaces the old entry of the same name completely,
                // keeping only an old "bubble". Old animations that the new sheet lacks stay in
                // the manifest unchanged.
                foreach (var kv in anims)
                {
                    var fresh = (Dictionary<string, object>)kv.Value;
                    var previous = J.Obj(J.Get(oldAnims, kv.Key));
                    if (previous != null && previous.ContainsKey("bubble"))
                        fresh["bubble"] = previous["bubble"];
                    oldAnims[kv.Key] = fresh;
                }
                merged["animations"] = oldAnims;
                // Layout keys follow the new sheet. Each is copied when the new manifest has it
                // and removed otherwise, so moving from the standard layout to a --cell layout
                // drops the stale "format" and "look".
                foreach (var key in new[] { "sheet", "cell", "format", "look" })
                    if (manifest.ContainsKey(key)) merged[key] = manifest[key];
                    else merged.Remove(key);
                manifest = merged;
            }
        }

        // The pack is built before the write, so if PetPack's constructor throws on this manifest,
        // nothing is written.
        var imported = new PetPack(dir, requested, manifest);
        PetPack.WriteManifest(manifest, dir);
        // Don't move the user away from whatever they're watching just because they
        // added a second pet — only pick one when there isn't an active pet already.
        var active = Store.Read("active");
        // Also covers a stored active id that no longer names an installed pet; an existing valid
        // choice is left alone.
        if (active == null || !Pets.InstalledIDs().Contains(active))
            Store.Write(requested, "active");
        return imported;
    }

    /// <summary>Install a pet from a whole pet folder (pet.json + sheet) instead of
    /// flattening its spritesheet into a one-row atlas.</summary>
    static PetPack ImportPetFolder(string folder, Dictionary<string, object> manifest,
                                   string name, string requestedID, bool replace)
    {
        // The name falls back to the manifest's "name", then to the folder's own name with
        // trailing separators removed.
        var displayName = name ?? J.Str(manifest, "name") ?? Path.GetFileName(folder.TrimEnd('\\', '/'));
        var requested = requestedID ?? Pets.Slug(displayName);
        var dir = PetPack.DirectoryFor(requested);
        // With --replace, the copied files and pet.json are overwritten. Files in the existing pet
        // folder that the new manifest does not reference are left in place.
        if (File.Exists(Path.Combine(dir, "pet.json")) && !replace)
            throw new PetError($"a pet called '{requested}' already exists — pass --replace to swap it, or --id NEW");

        // Only the files the pet actually points at.
        var files = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        Action<object> collect = null;
        // Walks the manifest's values recursively and collects every string that names an existing
        // file directly inside the folder. Strings containing '/', '\\' or ':', and the names "."
        // and "..", are rejected, so only plain file names from that folder are collected. Any
        // string value counts, not only ones meant as file names.
        collect = value =>
        {
            switch (value)
            {
                case string text when text.IndexOfAny(new[] { '/', '\\', ':' }) < 0 &&
                                      text != "." && text != ".." &&
                                      File.Exists(Path.Combine(folder, text)):
                    files.Add(text);
                    break;
                case Dictionary<string, object> dict:
                    foreach (var v in dict.Values) collect(v);
                    break;
                case List<object> list:
                    foreach (var v in list) collect(v);
                    break;
            }
        };
        // Only values are walked, not dictionary keys, so a file named only by a key is not
        // copied.
        collect(manifest);
        var sheet = J.Str(manifest, "sheet");
        // The sheet must be among the collected files. When the folder lacks it, this throws
        // before the pet directory is created.
        if (!files.Contains(sheet))
            throw new PetError("no " + sheet + " in " + folder);

        Directory.CreateDirectory(dir);
        foreach (var file in files)
        {
            var from = Path.Combine(folder, file);
            var to = Path.Combine(dir, file);
            // Same-file copies are skipped, so installing from the pet's own directory does not
            // copy files onto themselves.
            if (!string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
                File.Copy(from, to, true);
        }

        // The library and menu show this name.
        manifest["name"] = displayName;
        // As in ImportPetSheet, the pack is constructed before pet.json is written, and afterwards
        // the active pet is set only when none is valid.
        var pack = new PetPack(dir, requested, manifest);
        PetPack.WriteManifest(manifest, dir);
        var active = Store.Read("active");
        if (active == null || !Pets.InstalledIDs().Contains(active))
            Store.Write(requested, "active");
        return pack;
    }

    /// <summary>
    /// Changes one trigger's entry in the manifest's behaviors map. "none" or "off" stores an
    /// explicit null, and "default" removes the key. Any other value must be a comma list of
    /// existing animation names. It is stored as a single string for one name, or as a list for
    /// several.
    /// </summary>
    public static void SetBinding(Dictionary<string, object> m, string trigger, string value)
    {
        var t = Triggers.Parse(trigger);
        if (t == null)
            throw new PetError($"unknown trigger '{trigger}'. Triggers: {string.Join(", ", Triggers.All.Select(Triggers.Raw))}");
        var behaviors = J.Obj(J.Get(m, "behaviors")) ?? new Dictionary<string, object>();
        switch (value)
        {
            case "none":
            case "off":
                // The key is the trigger text exactly as typed, once Triggers.Parse has accepted
                // it.
                behaviors[trigger] = null;
                break;
            case "default":
                behaviors.Remove(trigger);
                break;
            default:
                // Blank pieces are dropped, so "wave, ,jump," becomes [wave, jump]. A value made
                // only of commas leaves an empty list, which is stored as an empty list.
                var list = value.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
                var anims = J.Obj(J.Get(m, "animations")) ?? new Dictionary<string, object>();
                // The loop throws at the first unknown name, so nothing is stored when any listed
                // animation is missing.
                foreach (var name in list.Where(n => !anims.ContainsKey(n)))
                    throw new PetError($"no animation named '{name}'. Animations: {string.Join(", ", anims.Keys.OrderBy(k => k, StringComparer.Ordinal))}");
                behaviors[trigger] = list.Count == 1 ? (object)list[0] : list.Cast<object>().ToList();
                break;
        }
        // Writing the map back is needed when "behaviors" was absent and a new dictionary was
        // created above.
        m["behaviors"] = behaviors;
    }

    static void BindTool(ToolArgs args)
    {
        // Exactly two positionals are required: the trigger and the animation value.
        if (args.Positional.Count != 2)
            throw new PetError("usage: pet_wp bind <trigger> <animation[,animation…]|none|default>");
        var pack = EditManifest(PetID(args), true, m => SetBinding(m, args.Positional[0], args.Positional[1]));
        // Parse cannot return null here: SetBinding already threw for an unknown trigger, inside
        // EditManifest.
        var shown = pack.BehaviorList(Triggers.Parse(args.Positional[0]).Value);
        Console.WriteLine("{0} → {1}", args.Positional[0], shown.Count == 0 ? "nothing" : string.Join(" | ", shown));
    }

    // ---- tune: per-animation overrides in pet.json -------------------------------------------

    static bool ValidName(string name) =>
        name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');

    /// <summary>
    /// Applies key=value overrides to one animation entry inside EditManifest, so any bad value
    /// throws and nothing is written. Options are applied left to right, so a repeated key keeps
    /// its last value.
    /// </summary>
    static void Tune(ToolArgs args)
    {
        if (args.Positional.Count < 2)
            throw new PetError("usage: pet_wp tune <animation> key=value… (e.g. fps=12 shake=1.5 frames=0,1,4)");
        var name = args.Positional[0];
        if (!ValidName(name))
            throw new PetError("animation names may only use letters, digits, _ and -");
        var pack = EditManifest(PetID(args), true, m =>
        {
            var anims = J.Obj(J.Get(m, "animations")) ?? new Dictionary<string, object>();
            // "creating" is decided before any option is applied; it drives the check that a new
            // entry has a place on a sheet.
            bool creating = !anims.ContainsKey(name);
            var entry = J.Obj(J.Get(anims, name)) ?? new Dictionary<string, object>();
            foreach (var option in args.Positional.Skip(1))
            {
                // The split happens at the first '=', so the value may contain further '='
                // characters.
                int eq = option.IndexOf('=');
                if (eq < 0) throw new PetError($"expected key=value, got '{option}'");
                var key = option.Substring(0, eq);
                var value = option.Substring(eq + 1);
                switch (key)
                {
                    case "fps":
                    case "shake":
                    case "scale":
                        // fps, shake and scale accept any number that Store.ParseDouble reads; no
                        // range is checked here.
                        var number = Store.ParseDouble(value);
                        if (number == null) throw new PetError(key + " must be a number");
                        entry[key] = number.Value;
                        break;
                    case "repeat":
                    case "row":
                        var whole = Store.ParseInt(value);
                        if (whole == null) throw new PetError(key + " must be a whole number");
                        // Whole numbers are stored as double, like every other number in the
                        // manifest.
                        entry[key] = (double)whole.Value;
                        break;
                    case "frames":
                        if (value.Contains(","))    // explicit cells: 0,1,4
                        {
                            // Unreadable pieces are silently dropped, so "0,x,4" stores [0,4].
                            // Only a list with no valid number at all is rejected.
                            var cells = value.Split(',').Select(Store.ParseInt)
                                             .Where(n => n != null).Select(n => (object)(double)n.Value).ToList();
                            if (cells.Count == 0)
                                throw new PetError("frames must be a count or a list like 0,1,4");
                            entry[key] = cells;
                        }
                        else if (value == "auto")   // every cell holding art, counted fresh
                            entry.Remove(key);
                        else
                        {
                            // A plain count replaces any earlier explicit cell list for this key.
                            var count = Store.ParseInt(value);
                            if (count == null)
                                throw new PetError("frames must be a count or a list like 0,1,4");
                            entry[key] = (double)count.Value;
                        }
                        break;
                    case "offset":
                        var point = J.Point(value);
                        if (point == null) throw new PetError("offset must look like 4,-2");
                        // The offset is stored as a two-number array, from the X and Y of J.Point.
                        entry[key] = J.Numbers(point.Value.X, point.Value.Y);
                        break;
                    case "cell":
                        var size = J.Size(value);
                        if (size == null) throw new PetError("cell must look like 192x208");
                        // Cell sizes are truncated to whole pixels before storing: "192.5x208"
                        // stores 192,208.
                        entry[key] = J.Numbers((int)size.Value.W, (int)size.Value.H);
                        break;
                    case "effect":
                    case "sheet":
                        if (value == "none") { entry.Remove(key); break; }   // stop using the pet-wide setting
                        entry[key] = value;
                        break;
                    default:
                        throw new PetError($"unknown key '{key}' (row frames fps repeat shake scale offset effect sheet cell)");
                }
            }
            // Overrides can target a pet's own row — that is how a short loop is shortened —
            // but a name with no place on the sheet is a typo, so say where it goes.
            if (creating && !entry.ContainsKey("row") && !entry.ContainsKey("sheet"))
                throw new PetError($"no animation '{name}' yet — give its place on the sheet to create it, e.g. row=4 frames=0,1");
            // The entry is written back even when it existed, because a new dictionary was created
            // if J.Get found nothing.
            anims[name] = entry;
            m["animations"] = anims;
        });
        // If the rebuilt pack has no animation under this name, only the summary is skipped; the
        // manifest has still been written.
        if (!pack.Animations.TryGetValue(name, out var tuned)) return;
        Console.WriteLine("{0}: {1} frames @ {2} fps, row {3} of {4}",
                          name, pack.Frames[name].Count, Num(tuned.Fps), tuned.Row, tuned.Sheet);
        // Lists every trigger whose bound animations include this name, shown by raw trigger name.
        var bound = Triggers.All.Where(t => pack.BehaviorList(t).Contains(name)).Select(Triggers.Raw).ToList();
        Console.WriteLine(bound.Count == 0
            ? "  Not bound to anything yet — e.g. pet_wp bind click " + name
            : "  Plays on: " + string.Join(", ", bound));
    }

    // ---- add: a new animation from frames on disk -------------------------------------------

    /// <summary>Build the strip image for a frames folder or a strip on disk: each frame sits
    /// bottom-centred in its cell and is only scaled down when it does not fit.</summary>
    public static RawImage BuildStrip(string source, SizeD cell, int? frames, out int count)
    {
        // Cell sizes are truncated to whole pixels, so 192.7 becomes 192.
        int cw = (int)cell.W, ch = (int)cell.H;
        if (!File.Exists(source) && !Directory.Exists(source))
            throw new PetError("not found: " + source);

        var cells = new List<KeyValuePair<RawImage, Rectangle>>();
        if (Directory.Exists(source))
        {
            // Extensions are matched after lowercasing, so FRAME01.PNG is accepted.
            var exts = new[] { ".png", ".webp", ".jpg", ".jpeg", ".gif", ".tif", ".tiff", ".bmp" };
            // Frames are ordered by file name alone, with NaturalOrder as the comparer.
            var files = Directory.GetFiles(source).Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                  .OrderBy(f => Path.GetFileName(f), new NaturalOrder()).ToList();
            if (files.Count == 0) throw new PetError("no images in " + source);
            foreach (var file in files)
            {
                var image = RawImage.Load(file);
                if (image == null) throw new PetError("cannot read " + Path.GetFileName(file));
                // Each whole image in the folder is one frame, and folder frames are never
                // trimmed, even blank ones.
                cells.Add(new KeyValuePair<RawImage, Rectangle>(image, new Rectangle(0, 0, image.Width, image.Height)));
            }
        }
        else
        {
            var strip = RawImage.Load(source);
            if (strip == null) throw new PetError("cannot read image: " + source);
            // --frames N (N > 0) splits the strip into N equal slots. Without it, the strip must
            // be exactly one cell tall and a whole number of cells wide: 960×208 with 192×208
            // cells gives 5. Any other size reaches the throw expression.
            int total = frames != null && frames.Value > 0 ? frames.Value
                        : (strip.Height == ch && strip.Width % cw == 0) ? strip.Width / cw
                        : throw new PetError(
                            $"{strip.Width}×{strip.Height} is not a strip of {cw}×{ch} cells — pass --frames N to split it evenly");
            // The slot width uses integer division, so leftover columns on the right are ignored.
            // A 1000-px strip split 3 ways gives 333-px slots and leaves 1 px out.
            int slot = strip.Width / total;
            for (int i = 0; i < total; i++)
                cells.Add(new KeyValuePair<RawImage, Rectangle>(strip, new Rectangle(i * slot, 0, slot, strip.Height)));
            // Trailing blank cells are dropped.
            while (cells.Count > 0 && !cells[cells.Count - 1].Key.HasVisiblePixels(cells[cells.Count - 1].Value, 16)) cells.RemoveAt(cells.Count - 1);
        }
        // Reached by an all-blank strip, whose trailing-blank removal empties the list.
        if (cells.Count == 0) throw new PetError("no visible frames found");

        // One cell per frame, laid side by side on a premultiplied-alpha bitmap that starts fully
        // transparent.
        using (var strip = new Bitmap(cw * cells.Count, ch, PixelFormat.Format32bppPArgb))
        {
            using (var g = Graphics.FromImage(strip))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                for (int i = 0; i < cells.Count; i++)
                {
                    var image = cells[i].Key;
                    var rect = cells[i].Value;
                    using (var frame = image.Crop(rect))
                    {
                        // Keep the sprite's own pixel size (per-animation scaling is a tune option).
                        double fit = Math.Min(1.0, Math.Min((double)cw / rect.Width, (double)ch / rect.Height));
                        // fit never exceeds 1, so frames only shrink. A 240×260 frame in a 192×208
                        // cell gets fit = min(0.8, 0.8) = 0.8 and draws at 192×208. A 100×120
                        // frame keeps fit 1 and stays 100×120.
                        int dw = (int)Math.Round(rect.Width * fit), dh = (int)Math.Round(rect.Height * fit);
                        // The frame is placed bottom-centred in its cell, at x = (cw − dw)/2 and y
                        // = ch − dh. A 100×120 frame in a 192×208 cell lands at x 46, y 88 within
                        // that cell.
                        var dest = new Rectangle(i * cw + (cw - dw) / 2, ch - dh, dw, dh);
                        if (dw == rect.Width && dh == rect.Height)          // 1:1 — preserve every pixel exactly
                        {
                            // SourceCopy writes the frame's pixels, including their alpha, instead
                            // of blending them. The mode is restored right after, so scaled frames
                            // later in the loop still blend normally.
                            g.CompositingMode = CompositingMode.SourceCopy;
                            g.DrawImage(frame, dest, 0, 0, dw, dh, GraphicsUnit.Pixel);
                            g.CompositingMode = CompositingMode.SourceOver;
                        }
                        else
                            g.DrawImage(frame, dest, 0, 0, rect.Width, rect.Height, GraphicsUnit.Pixel);
                    }
                }
            }
            // count reports the frames actually drawn, after any trailing blank cells were
            // dropped.
            count = cells.Count;
            // Copy into a straight-alpha bitmap before handing it over.
            using (var clean = new Bitmap(strip.Width, strip.Height, PixelFormat.Format32bppArgb))
            {
                using (var recopy = Graphics.FromImage(clean))
                {
                    // SourceCopy moves the premultiplied pixels into the straight-alpha bitmap
                    // without blending them against anything.
                    recopy.CompositingMode = CompositingMode.SourceCopy;
                    recopy.DrawImage(strip, new Rectangle(0, 0, strip.Width, strip.Height));
                }
                return RawImage.FromBitmap(clean);
            }
        }
    }

    /// <summary>
    /// Builds a strip from the source, then writes it as "&lt;name&gt;.png" in the pet folder. The
    /// animation entry then points at that file as a one-row sheet, starting at row 0 with one
    /// frame per built cell.
    /// </summary>
    public static PetPack InstallStrip(string id, string name, string source,
                                       int? frames, double? fps, int? repeatCount, string bind,
                                       out int count)
    {
        if (!ValidName(name)) throw new PetError("animation names may only use letters, digits, _ and -");
        var dir = PetPack.DirectoryFor(id);
        var manifest = PetPack.ReadManifest(dir);
        // A pet without a "cell" value has its strip cut to 192×208 cells.
        var cell = J.Size(J.Get(manifest, "cell")) ?? new SizeD(192, 208);
        var image = BuildStrip(source, cell, frames, out int built);
        count = built;
        // ValidName limits the name to letters, digits, '_' and '-', and the file is named after
        // it.
        var file = name + ".png";
        image.WritePng(Path.Combine(dir, file));

        return EditManifest(id, true, m =>
        {
            var anims = J.Obj(J.Get(m, "animations")) ?? new Dictionary<string, object>();
            // An existing entry is updated rather than replaced, so other tuned keys like shake or
            // offset survive a re-add. fps is kept unless a new one is given, and defaults to 8
            // only when none exists.
            var entry = J.Obj(J.Get(anims, name)) ?? new Dictionary<string, object>();
            entry["sheet"] = file;
            entry["row"] = 0.0;
            entry["frames"] = (double)built;
            entry.Remove("cell");      // the strip is cut to the pet's standard size and row
            if (fps != null) entry["fps"] = fps.Value;
            else if (!entry.ContainsKey("fps")) entry["fps"] = 8.0;
            if (repeatCount != null) entry["repeat"] = (double)repeatCount.Value;
            anims[name] = entry;
            m["animations"] = anims;
            // The binding runs inside the same edit. An unknown trigger throws there and the
            // manifest update is abandoned; the PNG has already been written by then.
            if (bind != null) SetBinding(m, bind, name);
        });
    }

    static void Add(ToolArgs args)
    {
        // Exactly two positionals are required: the animation name and its source path.
        if (args.Positional.Count != 2)
            throw new PetError("usage: pet_wp add <animation> <frames-folder|strip.png> [--fps F] [--on TRIGGER]");
        var name = args.Positional[0];
        // The source path goes through Store.FullPath. The numeric options arrive as the nullable
        // results of Store.ParseInt and Store.ParseDouble, with null meaning the option was not
        // given or could not be read.
        var pack = InstallStrip(PetID(args), name, Store.FullPath(args.Positional[1]),
                                Store.ParseInt(args.Option("frames")), Store.ParseDouble(args.Option("fps")),
                                Store.ParseInt(args.Option("repeat")), args.Option("on"), out int count);
        // The bound triggers are read back from the rebuilt pack, so a binding made with --on
        // shows up here.
        var bound = Triggers.All.Where(t => pack.BehaviorList(t).Contains(name)).Select(Triggers.Raw).ToList();
        Console.WriteLine($"Added '{name}' to {pack.Name}: {count} frames → {name}.png");
        Console.WriteLine(bound.Count == 0
            ? "  Not bound yet — e.g. pet_wp bind click " + name
            : "  Plays on: " + string.Join(", ", bound));
    }

    // ---- checklist and ledges ----------------------------------------------------------------

    static bool Checklist(ToolArgs args)
    {
        var pack = PetPack.Load(PetID(args));
        Console.WriteLine("{0} — checklist", pack.Name);
        // missing counts triggers with nothing bound. It also counts the eyes when there are no
        // look frames and no notes.
        int missing = 0;
        foreach (var trig in Triggers.All)
        {
            var bound = pack.BehaviorList(trig);
            if (bound.Count == 0) missing++;
            // The first name in Triggers.Defaults is offered as the animation to add, because an
            // animation of that name would fill the gap.
            var shown = bound.Count == 0 ? "no animation — add one named " + Triggers.Defaults(trig)[0]
                                         : string.Join(" | ", bound);
            Console.WriteLine("  {0} {1} {2}", bound.Count == 0 ? "✗" : "✓", Pad(Triggers.Raw(trig), 13), shown);
        }
        int look = pack.LookFrames.Count;
        // With notes present, missing eyes show '!' instead of '✗' and are not counted as missing.
        if (look == 0 && pack.Notes.Count == 0) missing++;
        Console.WriteLine("  {0} eyes          {1}", look > 0 ? "✓" : pack.Notes.Count == 0 ? "✗" : "!",
            look > 0 ? look + " look directions" : pack.Notes.Count == 0
                ? "no look-direction rows — eyes will not follow the mouse"
                : "off — close-up portrait frames (see notes)");
        Console.WriteLine();
        Console.WriteLine("  Extras");
        // Returns the spec of the first animation bound to a trigger. It is null when nothing is
        // bound, or when the bound name has no spec.
        Func<Trigger, AnimationSpec> spec = t => pack.BehaviorList(t).Count == 0 ? null
            : pack.Animations.TryGetValue(pack.BehaviorList(t)[0], out var s) ? s : null;
        var sleep = spec(Trigger.Sleep);
        bool bubble = sleep?.Bubble != null;
        Console.WriteLine("  {0} sleep bubble  {1}", bubble ? "✓" : "·",
                          bubble ? "grows from the mouth, pops on waking" : "none (optional)");
        var typing = spec(Trigger.Typing);
        // Barrage is checked before slashes, so an animation with both reports "barrage".
        var effect = typing == null ? null
                   : typing.Barrage != null ? "barrage"
                   : typing.Slashes != null ? "sword slashes" : null;
        Console.WriteLine("  {0} typing effect {1}", effect != null ? "✓" : "·", effect ?? "none (optional)");
        // Any Launch value other than "spin" or "leap", null included, is described as the rubber
        // stretch.
        Console.WriteLine("  ✓ launch        {0} onto windows",
            pack.Launch == "spin" ? "spinning flip" : pack.Launch == "leap" ? "athletic leap" : "rubber stretch");
        if (pack.Notes.Count > 0)
        {
            Console.WriteLine();
            foreach (var n in pack.Notes) Console.WriteLine("  ! " + n);
        }
        if (pack.Problems.Count > 0)
        {
            Console.WriteLine();
            foreach (var p in pack.Problems) Console.WriteLine("  ✗ " + p);
        }
        Console.WriteLine();
        // Say Triggers.All had 10 entries and 2 were unbound: total is 11 and this prints "9/11
        // behaviors covered." Problems also force the fraction form, even with nothing missing,
        // for example "11/11 behaviors covered."
        int total = Triggers.All.Length + 1;               // eyes count as one more behavior
        Console.WriteLine(missing == 0 && pack.Problems.Count == 0
            ? $"Complete: all {total} behaviors have animations."
            : $"{total - missing}/{total} behaviors covered.");
        return missing == 0 && pack.Problems.Count == 0;
    }

    static void Remove(ToolArgs args)
    {
        if (args.Positional.Count == 0)
            throw new PetError("usage: pet_wp remove <animation>");
        // The name is taken as given; no ValidName check is needed to remove an entry.
        var name = args.Positional[0];
        var id = PetID(args);
        // The sheet of a replaced strip is unreferenced once this animation is gone —
        // drop it, unless another animation still cuts from it.
        string orphanSheet = null;
        // An unknown animation throws inside the edit, so pet.json is not rewritten and nothing is
        // deleted.
        EditManifest(id, true, m =>
        {
            var anims = J.Obj(J.Get(m, "animations")) ?? new Dictionary<string, object>();
            var spec = J.Obj(J.Get(anims, name));
            if (spec == null) throw new PetError($"no animation '{name}'");
            anims.Remove(name);
            m["animations"] = anims;
            var behaviors = J.Obj(J.Get(m, "behaviors")) ?? new Dictionary<string, object>();
            // ToList copies the keys, which lets entries be removed from behaviors while looping.
            foreach (var trigger in behaviors.Keys.ToList())
            {
                // Each binding is read as a list of names, whether it was stored as one string or
                // as an array. Lists without the removed name are skipped. A trigger whose only
                // animation was removed loses its key, which is the same state "bind … default"
                // produces.
                var list = J.StringList(behaviors[trigger]);
                var remaining = list.Where(n => n != name).ToList();
                if (remaining.Count == list.Count) continue;
                if (remaining.Count == 0) behaviors.Remove(trigger);
                else behaviors[trigger] = remaining.Count == 1 ? (object)remaining[0] : remaining.Cast<object>().ToList();
            }
            m["behaviors"] = behaviors;
            // Without a pet-wide "sheet", the standard sheet is taken to be spritesheet.png.
            var standardSheet = J.Str(m, "sheet") ?? "spritesheet.png";
            var sheet = J.Str(spec, "sheet");
            // The removed animation is already gone from anims, so the Any check sees only the
            // remaining ones. The standard sheet is never chosen for deletion.
            if (sheet != null && sheet != standardSheet &&
                !anims.Values.Any(v => J.Str(J.Obj(v), "sheet") == sheet))
                orphanSheet = sheet;
        });
        // The file is deleted only after EditManifest has written pet.json. A failed delete is
        // ignored and leaves just an unused image behind.
        if (orphanSheet != null)
            try { File.Delete(Path.Combine(PetPack.DirectoryFor(id), orphanSheet)); }
            catch { }
        Console.WriteLine($"Removed '{name}'.");
    }

    // ---- contact: preview every animation ----------------------------------------------------

    static List<string> DisplayOrder(PetPack pack)
    {
        // Standard row names come first, in CodexRow order. All other animations follow in ordinal
        // order.
        var standard = CodexRow.Rows.Select(r => r.Name).Where(n => pack.Animations.ContainsKey(n)).ToList();
        var rest = pack.Animations.Keys.Where(k => !standard.Contains(k)).OrderBy(k => k, StringComparer.Ordinal);
        return standard.Concat(rest).ToList();
    }

    static void Contact(ToolArgs args)
    {
        // --out wins when given; otherwise the first positional is used as the output path.
        var outPath = args.Option("out") ?? args.Positional.FirstOrDefault();
        if (outPath == null)
            throw new PetError("usage: wp_pet contact --out FILE.png");
        var pack = PetPack.Load(PetID(args));
        var path = Store.FullPath(outPath);
        RenderContactSheet(pack, path);
        Console.WriteLine(path);
    }

    /// <summary>
    /// Draws each animation as a labelled row of half-size frames, plus a look row when look frames
    /// exist. Everything goes on a light background and is saved as a PNG.
    /// </summary>
    public static void RenderContactSheet(PetPack pack, string path)
    {
        var rows = new List<Tuple<string, List<SpriteFrame>, SizeD>>();
        foreach (var name in DisplayOrder(pack))
        {
            var spec = pack.Animations[name];
            var frames = pack.Frames[name];
            var bound = Triggers.All.Where(t => pack.BehaviorList(t).Contains(name)).Select(Triggers.Raw).ToList();
            var note = bound.Count == 0 ? "not bound" : "plays on: " + string.Join(", ", bound);
            rows.Add(Tuple.Create($"{name}  ·  {frames.Count} frames @ {Num(spec.Fps)} fps  ·  {note}", frames, spec.Cell));
        }
        if (pack.LookFrames.Count > 0)
            rows.Add(Tuple.Create($"look  ·  {pack.LookFrames.Count} directions, 0° = up, clockwise  ·  follows the mouse",
                                  pack.LookFrames, pack.Cell));
        // Measured as the widest thumbnail row: frames × (half the cell width + 4 px gap). Eight
        // frames of 192-px cells need 8 × 100 = 800 px.
        double labelWidth = rows.Count == 0 ? 200 : rows.Max(r => r.Item2.Count * (r.Item3.W * 0.5 + 4));
        // There are at least 520 px of content plus 40 px of margin, so an 800-px row gives an
        // 840-px-wide image.
        int width = (int)(40 + Math.Max(labelWidth, 520));
        // Height is 76 px for margins and title. Each row then adds 24 px for its label, half its
        // cell height and 14 px of spacing, so a 208-px cell row adds 24 + 104 + 14 = 142.
        int height = (int)(76 + rows.Sum(r => 24 + r.Item3.H * 0.5 + 14));
        using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(bitmap))
            using (var title = new Font("Segoe UI", 18, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var label = new Font("Segoe UI", 12, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var muted = new SolidBrush(Color.FromArgb(64, 64, 64)))
            {
                g.Clear(Paint.Rgb(0.96, 0.96, 0.97, 1.0));
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;   // resize sprites smoothly
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                double y = 20;
                g.DrawString($"{pack.Name} — {pack.Animations.Count} animations", title, Brushes.Black, 20, (float)(y + 4));
                y += 36;
                foreach (var row in rows)
                {
                    g.DrawString(row.Item1, label, muted, 20, (float)(y + 4));
                    y += 24;
                    double halfWidth = row.Item3.W * 0.5, halfHeight = row.Item3.H * 0.5;
                    for (int i = 0; i < row.Item2.Count; i++)
                    {
                        // Thumbnails sit 20 px in from the left and are spaced by half the cell
                        // width plus 4 px. Each gets a white backing so transparent areas show.
                        var cell = new RectangleF((float)(20 + i * (halfWidth + 4)), (float)y, (float)halfWidth, (float)halfHeight);
                        g.FillRectangle(Brushes.White, cell);
                        g.DrawImage(row.Item2[i].Image, cell);
                    }
                    y += halfHeight + 14;
                }
            }
            bitmap.Save(path, ImageFormat.Png);
        }
    }

    /// <summary>Render every animation, one after another, into an animated GIF; short
    /// loops play a few times over so each reads at its real pace.</summary>
    public static void RenderAnimatedPreview(PetPack pack, string path)
    {
        // Each frame is shown at 1.5× the pet's cell size, so 192×208 becomes 288×312. The canvas
        // is at least 360 px wide and 96 px taller than the frame, leaving room for title and
        // caption.
        int w = (int)(pack.Cell.W * 1.5), h = (int)(pack.Cell.H * 1.5);
        int width = Math.Max(w + 60, 360), height = h + 96;
        var background = Color.FromArgb(24, 22, 48);
        var list = new List<Tuple<string, string, List<SpriteFrame>, int>>();
        foreach (var row in DisplayOrder(pack))
        {
            var spec = pack.Animations[row];
            var seq = pack.Frames[row];
            // Animations with no frames are skipped entirely, so they add no empty caption
            // screens.
            if (seq.Count == 0) continue;
            var bound = Triggers.All.Where(t => pack.BehaviorList(t).Contains(row))
                                .Select(t => Triggers.Raw(t).Replace('_', ' ')).ToList();
            string note = bound.Count == 0 ? "" : "plays on: " + string.Join(", ", bound);
            // Short loops repeat, up to four times over.
            int repeats = Math.Min(4, Math.Max(1, (int)Math.Round(1.6 * spec.Fps / seq.Count)));
            var slice = new List<SpriteFrame>();
            for (int i = 0; i < repeats; i++) slice.AddRange(seq);
            list.Add(Tuple.Create(row.Replace('_', ' '), note, slice,
                                  Math.Max(2, (int)Math.Round(100.0 / spec.Fps))));
        }
        if (pack.LookFrames.Count > 0)
            list.Add(Tuple.Create("look", "follows the mouse, all the way round", pack.LookFrames, 30));
        // Each distinct frame once.
        var frames = list.SelectMany(s => s.Item3).Distinct().ToList();

        // One canvas for every frame, 1:1.
        int unit = (int)Math.Max(pack.Cell.W, pack.Cell.H);
        // Frames go into a near-square grid. 10 frames give per = ceil(√10) = 4 columns and (10 +
        // 3)/4 = 3 rows, with a 40-px strip below for text.
        int per = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(frames.Count)));
        int rows = (frames.Count + per - 1) / per;
        using (var sheet = new Bitmap(per * unit, rows * unit + 40, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(sheet))
            using (var title = new Font("Segoe UI", 20, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var sub = new SolidBrush(Color.FromArgb(196, 181, 253)))
            {
                g.Clear(background);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                for (int i = 0; i < frames.Count; i++)
                    g.DrawImage(frames[i].Image, i % per * unit, i / per * unit,
                                (int)pack.Cell.W, (int)pack.Cell.H);
                g.DrawString(pack.Name + " plays on", title, Brushes.White, 4, rows * unit + 4);
                g.DrawString("typing, agent, done", title, sub, 240, rows * unit + 4);
            }

            // The grid bitmap is handed to GifWriter's constructor together with the canvas size.
            // The frames themselves are added one by one below.
            using (var gif = new GifWriter(path, width, height, sheet))
            using (var canvas = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(canvas))
            using (var title = new Font("Segoe UI", 20, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var cap = new Font("Segoe UI", 13, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var sub = new SolidBrush(Color.FromArgb(196, 181, 253)))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;       // scale the pixel art smoothly
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                var centred = new StringFormat { Alignment = StringAlignment.Center };
                // Every frame of every entry, repeats included, is redrawn on a fresh background
                // and added with that entry's delay.
                foreach (var s in list)
                    foreach (var f in s.Item3)
                    {
                        g.Clear(background);
                        g.DrawString(pack.Name + "  ·  " + s.Item1, title, Brushes.White,
                                     new RectangleF(0, 14, width, 30), centred);
                        // The enlarged frame is centred horizontally, 50 px below the top, under
                        // the title line.
                        g.DrawImage(f.Image, new Rectangle((width - w) / 2, 50, w, h));
                        g.DrawString(s.Item2, cap, sub, new RectangleF(10, height - 34, width - 20, 24), centred);
                        gif.Add(canvas, s.Item4);
                    }
            }
        }
    }

    /// <summary>Which AI agents look busy, and the reasons — for checking heuristics by hand.</summary>
    static void AgentsTool()
    {
        var readings = AgentMonitor.Snapshot();
        Console.WriteLine("AI agents (writes that keep coming, or CPU that stays high, count as working)");
        foreach (var r in readings)
        {
            // Ages under 120 show as seconds, so 42.6 prints "43s ago". Ages of 120 or more print
            // "idle", and a null age prints a dash.
            var writeText = r.WriteAge == null ? "—" : r.WriteAge < 120 ? $"{r.WriteAge:0}s ago" : "idle";
            // Agents that report their own status show that instead of a watched file.
            string shown = r.Via == "session status" ? "  (reports its own status)"
                         : r.File != null ? "  " + Path.GetFileName(r.File) : "";
            // A filled dot marks an agent counted as active. Name and age are padded to fixed
            // widths, and CPU is right-aligned in three characters.
            Console.WriteLine("  {0} {1} last write: {2} cpu: {3,3:0}%{4}",
                              r.Active ? "●" : "○", Pad(r.Name, 12), Pad(writeText, 9), r.CpuPercent, shown);
        }
        Console.WriteLine(readings.Any(r => r.Active) ? "\nAt least one agent is working." : "\nNo agent is working right now.");
    }

    /// <summary>
    /// Probes for 20 seconds. Each second it requests a fresh typing spot, waits, and prints what
    /// was found and where the pet's feet would go.
    /// </summary>
    static void TypingSpotTool()
    {
        var displays = Display.All();
        for (int n = 0; n < 20; n++)
        {
            TypingSpot.Request();
            System.Threading.Thread.Sleep(1000);
            var place = TypingSpot.Latest(out double age);
            if (place == null)
            {
                Console.WriteLine("{0,2}s  nothing found", n + 1);
                continue;
            }
            // The caret wins when present; otherwise the box is used.
            var anchor = place.Caret ?? place.Box.Value;     // whatever lets us reach the place
            // Uses the display containing the anchor's centre, falling back to the first display
            // when none does.
            var desk = displays.FirstOrDefault(d => d.Bounds.Contains(new PointD(anchor.MidX, anchor.MidY)))
                       ?? displays.FirstOrDefault();
            var feet = PointD.Zero;
            // With no display at all, sat stays false and the line reports "stays".
            bool sat = desk != null && TypingSpot.FeetNear(place,
                desk.Work, 150 * desk.Scale, 160 * desk.Scale, desk.Scale, out feet);
            Console.WriteLine("{0,2}s  {1}  ->  {2}", n + 1, place, sat ? "feet " + feet : "stays");
        }
    }

    static void Ledges(ToolArgs args)
    {
        var settings = PetSettings.Load();
        var cell = new SizeD(192, 208);
        // The cell falls back to 192×208 when no pet can be loaded. The exception is swallowed, so
        // ledges works even with no pet installed.
        try { cell = PetPack.Load(PetID(args)).Cell; } catch { }
        // Needs the desks too, so walking stops where the pet would fall.
        var displays = Display.All();
        // The first display's scale is the base scale, or 1.0 when no display is found.
        double baseScale = displays.Count > 0 ? displays[0].Scale : 1.0;
        double scale = settings.Scale * baseScale;
        // A ledge must be at least 60% of the pet's scaled width, and never less than 40 × the
        // base scale. A 192-px cell at scale 1 needs 115.2 px.
        var placements = WindowTops.Scan(
            Math.Max(40 * baseScale, cell.W * scale * 0.6), cell.H * scale, baseScale, displays,
            out var frames);
        Console.WriteLine("{0} app windows, {1} window tops to stand on (pet {2}×{3} px at {4}×)",
                          frames.Count, placements.Count, (int)(cell.W * scale), (int)(cell.H * scale), Num(settings.Size));
        // Ledges are listed top to bottom by their Y coordinate.
        foreach (var l in placements.OrderBy(l => l.Y))
            Console.WriteLine("  window {0}: y {1:0}, x {2:0}–{3:0}", l.WindowID, l.Y, l.X0, l.X1);
    }
}
