using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>The pets installed in Store.PetsDir, one folder with a pet.json per id.</summary>
internal static class Pets {
    static readonly Dictionary<string, KeyValuePair<DateTime, string>> names =
        new Dictionary<string, KeyValuePair<DateTime, string>>();

    /// <summary>Ids of the installed pets in ordinal order. Dot-folders are installs or removals
    /// in progress.</summary>
    public static List<string> InstalledIDs() {
        try {
            if (!Directory.Exists(Store.PetsDir)) return new List<string>();
            return Directory.GetDirectories(Store.PetsDir)
                .Where(d => File.Exists(Path.Combine(d, "pet.json")))
                .Select(Path.GetFileName)
                .Where(id => !id.StartsWith("."))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
        } catch { return new List<string>(); }
    }

    /// <summary>The pet's "name" from pet.json, else its id. Cached until pet.json changes.</summary>
    public static string DisplayName(string id) {
        string path = Path.Combine(PetPack.DirectoryFor(id), "pet.json");
        DateTime stamp;
        try { stamp = File.GetLastWriteTimeUtc(path); } catch { return id; }
        lock (names) {
            KeyValuePair<DateTime, string> cached;
            if (names.TryGetValue(id, out cached) && cached.Key == stamp) return cached.Value;
        }
        string name = null;
        try { name = J.Str(Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>, "name"); } catch { }
        name = string.IsNullOrWhiteSpace(name) ? id : name;
        lock (names) names[id] = new KeyValuePair<DateTime, string>(stamp, name);
        return name;
    }

    /// <summary>
    /// An id safe as a folder name: lower case a-z, 0-9 and _, with every other run of characters
    /// made one '-', none at either end. Accents are dropped ("Pokémon" → "pokemon"). Slugging a
    /// slug changes nothing.
    /// </summary>
    public static string Slug(string text) {
        var sb = new StringBuilder();
        bool gap = false;
        foreach (char c in (text ?? "").Normalize(NormalizationForm.FormD).ToLowerInvariant()) {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_') {
                if (gap && sb.Length > 0) sb.Append('-');
                sb.Append(c);
                gap = false;
            } else gap = true;
        }
        return sb.Length > 0 ? sb.ToString() : "pet";
    }

    /// <summary>The id when it is installed, else the first installed pet, else null (no pets).</summary>
    public static string Resolve(string id) {
        var installed = InstalledIDs();
        return id != null && installed.Contains(id) ? id : installed.FirstOrDefault();
    }

    /// <summary>Sends the running pet a request, the same way pet_wp does: one line appended to
    /// the request file. A pet that briefly holds the file open is waited for; failing that,
    /// the request is dropped.</summary>
    public static void Notify(string request) {
        for (int attempt = 0; attempt < 10; attempt++) {
            try {
                Directory.CreateDirectory(Store.PetDir);
                File.AppendAllText(Store.RequestFile, request + "\n", new UTF8Encoding(false));
                return;
            } catch (IOException) { Thread.Sleep(50); }
            catch (UnauthorizedAccessException) { Thread.Sleep(50); }
        }
    }
}

/// <summary>Names, help and default animations of the triggers.</summary>
internal static class Triggers {
    public static readonly Trigger[] All = (Trigger[])Enum.GetValues(typeof(Trigger));

    static readonly Dictionary<Trigger, string> raw = All.ToDictionary(t => t, t => Snake(t.ToString()));

    static string Snake(string name) {
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++) {
            if (i > 0 && char.IsUpper(name[i])) sb.Append('_');
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }

    /// <summary>The key in pet.json's "behaviors": snake case of the name, e.g. drag_left.</summary>
    public static string Raw(Trigger t) {
        string s;
        return raw.TryGetValue(t, out s) ? s : Snake(t.ToString());
    }

    /// <summary>Only the exact raw names.</summary>
    public static Trigger? Parse(string s) {
        foreach (var kv in raw) if (kv.Value == s) return kv.Key;
        return null;
    }

    public static string Help(Trigger t) {
        switch (t) {
            case Trigger.Idle: return "standing around";
            case Trigger.Typing: return "while you type";
            case Trigger.Scroll: return "while you scroll";
            case Trigger.Search: return "the pointer is on another display";
            case Trigger.Agent: return "an AI agent is working";
            case Trigger.Done: return "an AI agent just finished";
            case Trigger.Sleep: return "asleep after a while without input";
            case Trigger.Wake: return "waking up";
            case Trigger.Click: return "clicked";
            case Trigger.DoubleClick: return "double-clicked";
            case Trigger.Irritated: return "clicked too many times";
            case Trigger.Hover: return "the pointer rests on the pet";
            case Trigger.Drag: return "being carried";
            case Trigger.DragLeft: return "carried to the left";
            case Trigger.DragRight: return "carried to the right";
            case Trigger.Fidget: return "now and then while idle (a pool)";
            case Trigger.WalkLeft: return "walking left";
            case Trigger.WalkRight: return "walking right";
            case Trigger.FleeLeft: return "running away to the left";
            case Trigger.FleeRight: return "running away to the right";
            case Trigger.Hop: return "jumping onto a window";
            case Trigger.Fall: return "falling";
            case Trigger.Land: return "landing";
            case Trigger.Rocket: return "flying up from the floor";
            default: return "";
        }
    }

    /// <summary>Animations tried, in order, when pet.json binds nothing; never empty. The first is
    /// the name to add. Fidget uses every one it finds.</summary>
    public static string[] Defaults(Trigger t) {
        switch (t) {
            case Trigger.Idle: return new[] { "idle" };
            case Trigger.Typing: return new[] { "typing", "working" };
            case Trigger.Scroll: return new[] { "review", "waiting" };
            case Trigger.Search: return new[] { "search", "waiting" };
            case Trigger.Agent: return new[] { "agent", "working" };
            case Trigger.Done: return new[] { "done", "wave", "jump" };
            case Trigger.Sleep: return new[] { "sleep" };
            case Trigger.Wake: return new[] { "wake" };
            case Trigger.Click: return new[] { "wave" };
            case Trigger.DoubleClick: return new[] { "jump" };
            case Trigger.Irritated: return new[] { "irritated", "failed" };
            case Trigger.Hover: return new[] { "wave" };
            case Trigger.Drag: return new[] { "drag", "carried" };
            case Trigger.DragLeft: return new[] { "drag_left", "run_left" };
            case Trigger.DragRight: return new[] { "drag_right", "run_right" };
            case Trigger.Fidget: return new[] { "blink", "wave", "jump", "waiting", "review" };
            case Trigger.WalkLeft: return new[] { "walk_left", "run_left" };
            case Trigger.WalkRight: return new[] { "walk_right", "run_right" };
            case Trigger.FleeLeft: return new[] { "flee_left", "run_left" };
            case Trigger.FleeRight: return new[] { "flee_right", "run_right" };
            case Trigger.Hop: return new[] { "hop", "jump" };
            case Trigger.Fall: return new[] { "fall" };
            case Trigger.Land: return new[] { "land" };
            case Trigger.Rocket: return new[] { "rocket", "jump" };
            default: return new[] { Raw(t) };
        }
    }
}
