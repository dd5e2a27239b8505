using System;
using System.Linq;

/// <summary>
/// The pet's settings as read from the setting files. A new instance holds the defaults. The
/// switches are fields so the menu can flip them by ref; the computed values follow whatever
/// the menu sets without a reload.
/// </summary>
internal sealed class PetSettings {
    /// <summary>Logical pixels per sheet pixel at size 1: a 192×208 cell draws about 150×160.</summary>
    const double SheetToPoints = 0.78;

    public bool Look = true, Search = true, Tricks = true, FollowTyping = true;
    public bool Wander = false, Flee = false, Quiet = true, Agents = true;

    public bool Enabled = true, MenuBar = true;
    /// <summary>A multiple of the default size, 0.3–3.</summary>
    public double Size = 1;
    /// <summary>Minutes without input before sleeping; 0 is never.</summary>
    public double SleepMinutes = 15;
    /// <summary>The saved feet position, or null for the default corner.</summary>
    public PointD? Anchor;
    public string WanderSpeed = "normal", WanderEvery = "normal";
    public WanderArea WanderArea = WanderArea.Screen;
    /// <summary>Only the AI pill shows; the other bubbles keep quiet.</summary>
    public bool BubblesQuiet;

    /// <summary>The chosen pet id as stored (may not be installed; see Pets.Resolve).</summary>
    public string Active { get; private set; }
    /// <summary>Also shows over full-screen apps.</summary>
    public bool FullScreen { get; private set; } = true;
    public bool Bubbles { get; private set; } = true;
    public bool BubblesAi { get; private set; } = true;
    public bool BubblesAnimate { get; private set; } = true;
    /// <summary>rarely, sometimes or often.</summary>
    public string BubblesOften { get; private set; } = "sometimes";
    /// <summary>small, medium or large.</summary>
    public string BubblesSize { get; private set; } = "medium";
    /// <summary>The least time a bubble stays up, 2–10 s.</summary>
    public double BubblesSeconds { get; private set; } = 4;
    bool bubblesReply = true, bubblesThought = true, bubblesCatchphrase = true, bubblesWelcome = true;

    public double Scale => Size * SheetToPoints;
    public double BubbleScale => BubblesSize == "small" ? 0.85 : BubblesSize == "large" ? 1.2 : 1.0;
    public WanderOption WanderPause => WanderOption.Find(WanderOption.Pauses, WanderEvery) ?? WanderOption.Pauses[1];
    public double WanderPointsPerSecond => (WanderOption.Find(WanderOption.Speeds, WanderSpeed) ?? WanderOption.Speeds[1]).Lo;

    /// <summary>Whether this kind of bubble may show. The AI pill is BubblesAi, which quiet mode
    /// leaves alone.</summary>
    public bool Says(SpeechKind k) {
        if (!Bubbles || BubblesQuiet) return false;
        switch (k) {
            case SpeechKind.Reply: return bubblesReply;
            case SpeechKind.Thought: return bubblesThought;
            case SpeechKind.Catchphrase: return bubblesCatchphrase;
            case SpeechKind.Welcome: return bubblesWelcome;
            default: return false;
        }
    }

