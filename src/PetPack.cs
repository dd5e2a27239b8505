/*
 * Turns a pet folder's pet.json into a loaded PetPack: the manifest is parsed, each animation's
 * settings become an AnimationSpec, and its frames are cut from cached sprite sheets. The PetPack
 * constructor then adds borrowed fall/carried animations, the look frames, the neutral frame and
 * the trigger-to-animation lists, in that order. Most bad input is recorded in Problems so loading
 * can go on; only an unreadable manifest or a pack with no usable animation throws PetError.
 * PetMode is a small value type for the pet's current mode, and its equality depends on the mode's
 * kind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

internal sealed class AnimationSpec {
    public string Name, Sheet, Effect;
    public int Row, RepeatCount;
    /// <summary>Authored columns. Null means "every contentful cell of the row", computed by the
    /// loader.</summary>
    public List<int> Columns;
    public double Fps, Shake, Scale;
    public PointD Offset;
    public SizeD Cell;
    public BarrageSpec Barrage;
    public BubbleSpec Bubble;
    public SlashSpec Slashes;
    public CrowSpec Crows;

    /// <summary>
    /// MemberwiseClone shares the nested specs (Barrage, Bubble and so on) with the source, but
    /// Columns gets its own copy so the clone's list can change without touching the original.
    /// </summary>
    public AnimationSpec Clone() {
        var c = (AnimationSpec)MemberwiseClone();
        if (Columns != null) c.Columns = new List<int>(Columns);
        return c;
    }

    /// <summary>
    /// Missing keys fall back to defaults, and numbers are clamped; fps 100 becomes 60, 0.1 becomes
    /// 0.5, and a missing fps gives 8. Repeat is at least 1 and scale at least 0.1.
    /// </summary>
    public static AnimationSpec From(string name, Dictionary<string, object> json, string defaultSheet, SizeD defaultCell) {
        var a = new AnimationSpec {
            Name = name,
            Sheet = J.Str(json, "sheet") ?? defaultSheet,
            Row = J.Int(J.Get(json, "row")) ?? 0,
            Fps = Math.Min(60, Math.Max(0.5, J.Double(J.Get(json, "fps")) ?? 8)),
            RepeatCount = Math.Max(1, J.Int(J.Get(json, "repeat")) ?? 1),
            Shake = Math.Max(0, J.Double(J.Get(json, "shake")) ?? 0),
            Scale = Math.Max(0.1, J.Double(J.Get(json, "scale")) ?? 1),
            Offset = J.Point(J.Get(json, "offset")) ?? PointD.Zero,
            Cell = J.Size(J.Get(json, "cell")) ?? defaultCell,
            Effect = J.Str(json, "effect"),
            Barrage = BarrageSpec.From(J.Get(json, "barrage")),
            Bubble = BubbleSpec.From(J.Get(json, "bubble")),
            Slashes = SlashSpec.From(J.Get(json, "slashes")),
            Crows = CrowSpec.From(J.Get(json, "crows")),
        };
        // A number N means columns 0..N-1 (for example 4 gives [0,1,2,3], and a negative number
        // gives an empty list). A list keeps the entries that J.Int reads as integers. Anything
        // else leaves Columns null so LoadFrames scans the row.
        object frames = J.Get(json, "frames");
        if (Json.IsNumber(frames)) a.Columns = Enumerable.Range(0, Math.Max(0, J.Int(frames).Value)).ToList();
        else if (frames is List<object> list)
            a.Columns = new List<int>(list.Select(f => J.Int(f)).Where(f => f.HasValue).Select(f => f.Value));
        else a.Columns = null;
        return a;
    }
}

/// <summary>The nine built-in animations as rows of the shared Codex-compatible layout.</summary>
internal sealed class CodexRow {
    /// <summary>
    /// Each entry holds a name, a frame rate and a repeat count; wave, waiting, working and review
    /// play twice per run.
    /// </summary>
    public static readonly CodexRow[] Rows = {
        new CodexRow("idle", 6, 1), new CodexRow("run_right", 12, 1), new CodexRow("run_left", 12, 1),
        new CodexRow("wave", 8, 2), new CodexRow("jump", 10, 1), new CodexRow("failed", 10, 1),
        new CodexRow("waiting", 6, 2), new CodexRow("working", 8, 2), new CodexRow("review", 6, 2),
    };
    public readonly string Name; public readonly double Fps; public readonly int RepeatCount;
    CodexRow(string name, double fps, int repeat) { Name = name; Fps = fps; RepeatCount = repeat; }
}

internal sealed class PetPack {
    public readonly string Id, Dir, Name, Launch;
    public readonly SizeD Cell;
    public readonly bool Pixelated;
    public readonly Dictionary<string, AnimationSpec> Animations = new Dictionary<string, AnimationSpec>();
    public readonly Dictionary<string, List<SpriteFrame>> Frames = new Dictionary<string, List<SpriteFrame>>();
    public List<SpriteFrame> LookFrames = new List<SpriteFrame>();
    public List<int> LookRows = new List<int>();
    public PointD LookAnchor = new PointD(0.5, 0.4);
    public double LookDeadzone = 40;
    /// <summary>The first frame of the neutral pose (idle unless the look section names another).</summary>
    public SpriteFrame NeutralFrame;
    public readonly Dictionary<Trigger, List<string>> Behaviors = new Dictionary<Trigger, List<string>>();
    public readonly HashSet<Trigger> ExplicitBehaviors = new HashSet<Trigger>();
    public readonly List<string> Problems = new List<string>();
    public readonly List<string> Notes = new List<string>();
    /// <summary>Effect images named by the animations, decoded once per pack.</summary>
    public readonly Dictionary<string, Bitmap> EffectImages = new Dictionary<string, Bitmap>();
    /// <summary>
    /// Sheets decoded so far, keyed by file name, so animations on the same file share one decode.
    /// </summary>
    readonly Dictionary<string, SpriteSheet> sheets = new Dictionary<string, SpriteSheet>();

    public static string DirectoryFor(string id) => Path.Combine(Store.PetsDir, id);

    /// <summary>
    /// Every read failure becomes a PetError naming the path, and a parse error keeps the parser's
    /// message. A top-level value that is valid JSON but not an object, such as an array, is
    /// rejected as well.
    /// </summary>
    public static Dictionary<string, object> ReadManifest(string dir) {
        string path = Path.Combine(dir, "pet.json");
        string text;
        try { text = File.ReadAllText(path); } catch { throw new PetError("cannot read " + path); }
        object o;
        try { o = Json.Parse(text); }
        catch (Exception e) { throw new PetError($"{path} is not valid JSON: {e.Message}"); }
        var map = o as Dictionary<string, object>;
        if (map == null) throw new PetError(path + " is not a JSON object");
        return map;
    }
    public static void WriteManifest(Dictionary<string, object> manifest, string dir) =>
        Store.WriteAtomically(Path.Combine(dir, "pet.json"), Json.Write(manifest));
    public static PetPack Load(string id) {
        string dir = DirectoryFor(id);
        return new PetPack(dir, id, ReadManifest(dir));
    }

    /// <summary>
    /// The manifest is m, and the missing-value defaults are 192×208 cells, "spritesheet.png" and
    /// "stretch".
    /// </summary>
    public PetPack(string dir, string id, Dictionary<string, object> m) {
        Id = id; Dir = dir;
        Name = J.Str(m, "name") ?? id;
        Cell = J.Size(J.Get(m, "cell")) ?? new SizeD(192, 208);
        Pixelated = J.Bool(J.Get(m, "pixelated")) ?? false;
        Launch = J.Str(m, "launch") ?? "stretch";
        string sheet = J.Str(m, "sheet") ?? "spritesheet.png";
        var anims = J.Obj(J.Get(m, "animations")) ?? new Dictionary<string, object>();
        // Animations load in ordinal name order, so Problems comes out in the same order each run.
        // An error in one animation is caught below and recorded, and the rest still load.
        foreach (string name in anims.Keys.OrderBy(k => k, StringComparer.Ordinal)) {
            var json = J.Obj(anims[name]);
            if (json == null) { Problems.Add($"animation '{name}' is not an object"); continue; }
            var spec = AnimationSpec.From(name, json, sheet, Cell);
            try {
                List<int> used;
                // Columns goes back into the spec after loading, so an auto-scanned row then lists
                // the exact columns it found.
                var frames = LoadFrames(spec.Sheet, spec.Row, spec.Columns, spec.Cell, $"animation '{name}'", true, out used);
                if (frames.Count == 0) { Problems.Add($"animation '{name}' has no frames (row {spec.Row} of {spec.Sheet} is empty)"); continue; }
                spec.Columns = used;
                // Each barrage image is decoded once per pack and shared by name. If it cannot be
                // read, the barrage is dropped but the animation stays.
                if (spec.Barrage != null && !EffectImages.ContainsKey(spec.Barrage.Image)) {
                    RawImage raw = RawImage.Load(Path.Combine(dir, spec.Barrage.Image));
                    if (raw != null) EffectImages[spec.Barrage.Image] = raw.ToBitmap();
                    else { Problems.Add($"animation '{name}': cannot read barrage image '{spec.Barrage.Image}'"); spec.Barrage = null; }
                }
                Animations[name] = spec; Frames[name] = frames;
            } catch (Exception e) { Problems.Add(e.Message); }
        }
        // This is reached only when every animation was skipped or failed.
        if (Animations.Count == 0) throw new PetError(id + ": pet.json has no usable animations");

        // Packs without fall or carried animations borrow the first frames of their failed row.
        AnimationSpec failed;
        List<SpriteFrame> failedFrames;
        // Borrowing needs at least two failed frames. The fall clone takes up to the first three
        // at 8 fps. The carried clone takes just the first at 6 fps with a 1.4 shake, and only
        // when neither a drag behavior nor a drag animation exists.
        if (Animations.TryGetValue("failed", out failed) && Frames.TryGetValue("failed", out failedFrames) && failedFrames.Count >= 2) {
            var behaviors = J.Obj(J.Get(m, "behaviors")) ?? new Dictionary<string, object>();
            Action<string, int, double, double> borrow = (name, count, fps, shake) => {
                // An animation the manifest already defines is never replaced.
                if (Animations.ContainsKey(name) || failed.Columns == null) return;
                var clone = failed.Clone();
                clone.Name = name; clone.Columns = new List<int>(failed.Columns.Take(count));
                clone.Fps = fps; clone.RepeatCount = 1; clone.Shake = shake;
                Animations[name] = clone;
                Frames[name] = new List<SpriteFrame>(failedFrames.Take(count));
            };
            if (!behaviors.ContainsKey("fall")) borrow("fall", Math.Min(3, failedFrames.Count), 8, 0);
            if (!behaviors.ContainsKey("drag") && !Animations.ContainsKey("drag")) borrow("carried", 1, 6, 1.4);
        }

        // Look & follow, out of the rows the manifest names.
        Dictionary<string, object> look = J.Obj(J.Get(m, "look"));
        if (look != null) {
            List<int> rows = new List<int>((J.Arr(J.Get(look, "rows")) ?? new List<object>())
                .Select(r => J.Int(r)).Where(r => r.HasValue).Select(r => r.Value));
            // Sixteen directions are expected unless count says otherwise.
            int count = J.Int(J.Get(look, "count")) ?? 16;
            string file = J.Str(look, "sheet") ?? sheet;
            try {
                // Look rows are always read across the full sheet width. For example, 1536 px over
                // 192 px cells gives columns 0–7. Max(1, …) keeps at least column 0, and no
                // empty-frame problems are recorded for these rows.
                int columnsPerRow = Sheet(file).Width / (int)Cell.W;
                var all = new List<SpriteFrame>();
                foreach (int r in rows) {
                    List<int> usedCols;
                    all.AddRange(LoadFrames(file, r, Enumerable.Range(0, Math.Max(1, columnsPerRow)).ToList(), Cell, $"look row {r}", false, out usedCols));
                }
                // Frames from all named rows are joined in row order before the first count are
                // taken.
                LookFrames = new List<SpriteFrame>(all.Take(count));
                LookRows = rows;
                if (LookFrames.Count != count) {
                    Problems.Add($"look needs {count} directions but rows [{string.Join(", ", rows)}] hold {LookFrames.Count}");
                    LookFrames = new List<SpriteFrame>();  // all or nothing — never 13 of 16 directions
                }
            } catch (Exception e) { Problems.Add(e.Message); }
            // Anchor and deadzone are read even when the look frames failed to load.
            PointD? anchor = J.Point(J.Get(look, "anchor"));
            if (anchor.HasValue) LookAnchor = anchor.Value;
            double? deadzone = J.Double(J.Get(look, "deadzone"));
            if (deadzone.HasValue) LookDeadzone = deadzone.Value;
        }
        // Look rows drawn as close-up portraits are turned off unless the manifest keeps them.
        if (LookFrames.Count > 0) {
            bool? keep = J.Bool(J.Get(look, "keep"));
            // The comparison uses the median visible width, which for an even count is the upper
            // middle (index 8 of 16). For example, an idle width of 80 and a median of 120 give
            // 1.5, which is over 1.3, so the look frames are dropped and a note is added. A
            // missing or empty idle skips the check.
            if (keep != true && Frames.TryGetValue("idle", out var idleFrames) && idleFrames.Count > 0) {
                int idleWidth = VisibleWidth(idleFrames[0]);
                var widths = new List<int>(LookFrames.Select(VisibleWidth).OrderBy(w => w));
                double ratio = (double)widths[widths.Count / 2] / Math.Max(1, idleWidth);
                if (ratio > 1.3) {
                    Notes.Add($"the look frames are close-up portraits ({ratio:0.0}× wider than the idle pose), so eyes-follow-mouse is off to keep the full body. " +
                        "Redraw rows 9–10 full body, or add \"keep\": true under \"look\" to use them anyway.");
                    LookFrames = new List<SpriteFrame>();
                }
            }
        }

        // The neutral pose's first frame; a pack whose neutral animation is missing falls back to
        // the first frame of any animation, in name order.
        string neutral = J.Str(look, "neutral") ?? "idle";
        // The fallback takes the first frame of the ordinally first animation that has any frames.
        if (Frames.TryGetValue(neutral, out var neutralFrames) && neutralFrames.Count > 0) NeutralFrame = neutralFrames[0];
        else NeutralFrame = Frames.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Value.FirstOrDefault()).FirstOrDefault(f => f != null);

        // Behaviors: which animations answer each trigger, in order.
        var behs = J.Obj(J.Get(m, "behaviors")) ?? new Dictionary<string, object>();
        // Unknown trigger keys are reported in ordinal order but are otherwise ignored.
        foreach (string key in behs.Keys.OrderBy(k => k, StringComparer.Ordinal))
            if (Triggers.Parse(key) == null) Problems.Add($"unknown trigger '{key}' in behaviors");
        foreach (Trigger t in Triggers.All) {
            string raw = Triggers.Raw(t);
            // An explicit key keeps the listed order and drops names with no loaded animation. The
            // trigger still counts as explicit even if that leaves its list empty.
            if (behs.ContainsKey(raw)) {
                ExplicitBehaviors.Add(t);
                List<string> names = J.StringList(behs[raw]);
                foreach (string bad in names.Where(n => !Animations.ContainsKey(n)))
                    Problems.Add($"behavior '{raw}' uses missing animation '{bad}'");
                Behaviors[t] = names.Where(n => Animations.ContainsKey(n)).ToList();
            } else {
                // fidget keeps every playable default as a pool; the other triggers take the first.
                List<string> defaults = Triggers.Defaults(t).Where(n => Animations.ContainsKey(n)).ToList();
                // Fidget keeps every playable default, and the other triggers take only the first
                // playable one, possibly none.
                Behaviors[t] = t == Trigger.Fidget ? defaults
                    : defaults.Take(1).ToList();
            }
        }
        // Cached sheets are kept after their Raw data is cleared.
        foreach (SpriteSheet s in sheets.Values) s.Raw = null;   // frames own their own pixels now
    }

    /// <summary>Animation names a trigger may play, playable ones only.</summary>
    public List<string> BehaviorList(Trigger t) { List<string> l; return Behaviors.TryGetValue(t, out l) ? l : new List<string>(); }

    /// <summary>How wide a frame's sprite really is — opaque columns only.</summary>
    public static int VisibleWidth(SpriteFrame f) {
        // A column counts as opaque if any pixel in it has alpha above 40. For example, opaque
        // pixels at x = 50..120 give 71, and a fully transparent frame gives 0.
        int left = int.MaxValue, right = -1;
        for (int y = f.Rect.Top; y < f.Rect.Bottom; y++)
            for (int x = f.Rect.Left; x < f.Rect.Right; x++)
                if (f.Sheet.Alpha[y * f.Sheet.Width + x] > 40) { left = Math.Min(left, x); right = Math.Max(right, x); }
        return right >= left ? right - left + 1 : 0;
    }

    /// <summary>One play-through's length in seconds, repeats included.</summary>
    public double Duration(string name) {
        // Unknown or null names give 0. For example, 8 frames at 8 fps repeated twice last 2
        // seconds.
        AnimationSpec spec; List<SpriteFrame> frames;
        if (name == null || !Animations.TryGetValue(name, out spec) || !Frames.TryGetValue(name, out frames)) return 0;
        return frames.Count / spec.Fps * spec.RepeatCount;
    }

    /// <summary>
    /// The cache is keyed by the file string as written, and a file that cannot be read throws
    /// PetError instead of being cached.
    /// </summary>
    SpriteSheet Sheet(string file) {
        SpriteSheet s;
        if (sheets.TryGetValue(file, out s)) return s;
        SpriteSheet loaded = SpriteSheet.Load(Path.Combine(Dir, file));
        if (loaded == null) throw new PetError($"cannot read sheet '{file}' in {Dir}");
        sheets[file] = loaded;
        return loaded;
    }

    /// <summary>
    /// The row must fit whole inside the sheet. For example, row 9 with 208 px cells needs a sheet
    /// at least 2080 px tall.
    /// </summary>
    List<SpriteFrame> LoadFrames(string file, int row, List<int> columns, SizeD cell, string label,
                                 bool requireContent, out List<int> usedColumns) {
        SpriteSheet s = Sheet(file);
        int w = (int)cell.W, h = (int)cell.H;
        if (row < 0 || (row + 1) * h > s.Height)
            throw new PetError($"{label}: row {row} is outside {file} ({s.Width}×{s.Height}, {w}×{h} cells)");
        List<int> cols;
        if (columns != null) cols = columns;
        else {
            cols = new List<int>();
            while ((cols.Count + 1) * w <= s.Width && s.HasContent(new Rectangle(cols.Count * w, row * h, w, h), 16)) cols.Add(cols.Count);
        }
        var frames = new List<SpriteFrame>();
        foreach (int c in cols) {
            Rectangle r = new Rectangle(c * w, row * h, w, h);
            // Authored columns are checked one by one, and a single bad column throws for the
            // whole animation.
            if (c < 0 || r.Right > s.Width) throw new PetError($"{label}: frame {c} is outside {file} ({s.Width / Math.Max(1, w)} columns)");
            // An empty authored cell is still kept as a frame, with a problem recorded.
            if (requireContent && !s.HasContent(r, 16)) Problems.Add($"{label}: frame {c} is empty");
            frames.Add(new SpriteFrame(s.Cell(r), s, r));
        }
        usedColumns = cols;
        return frames;
    }
}


/// <summary>What the pet is doing. Loop/Once/Look are the engine's own modes; Manual names an entry
/// of the pack's "animations" map.</summary>
internal struct PetMode : IEquatable<PetMode> {
    /// <summary>
    /// Look compares equal to any other Look. Manual compares by Name. Loop and Once compare by
    /// Trigger.
    /// </summary>
    public readonly ModeKind Kind;
    public readonly Trigger Trigger;
    public readonly string Name;
    PetMode(ModeKind kind, Trigger trigger, string name) { Kind = kind; Trigger = trigger; Name = name; }
    public static PetMode Loop(Trigger t) => new PetMode(ModeKind.Loop, t, null);
    public static PetMode Once(Trigger t) => new PetMode(ModeKind.Once, t, null);
    /// <summary>
    /// Manual and Look store Trigger.Idle as a placeholder, which the equality ignores.
    /// </summary>
    public static PetMode Manual(string name) => new PetMode(ModeKind.Manual, Trigger.Idle, name);
    public static readonly PetMode Look = new PetMode(ModeKind.Look, Trigger.Idle, null);
    public bool Equals(PetMode o) => Kind == o.Kind && (Kind == ModeKind.Look ? true
        : Kind == ModeKind.Manual ? Name == o.Name : Trigger == o.Trigger);
    public override bool Equals(object obj) => obj is PetMode && Equals((PetMode)obj);
    /// <summary>
    /// The hash follows the equality: Manual hashes its name (a null name hashes as an empty
    /// string), and the other kinds hash their trigger.
    /// </summary>
    public override int GetHashCode() => ((int)Kind * 397) ^ (int)(Kind == ModeKind.Manual ? (Trigger)(Name ?? "").GetHashCode() : Trigger);
    public static bool operator ==(PetMode a, PetMode b) => a.Equals(b);
    public static bool operator !=(PetMode a, PetMode b) => !a.Equals(b);
    public override string ToString() =>
        Kind == ModeKind.Loop ? "loop(" + Triggers.Raw(Trigger) + ")"
        : Kind == ModeKind.Once ? "once(" + Triggers.Raw(Trigger) + ")"
        : Kind == ModeKind.Manual ? "manual(" + Name + ")" : "look";
}
