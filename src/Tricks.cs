using System;
using System.Collections.Generic;
using System.Linq;

// Which trick plays when: a shuffled rotation over the fidget behaviors and the
// other animations, with movement and reactions set aside.
static class Tricks
{
    static readonly HashSet<string> Never = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "idle", "blink", "walk_left", "walk_right", "run_left", "run_right", "drag", "drag_left",
      "drag_right", "flee_left", "flee_right", "fall", "land", "sleep", "wake", "hop", "jump", "rocket",
      "failed", "irritated", "love" };

    static readonly Trigger[] Movement =
    { Trigger.Idle, Trigger.WalkLeft, Trigger.WalkRight, Trigger.Drag, Trigger.DragLeft,
      Trigger.DragRight, Trigger.FleeLeft, Trigger.FleeRight, Trigger.Fall, Trigger.Land,
      Trigger.Sleep, Trigger.Wake, Trigger.Hop, Trigger.Rocket, Trigger.Click };

    // Names in Never and those bound to movement or reactions can never be picked.
    public static List<string> Pool(IEnumerable<string> animations, Func<Trigger, List<string>> behaviors)
    {
        // Names bound to movement triggers are excluded even when they are also bound to Fidget.
        var excluded = new HashSet<string>(Never, StringComparer.OrdinalIgnoreCase);
        foreach (Trigger t in Movement) foreach (string b in behaviors(t)) excluded.Add(b);
        var pool = new List<string>();
        foreach (string name in behaviors(Trigger.Fidget).Concat(animations))
            if (!excluded.Contains(name) && !pool.Contains(name)) pool.Add(name);
        return pool;
    }

    // Dealt in rounds so every trick gets a turn before any comes around again.
    public static string Next(List<string> pool, List<string> bag, string last, Func<double> random)
    {
        // An empty pool yields null and leaves the bag untouched.
        if (pool.Count == 0) return null;
        if (bag.Count == 0)
        {
            // Ordering by a random key shuffles a fresh round only once the last one is spent.
            bag.AddRange(pool.OrderBy(_ => random()));
            // The first pick of a new round is moved to the back when it matches the last one
            // played, so no trick repeats across the round boundary.
            if (bag.Count > 1 && bag[0] == last) { bag.Add(bag[0]); bag.RemoveAt(0); }
        }
        string name = bag[0]; bag.RemoveAt(0);
        return name;
    }

    public enum Mood { Calm, Cheer, Show }

    static readonly string[] CalmWords = { "read", "tea", "wait", "wise", "look", "review", "work", "note",
        "typing", "sit", "think", "cool", "rest", "grimoire", "book", "doctor", "bandag", "sleepy", "relax" };
    static readonly string[] CheerWords = { "wave", "yo", "hello", "peace", "thumb", "celebrat", "dance", "flex",
        "cheer", "happy", "laugh", "amazed", "flatter", "proud", "smile", "grin", "victory" };

    public static Mood MoodOf(string name)
    {
        string n = name.ToLowerInvariant();
        // "yo" only matches as the whole name, since as a substring it would hit unrelated words;
        // cheer words are checked before calm ones.
        if (n == "yo" || CheerWords.Any(w => w != "yo" && n.Contains(w))) return Mood.Cheer;
        if (CalmWords.Any(w => n.Contains(w))) return Mood.Calm;
        return Mood.Show;
    }

    // Picks a mood from the time away, where the cursor is, night time and a roll.
    public static Mood MoodFor(double away, bool elsewhere, bool night, double roll)
    {
        // After a minute or more away, daytime favors a show at 70%, cheer 15% and calm 15%; at
        // night calm is 70%.
        if (away >= 60) return night ? (roll < 0.7 ? Mood.Calm : Mood.Show)
                                     : (roll < 0.7 ? Mood.Show : roll < 0.85 ? Mood.Cheer : Mood.Calm);
        if (elsewhere) return roll < 0.5 ? Mood.Show : Mood.Calm;
        if (night) return roll < 0.8 ? Mood.Calm : Mood.Show;
        return roll < 0.5 ? Mood.Calm : roll < 0.8 ? Mood.Show : Mood.Cheer;
    }

    // Enough repeats to fill about two seconds, at most six, never fewer than asked.
    public static int Repeats(double cycleSeconds, int repeat)
    {
        if (cycleSeconds <= 0) return Math.Max(1, repeat);
        // A 0.5 s cycle gives ceil(4) = 4 repeats; a 0.1 s cycle caps at 6; a nonpositive cycle
        // keeps the requested count, at least 1.
        return Math.Max(repeat, Math.Min(6, (int)Math.Ceiling(2.0 / cycleSeconds)));
    }
}