    public static PetSettings Load() {
        var s = new PetSettings();
        s.Active = Store.Read("active");
        s.Enabled = Flag("enabled", true);
        s.MenuBar = Flag("menubar", true);
        s.Look = Flag("look", true);
        s.Search = Flag("search", true);
        s.Tricks = Flag("tricks", true);
        s.FollowTyping = Flag("follow_typing", true);
        s.Wander = Flag("wander", false);
        s.Flee = Flag("flee", false);
        s.Quiet = Flag("quiet", true);
        s.Agents = Flag("agents", true);
        s.FullScreen = Flag("fullscreen", true);
        s.Bubbles = Flag("bubbles", true);
        s.BubblesAi = Flag("bubbles_ai", true);
        s.bubblesReply = Flag("bubbles_reply", true);
        s.bubblesCatchphrase = Flag("bubbles_catchphrase", true);
        s.bubblesThought = Flag("bubbles_thought", true);
        s.bubblesWelcome = Flag("bubbles_welcome", true);
        s.BubblesAnimate = Flag("bubbles_animate", true);
        s.BubblesQuiet = Flag("bubbles_quiet", false);

        s.Size = Math.Min(3, Math.Max(0.3, Store.ParseDouble(Store.Read("size")) ?? 1));
        double? sleep = Store.ParseDouble(Store.Read("sleep_minutes"));
        s.SleepMinutes = sleep == null || sleep.Value < 0 ? 15 : sleep.Value;
        s.Anchor = J.Point(Store.Read("position"));

        s.WanderSpeed = (WanderOption.Find(WanderOption.Speeds, Store.Read("wander_speed")) ?? WanderOption.Speeds[1]).Name;
        s.WanderEvery = (WanderOption.Find(WanderOption.Pauses, Store.Read("wander_every")) ?? WanderOption.Pauses[1]).Name;
        s.WanderArea = WanderAreas.Parse(Store.Read("wander_area")) ?? WanderArea.Screen;

        s.BubblesOften = OneOf(Store.Read("bubbles_often"), "sometimes", "rarely", "often");
        s.BubblesSize = OneOf(Store.Read("bubbles_size"), "medium", "small", "large");
        s.BubblesSeconds = Math.Min(10, Math.Max(2, Store.ParseDouble(Store.Read("bubbles_seconds")) ?? 4));
        return s;
    }

    /// <summary>A switch that is on by default is off only for "0"; one that is off by default is
    /// on only for "1".</summary>
    static bool Flag(string name, bool byDefault) {
        string v = Store.Read(name);
        return byDefault ? v != "0" : v == "1";
    }

    static string OneOf(string value, string byDefault, params string[] others) =>
        value != null && others.Contains(value) ? value : byDefault;
}

/// <summary>A wander speed (Lo = Hi = logical px per second at size 1) or a pause between
/// strolls (Lo–Hi seconds).</summary>
internal sealed class WanderOption {
    public readonly string Name, Title;
    public readonly double Lo, Hi;

    WanderOption(string name, string title, double lo, double hi) { Name = name; Title = title; Lo = lo; Hi = hi; }

    public static readonly WanderOption[] Speeds = {
        new WanderOption("slow", "Slow", 60, 60),
        new WanderOption("normal", "Normal", 100, 100),
        new WanderOption("fast", "Fast", 170, 170),
    };

    public static readonly WanderOption[] Pauses = {
        new WanderOption("often", "Often", 10, 30),
        new WanderOption("normal", "Now and Then", 30, 90),
        new WanderOption("rarely", "Rarely", 90, 240),
    };

    /// <summary>The option with this name (any case), or null.</summary>
    public static WanderOption Find(WanderOption[] options, string name) {
        string n = (name ?? "").Trim();
        return options.FirstOrDefault(o => string.Equals(o.Name, n, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Names of the places the pet wanders.</summary>
internal static class WanderAreas {
    /// <summary>In the order of the manager's list.</summary>
    public static readonly WanderArea[] All = { WanderArea.Screen, WanderArea.Bottom, WanderArea.All, WanderArea.Windows };

    public static string Raw(WanderArea a) {
        switch (a) {
            case WanderArea.Bottom: return "bottom";
            case WanderArea.All: return "all";
            case WanderArea.Windows: return "windows";
            default: return "screen";
        }
    }

    public static string Title(WanderArea a) {
        switch (a) {
            case WanderArea.Bottom: return "Bottom Edge";
            case WanderArea.All: return "All Displays";
            case WanderArea.Windows: return "On Top of Windows";
            default: return "Whole Screen";
        }
    }

    /// <summary>The area with this raw name (any case), or null.</summary>
    public static WanderArea? Parse(string s) {
        string n = (s ?? "").Trim();
        foreach (WanderArea a in All)
            if (string.Equals(Raw(a), n, StringComparison.OrdinalIgnoreCase)) return a;
        return null;
    }
}
