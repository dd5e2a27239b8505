/*
 * Runs a console self-check of the desktop pet: the behaviour engine's priorities and timers, jump
 * and fall arcs, idle trick selection, speech lines, where the pet stands near a text field,
 * agent-activity detection, quiet apps, look directions, JSON round trips, strip building and
 * every installed pet. Each assertion goes through Check, which prints a tick or cross and bumps a
 * static failure counter that Run resets first and turns into an exit code of 0 or 1. Engine and S
 * build a fresh engine and input samples with fixed defaults. Within a scenario the order of
 * Update calls matters, because the engine keeps its timers and reactions between calls and each
 * sample's Now must keep rising. File-based checks work in a per-process temp folder that a
 * finally block deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

internal static class SelfTest {
    /// <summary>
    /// Shared by every Check call; only Run resets it, so the exit code reflects the checks of the
    /// latest run.
    /// </summary>
    private static int failures = 0;

    /// <summary>
    /// Never throws on a failed assertion, so one broken check is counted and the rest still run
    /// and print.
    /// </summary>
    private static void Check(string name, bool ok) {
        Console.WriteLine("  " + (ok ? "✓" : "✗") + " " + name);
        if (!ok) failures++;
    }

    /// <summary>
    /// Binds every trigger in Triggers.All, so a check about an unbound trigger must remove it from
    /// Bound itself. Every one-shot reaction lasts 1 s: a click at 10 still plays at 10.5 and is
    /// over by 11.2. Random fidgets are off so they cannot interrupt a scenario, and sleep comes
    /// after 60 s without input.
    /// </summary>
    private static BehaviorEngine Engine() {
        var e = new BehaviorEngine { Bound = new HashSet<Trigger>(Triggers.All), OneShotDuration = t => 1.0 };
        e.Config.FidgetEnabled = false;
        e.Config.SleepAfter = 60;
        return e;
    }

    /// <summary>
    /// Idle times default to 999 s, meaning that input happened long ago, so only the inputs a
    /// check names look recent. AnyIdle is the smallest of the three unless given: S(11, key: 0.1)
    /// has AnyIdle 0.1, while S(10, any: 30) keeps all three at 999 but reports 30 s since any
    /// input.
    /// </summary>
    private static InputSample S(double now, double key = 999, double mouse = 999, double scroll = 999,
                                 double? any = null, bool over = false, bool elsewhere = false,
                                 bool agent = false) {
        return new InputSample {
            Now = now, KeyIdle = key, MouseIdle = mouse, ScrollIdle = scroll,
            AnyIdle = any ?? Math.Min(key, Math.Min(mouse, scroll)),
            MouseOverPet = over, CursorElsewhere = elsewhere, AgentWorking = agent,
        };
    }

    /// <summary>
    /// Short forms so expected modes read as Loop(Trigger.Idle) or Once(Trigger.Wake).
    /// </summary>
    private static PetMode Loop(Trigger t) { return PetMode.Loop(t); }
    private static PetMode Once(Trigger t) { return PetMode.Once(t); }

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise, so a caller can use it as a process exit
    /// code.
    /// </summary>
    public static int Run() {
        // Resets the counter so a second Run in the same process does not carry over earlier
        // failures.
        failures = 0;

        // ---- The behaviour engine ----------------------------------------------
        Console.WriteLine("Behavior engine");
        // These updates share one engine, so each expectation depends on the state the previous
        // sample left behind.
        var e = Engine();
        Check("idle when nothing happens", e.Update(S(10, any: 30)) == Loop(Trigger.Idle));
        Check("typing while keys are pressed", e.Update(S(11, key: 0.1)) == Loop(Trigger.Typing));
        // At 1.2 s since the last key press the typing window has closed, while 0.1 s still
        // counted as typing.
        Check("typing stops after the typing window", e.Update(S(12, key: 1.2)) == Loop(Trigger.Idle));
        Check("eyes follow a moving mouse", e.Update(S(13, mouse: 0.2)) == PetMode.Look);
        // Seven seconds of mouse stillness ends the looking started by the 0.2 s sample.
        Check("looking stops when the mouse rests", e.Update(S(20, mouse: 7)) == Loop(Trigger.Idle));
        // With eyes off, a moving mouse falls through to idle; the flag is set back on afterwards.
        e.Config.LookEnabled = false;
        Check("no looking when eyes are switched off",
              e.Update(S(21, mouse: 0.1)) == Loop(Trigger.Idle));
        e.Config.LookEnabled = true;

        e = Engine();
        // The timeout is 60 s: 59 s of no input stays idle, 61 s sleeps and sets Sleeping.
        Check("stays awake just before the timeout", e.Update(S(100, any: 59)) == Loop(Trigger.Idle));
        Check("falls asleep after the timeout", e.Update(S(101, any: 61)) == Loop(Trigger.Sleep) && e.Sleeping);
        Check("keeps sleeping while you are away", e.Update(S(500, any: 460)) == Loop(Trigger.Sleep));
        // Waking is a one-shot reaction, so at 503, two seconds later and past its 1 s length, the
        // moving mouse gives Look again.
        Check("wakes up on input with the wake reaction",
              e.Update(S(501, mouse: 0.05)) == Once(Trigger.Wake) && !e.Sleeping);
        Check("back to normal once the reaction ends", e.Update(S(503, mouse: 2)) == PetMode.Look);

        e = Engine();
        // A timeout of zero turns sleep off, even after 9000 s with no input.
        e.Config.SleepAfter = 0;
        Check("sleep timeout 0 means never sleep", e.Update(S(10000, any: 9000)) == Loop(Trigger.Idle));

        e = Engine();
        // The first sample is already 90 s idle, past the timeout. Playing "jump" at time 100
        // restarts the sleep clock, so sleep returns only at 161, 61 s later, even though input
        // idleness never reset.
        e.Update(S(100, any: 90));
        e.Play("jump", 1, 100);
        Check("playing something while you are away does not fall straight back asleep",
              e.Update(S(100.1, any: 90.1)) == PetMode.Manual("jump"));
        Check("…and it sleeps again a full timeout later", e.Update(S(161, any: 151)) == Loop(Trigger.Sleep));

        e = Engine();
        // Sleep Now at 50 puts the pet to sleep at once, even with the mouse moving. Mouse motion
        // does not wake it; only the key press at 53 brings the Wake reaction.
        e.SleepNow(50);
        Check("Sleep Now sleeps immediately", e.Update(S(50.1, key: 30, mouse: 0.1)) == Loop(Trigger.Sleep));
        Check("Sleep Now ignores the mouse", e.Update(S(52, key: 32, mouse: 0)) == Loop(Trigger.Sleep));
        Check("Sleep Now wakes on a keypress", e.Update(S(53, key: 0)) == Once(Trigger.Wake));

        e = Engine();
        // Dragging outranks typing. With no direction set the plain Drag loop plays, and
        // DragDirection -1 or 1 picks the left or right drag loop.
        e.Dragging = true;
        Check("dragging beats typing", e.Update(S(10, key: 0.1)) == Loop(Trigger.Drag));
        e.DragDirection = -1;
        Check("dragging left plays drag_left", e.Update(S(10.1)) == Loop(Trigger.DragLeft));
        e.DragDirection = 1;
        Check("dragging right plays drag_right", e.Update(S(10.2)) == Loop(Trigger.DragRight));
        e.Dragging = false;

        e = Engine();
        // A click at 10 starts a 1 s one-shot. Typing at 10.5 leaves it playing, and by 11.2 it
        // has ended, so the typing shows through.
        e.Click(false, 10);
        Check("a click plays its reaction", e.Update(S(10.1, any: 0.1)) == Once(Trigger.Click));
        Check("typing does not cut a click reaction short", e.Update(S(10.5, key: 0)) == Once(Trigger.Click));
        Check("the reaction ends after its length", e.Update(S(11.2, key: 0)) == Loop(Trigger.Typing));
        // A double click selects its own trigger instead of the single-click reaction.
        e.Click(true, 12);
        Check("a double-click plays its own reaction", e.Update(S(12.1, any: 0.1)) == Once(Trigger.DoubleClick));

        e = Engine();
        // Two clicks 0.3 s apart must not count as irritation.
        e.Click(false, 19.0); e.Click(false, 19.3);
        Check("two quick clicks never make it cross",
              e.Update(S(19.4, any: 0.1)) != Once(Trigger.Irritated));
        e = Engine();
        // Five clicks 0.15 s apart land at 20, 20.15, 20.3, 20.45 and 20.6, so by 20.7 the pet is
        // irritated; the extra click at 20.8 leaves that reaction playing.
        for (int i = 0; i < 5; i++) e.Click(false, 20 + i * 0.15);
        Check("five quick clicks always make it cross", e.Update(S(20.7, any: 0.1)) == Once(Trigger.Irritated));
        e.Click(false, 20.8);
        Check("clicks during irritated do not interrupt", e.Update(S(20.9, any: 0.1)) == Once(Trigger.Irritated));

        e = Engine();
        // Setting both fidget bounds to 5 makes the interval exactly 5 s. The first sample at 0
        // starts the idle stretch, so by 6 a fidget is due, and a key press at 6.2 replaces it
        // with typing.
        e.Config.FidgetEnabled = true;
        e.Config.FidgetHi = e.Config.FidgetLo = 5;
        e.Update(S(0, any: 30));
        Check("fidgets now and then while idle", e.Update(S(6, mouse: 999, any: 36)) == Once(Trigger.Fidget));
        Check("typing interrupts a fidget", e.Update(S(6.2, key: 0)) == Loop(Trigger.Typing));

        e = Engine();
        // With the cursor over the pet but moved 0.1 s ago the eyes still follow it. After 1 s of
        // rest the hover reaction plays.
        Check("hover needs the cursor to rest a moment",
              e.Update(S(1, mouse: 0.1, over: true)) == PetMode.Look);
        Check("hover reaction after resting on the pet",
              e.Update(S(2, mouse: 1, over: true)) == Once(Trigger.Hover));
        // Moving off at 3.5 and back on at 4 sets up a second hover, which at 5 is held back by
        // the cooldown and leaves the pet idle.
        e.Update(S(3.5, mouse: 2.5));
        e.Update(S(4, mouse: 3, over: true));
        Check("hover has a cooldown", e.Update(S(5, mouse: 4, over: true)) == Loop(Trigger.Idle));

        e = Engine();
        // Removing a trigger from Bound makes the engine skip that rule and take the next matching
        // one, here idle.
        e.Bound.Remove(Trigger.Typing);
        Check("an unbound trigger falls through", e.Update(S(10, key: 0.1)) == Loop(Trigger.Idle));

        e = Engine();
        // Twenty samples 0.1 s apart, each with a key pressed just now, span about 2 s, so the
        // rate comes out near 10 per second; 1 either way is allowed.
        for (int i = 0; i < 20; i++) e.Update(S(100 + i * 0.1, key: 0.0));
        Check("typing rate counts keystrokes (≈10/s)", Math.Abs(e.TypingRate - 10) <= 1);

        e = Engine();
        // With the pointer on another display the pet searches, even while you type there. When
        // the pointer returns and moves, looking takes over. With searching off, the same typing
        // elsewhere shows as typing.
        Check("searches while the pointer is on another display",
              e.Update(S(10, mouse: 0.1, elsewhere: true)) == Loop(Trigger.Search));
        Check("keeps searching while you type over there",
              e.Update(S(10.1, key: 0, elsewhere: true)) == Loop(Trigger.Search));
        Check("stops searching when the pointer comes back",
              e.Update(S(10.2, mouse: 0.1)) == PetMode.Look);
        e.Config.SearchEnabled = false;
        Check("no searching when switched off",
              e.Update(S(10.3, key: 0, elsewhere: true)) == Loop(Trigger.Typing));

        e = Engine();
        // Sleep still outranks searching once 61 s pass with no input.
        Check("still falls asleep with the pointer elsewhere",
              e.Update(S(100, any: 61, elsewhere: true)) == Loop(Trigger.Sleep));

        e = Engine();
        // Airborne outranks both typing and a click reaction. The click at 10 is still inside its
        // 1 s when Airborne clears at 10.2, so it shows again.
        e.Airborne = Trigger.Fall;
        Check("falling beats typing", e.Update(S(10, key: 0)) == Loop(Trigger.Fall));
        e.Click(false, 10);
        Check("falling beats a click reaction", e.Update(S(10.1, any: 0.1)) == Loop(Trigger.Fall));
        e.Airborne = null;
        Check("back to the click once landed", e.Update(S(10.2, any: 0.1)) == Once(Trigger.Click));

        e = Engine();
        // The sign of Fleeing picks the run direction and outranks typing and looking; zero hands
        // control back to looking.
        e.Fleeing = 1;
        Check("run-away mode runs right", e.Update(S(10, key: 0, mouse: 0.1)) == Loop(Trigger.FleeRight));
        e.Fleeing = -1;
        Check("run-away mode runs left", e.Update(S(10.1, mouse: 0.1)) == Loop(Trigger.FleeLeft));
        e.Fleeing = 0;
        Check("stops running when the pointer backs off", e.Update(S(10.2, mouse: 0.1)) == PetMode.Look);

        e = Engine();
        // Wandering left outranks looking at a moving mouse.
        e.Walking = -1;
        Check("wandering plays walk_left", e.Update(S(10, mouse: 0.1)) == Loop(Trigger.WalkLeft));

        // ---- Jumps and falls ---------------------------------------------
        Console.WriteLine();
        Console.WriteLine("Jumps and falls");
        // Positions count as equal within half a pixel on each axis.
        Func<PointD, PointD, bool> same = (a, b) =>
            Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5;

        // Screen Y grows downward, so the target at Y -200 is above the take-off point. Started at
        // time 10, the arc must pass through both ends and peak at Y -300, which is 100 px above
        // the higher end, the 100 given here.
        var jump = new Flight(new PointD(0, 0), new PointD(300, -200), 100, 2400, Trigger.Hop, 10, IntPtr.Zero);
        Check("a jump starts where it takes off", same(jump.Position(10), new PointD(0, 0)));
        Check("a jump lands on its target", same(jump.Position(10 + jump.Duration), new PointD(300, -200)));
        double highest = double.MaxValue;
        // Samples every 5 ms across the flight and keeps the smallest Y, the highest point on
        // screen.
        for (double t = 10; t <= 10 + jump.Duration; t += 0.005) highest = Math.Min(highest, jump.Position(t).Y);
        Check("a jump peaks above the higher end", Math.Abs(highest - -300) < 1);

        // A straight drop of 500 px. A duration of 0.645 s matches free fall at 2400 px/s², since
        // sqrt(2 × 500 / 2400) ≈ 0.645.
        var fall = new Flight(new PointD(50, 0), new PointD(50, 500), 0, 2400, Trigger.Fall, 0, IntPtr.Zero);
        Check("a fall only goes down", fall.Position(0.05).Y > 0 && fall.Position(0.05).X == 50);
        Check("a 500 px fall takes about 0.65 s", Math.Abs(fall.Duration - 0.645) < 0.01);

        // ---- Surprise moves mixed in while idle ----------------------------
        Console.WriteLine();
        Console.WriteLine("Tricks when idle");
        // Maps triggers to the animation names bound to them; allNames is every animation the pack
        // has.
        var trickBehaviors = new Dictionary<Trigger, List<string>> {
            { Trigger.Fidget, new List<string> { "blink", "reading" } },
            { Trigger.DoubleClick, new List<string> { "summoning" } },
            { Trigger.Drag, new List<string> { "run_right" } },
            { Trigger.Click, new List<string> { "love" } },
            { Trigger.Irritated, new List<string> { "sharingan" } },
        };
        string[] allNames = { "idle", "blink", "summoning", "chidori", "reading", "walk_left", "run_right",
                              "love", "failed", "sharingan", "dance" };
        // Triggers missing from the map get an empty list, so unbound names such as "chidori" and
        // "dance" are still offered to Pool.
        var pool = Tricks.Pool(allNames, t => trickBehaviors.ContainsKey(t) ? trickBehaviors[t] : new List<string>());
        // Expected pool: names bound only to rare triggers or unbound, plus "reading". Idle,
        // blink, walking, drag, love and "failed" stay out.
        Check("moves bound to rare moments become tricks (summoning, Chidori, Sharingan)",
              pool.Contains("summoning") && pool.Contains("chidori") && pool.Contains("sharingan"));
        Check("its usual fidgets stay in", pool.Contains("reading") && pool.Contains("dance"));
        Check("no walking, dragging, love, dizzy, idle or blinking",
              !pool.Any(n => new[] { "idle", "blink", "walk_left", "run_right", "love", "failed" }.Contains(n)));

        // Every move plays once before any repeats, and never twice in a row
        var played = new List<string>();
        // The same played list goes to every Next call, and last is passed back so the draw after
        // it is checked against it.
        var seen = new List<string>();
        string last = null;
        for (int i = 0; i < pool.Count; i++) {
            last = Tricks.Next(pool, played, last, Rnd.Next);
            seen.Add(last);
        }
        // Drawing pool.Count times must give pool.Count different names.
        Check("every move plays once before any repeats", seen.Distinct().Count() == pool.Count);
        // The first draw after a full round must not repeat the last name of that round.
        var after = Tricks.Next(pool, played, last, Rnd.Next);
        Check("never the same move twice in a row", after != last);

        e = Engine();
        // An 8 s fidget interval with tricks allowed on another display. At 4 the pet searches; at
        // 9 a fidget starts despite typing there, and at 9.3 fresh keys and mouse motion still
        // leave it playing inside its 1 s.
        e.Config.FidgetHi = e.Config.FidgetLo = 8;
        e.Config.FidgetEnabled = true;
        e.Config.TricksElsewhere = true;
        e.Update(S(0, mouse: 0.1, elsewhere: true));
        Check("busy on another display: it searches, then shows off a move",
              e.Update(S(4, mouse: 0.1, elsewhere: true)) == Loop(Trigger.Search) &&
              e.Update(S(9, key: 0.1, mouse: 0.1, elsewhere: true)) == Once(Trigger.Fidget));
        Check("and your work over there doesn't cut it short", e.Update(S(9.3, key: 0, mouse: 0, elsewhere: true)) == Once(Trigger.Fidget));

        // Moods come from the animation name alone, including names that are not in this pool.
        Check("moves get a mood from their name", Tricks.MoodOf("reading") == Tricks.Mood.Calm &&
              Tricks.MoodOf("tea") == Tricks.Mood.Calm && Tricks.MoodOf("peace_sign") == Tricks.Mood.Cheer &&
              Tricks.MoodOf("yo") == Tricks.Mood.Cheer && Tricks.MoodOf("thumbs_up") == Tricks.Mood.Cheer &&
              Tricks.MoodOf("summoning") == Tricks.Mood.Show && Tricks.MoodOf("chidori") == Tricks.Mood.Show &&
              Tricks.MoodOf("heavy_point") == Tricks.Mood.Show);
        // In these cases the last argument decides between calm and show. With 8 s it is Calm at
        // 0.2 and Show at 0.6, and with the third argument true both 120 and 8 give Calm.
        Check("away a while: mostly show-off moves", Tricks.MoodFor(120, false, false, 0.3) == Tricks.Mood.Show);
        Check("here but quiet: calm company, sometimes a signature move",
              Tricks.MoodFor(8, false, false, 0.2) == Tricks.Mood.Calm &&
              Tricks.MoodFor(8, false, false, 0.6) == Tricks.Mood.Show);
        Check("late at night: calmer", Tricks.MoodFor(120, false, true, 0.3) == Tricks.Mood.Calm &&
              Tricks.MoodFor(8, false, true, 0.5) == Tricks.Mood.Calm);
        // A 0.6 s move must repeat until at least 2 s play, so at least 4 times (4 × 0.6 = 2.4). A
        // 3 s move plays once, and with a second argument of 2 a 1 s move plays twice.
        Check("a quick move plays long enough to see",
              Tricks.Repeats(0.6, 1) * 0.6 >= 2 && Tricks.Repeats(3, 1) == 1 &&
              Tricks.Repeats(1, 2) == 2);

        Console.WriteLine();
        Console.WriteLine("Speech bubbles");
        // Lines are looked up by pet id, bubble kind and an animal flag.
        Check("every pet's lines are built in",
              PetLines.Default("kakashi", SpeechKind.Catchphrase, false).Contains("Chidori!") &&
              PetLines.Default("anya", SpeechKind.Reply, false).Count >= 4);
        // Keys beginning with an underscore are left out; every other key needs at least one line
        // for each of the four kinds.
        Check("each moment has lines for every built-in pet",
              PetLines.Defaults().Where(x => !x.Key.StartsWith("_")).All(x =>
                  new[] { SpeechKind.Catchphrase, SpeechKind.Thought, SpeechKind.Reply, SpeechKind.Welcome }
                      .All(kind => PetLines.Default(x.Key, kind, false).Count > 0)));
        // Unknown ids still get general lines, and with the animal flag set they get lines such as
        // one mentioning a snack.
        Check("a pet of your own gets the general lines, an animal the animal ones",
              PetLines.Default("my-own-pet", SpeechKind.Reply, false).Count > 0 &&
              PetLines.Default("my-own-cat", SpeechKind.Thought, true).Any(x => x.Contains("Snack")));
        // Walks each pet's dictionary of kind to list of lines and requires every line to be at
        // most 48 characters.
        Check("lines are short enough for a bubble",
              PetLines.Defaults().Values.OfType<Dictionary<string, object>>()
                  .SelectMany(d => d.Values.OfType<List<object>>().SelectMany(l => l.OfType<string>()))
                  .All(x => x.Length <= 48));
        // Passing the previous line "Yo." must never return it again, across 30 tries.
        Check("the same line never comes twice in a row",
              Enumerable.Range(0, 30).All(_ => PetLines.Pick("kakashi", SpeechKind.Reply, false, "Yo.") != "Yo."));
        // Bubble kinds parse from names. "burst" maps to the catchphrase kind, and an unknown name
        // gives null.
        Check("bubble kinds have names for pet_wp say",
              PetLines.Parse("thought") == SpeechKind.Thought && PetLines.Parse("burst") == SpeechKind.Catchphrase &&
              PetLines.Parse("nope") == null);
        // In quiet bubble mode neither replies nor thoughts are shown.
        var quiet = new PetSettings { BubblesQuiet = true };
        Check("quiet mode keeps only the AI pill",
              !quiet.Says(SpeechKind.Reply) && !quiet.Says(SpeechKind.Thought));

        Console.WriteLine();
        Console.WriteLine("Coming over to where you type");
        // A 1920×1020 screen. The checks treat feet as the bottom centre of a 150×160 pet, so
        // feet.X - 75 is its left edge and feet.Y - 160 its top.
        var screen = new RectD(0, 0, 1920, 1020);
        var field = new TypingPlace { Box = new RectD(400, 900, 1000, 60), Caret = new RectD(700, 915, 1, 30) };
        PointD feet;
        // The box top is at 900, so feet at 900 stand on it, and the left edge must be right of
        // the caret at 700.
        Check("it stands on top of a small text box, past the cursor",
              TypingSpot.FeetNear(field, screen, 150, 160, 1, out feet) && Math.Abs(feet.Y - 900) < 1 && feet.X - 75 > 700);
        var topped = new TypingPlace { Box = new RectD(400, 10, 1000, 40), Caret = new RectD(500, 15, 1, 30) };
        // This box ends at 50 (10 + 40), so the pet's top must be at or below 50, under the box
        // instead of above it.
        Check("under a box at the top of the screen", TypingSpot.FeetNear(topped, screen, 150, 160, 1, out feet) && feet.Y - 160 >= 50);
        var editor = new TypingPlace { Box = new RectD(0, 0, 1900, 1000), Caret = new RectD(600, 300, 1, 20) };
        // A box nearly as large as the screen; the pet's top must clear the caret line's bottom at
        // 320 (300 + 20) and sit right of the caret.
        Check("in a big editor, below and right of the cursor, clear of its line",
              TypingSpot.FeetNear(editor, screen, 150, 160, 1, out feet) && feet.X - 75 > 600 && feet.Y - 160 >= 320);
        // A 2×20 box with no caret is small enough to be taken as the caret itself.
        var vscode = new TypingPlace { Box = new RectD(600, 300, 2, 20) };
        Check("a cursor-sized box is the cursor (VS Code)", TypingSpot.FeetNear(vscode, screen, 150, 160, 1, out feet) && feet.X - 75 > 600);
        // Only a caret near the bottom-right corner. The pet must fit inside the screen and end up
        // left of the caret at 1880.
        var corner = new TypingPlace { Caret = new RectD(1880, 990, 1, 20) };
        Check("never off the screen", TypingSpot.FeetNear(corner, screen, 150, 160, 1, out feet) &&
              feet.X + 75 <= 1920 && feet.Y <= 1020 && feet.X + 75 < 1880);
        // Empty and infinite rectangles are rejected. A zero-width rectangle at a negative X is
        // still accepted.
        Check("a report of nowhere is ignored", TypingSpot.Valid(System.Windows.Rect.Empty, true) == null &&
              TypingSpot.Valid(new System.Windows.Rect(double.NegativeInfinity, 0, 1, 20), true) == null &&
              TypingSpot.Valid(new System.Windows.Rect(-60, 295, 0, 20), true) != null);
        // A large box with no caret gives no spot, and FeetNear returns false.
        Check("nothing to go on means it stays", !TypingSpot.FeetNear(new TypingPlace { Box = new RectD(0, 0, 1900, 1000) },
              screen, 150, 160, 1, out feet));
        e = Engine();
        e.Walking = 1;
        // With WalkFirst set, walking outranks typing. Cleared, the same typing wins over an
        // ordinary stroll.
        e.WalkFirst = true;
        Check("walking over to type goes ahead of the typing animation",
              e.Update(S(10, key: 0.1)) == Loop(Trigger.WalkRight));
        e.WalkFirst = false;
        Check("an ordinary stroll still gives way to typing", e.Update(S(10.2, key: 0.1)) == Loop(Trigger.Typing));

        // ---- AI agents ----------------------------------------------------
        Console.WriteLine();
        Console.WriteLine("AI agents");
        e = Engine();
        // An agent at work outranks idle and scrolling but not typing. When the agent stops, the
        // pet returns to idle.
        Check("an agent working shows the agent reaction",
              e.Update(S(10, any: 30, agent: true)) == Loop(Trigger.Agent));
        Check("typing still wins over the agent",
              e.Update(S(11, key: 0.1, agent: true)) == Loop(Trigger.Typing));
        Check("scrolling is outranked by the agent",
              e.Update(S(12, scroll: 0.1, agent: true)) == Loop(Trigger.Agent));
        Check("back to idle when it stops", e.Update(S(13, any: 30)) == Loop(Trigger.Idle));

        // A pet that goes to sleep could never say "done"
        e = Engine();
        // Every sample is 150 s or more without input, well past the 60 s timeout, yet a working
        // agent must keep the pet from sleeping over 200 s in 5 s steps.
        bool nodded = false;
        for (double t = 0; t <= 200; t += 5)
            if (e.Update(S(t, any: 150 + t, agent: true)) == Loop(Trigger.Sleep)) nodded = true;
        Check("a busy agent keeps the pet awake past the sleep timeout", !nodded);
        e = Engine();
        // An explicit Sleep Now outranks a working agent.
        e.SleepNow(5);
        Check("Sleep Now is respected even while an agent works",
              e.Update(S(6, any: 30, agent: true)) == Loop(Trigger.Sleep));
        e = Engine();
        // The pet is asleep at 100; an agent starting at 101 wakes it with the one-shot Wake.
        e.Update(S(100, any: 61));
        Check("an agent starting work wakes a sleeping pet",
              e.Update(S(101, any: 62, agent: true)) == Once(Trigger.Wake));
        e = Engine();
        e.Bound.Remove(Trigger.Agent);
        Check("a pet without an agent reaction ignores it",
              e.Update(S(10, any: 30, agent: true)) == Loop(Trigger.Idle));

        e = Engine();
        // The done reaction is a one-shot that typing at 10.4 does not cut short. It also wakes a
        // sleeping pet, and an engine without Done bound stays idle.
        e.AgentDone(10);
        Check("a finished agent plays the done reaction", e.Update(S(10.1, any: 30)) == Once(Trigger.Done));
        Check("typing does not cut it short", e.Update(S(10.4, key: 0)) == Once(Trigger.Done));
        e = Engine();
        e.Update(S(100, any: 61));
        e.AgentDone(101);
        Check("it wakes a sleeping pet to say so", e.Update(S(101.1, any: 62)) == Once(Trigger.Done));
        e = Engine();
        e.Bound.Remove(Trigger.Done);
        e.AgentDone(5);
        Check("a pet without a done reaction just carries on", e.Update(S(5.1, any: 30)) == Loop(Trigger.Idle));

        // The steady signal the real trackers build on
        var track = new AgentTracker(4, 6);
        Check("work shows up at once", track.Update(true, 0, out bool fin) && fin == false);
        track.Update(true, 8, out fin);
        Check("a short gap between steps does not hide it", track.Update(false, 10, out fin) && fin == false);
        Check("it finishes once the hold runs out", track.Update(false, 13, out fin) == false && fin == true);
        Check("and only once", track.Update(false, 14, out fin) == false && fin == false);
        // Work seen only at 0 is over by 7 without ever reporting a finish.
        var brief = new AgentTracker(4, 6);
        brief.Update(true, 0, out fin);
        brief.Update(false, 2, out fin);
        Check("a two-second blip is not a finished task", brief.Update(false, 7, out fin) == false && fin == false);

        // The process id keeps the scratch folder separate from other running copies. The finally
        // block deletes it and ignores any error doing so.
        var scratch = Path.Combine(Path.GetTempPath(), "wp_pet_selftest_" + Process.GetCurrentProcess().Id);
        try {
            var statusDir = Path.Combine(scratch, "status");
            Directory.CreateDirectory(statusDir);
            // Writes a status file holding a status and a process id as JSON.
            Action<string, string, int> write = (name, status, pid) =>
                File.WriteAllText(Path.Combine(statusDir, name),
                    $"{{\"status\": \"{status}\", \"pid\": {pid}}}");

            var pattern = Path.Combine(statusDir, "*.json");
            int mine = Process.GetCurrentProcess().Id;
            // StatusBusy returns null with no files, false for idle sessions, and true only for a
            // busy session whose process is running. This process's own id serves as a running
            // one, and 99999999 as one that is not.
            Check("no status files means no opinion", Agents.StatusBusy(new[] { pattern }) == null);
            write("a.json", "idle", mine);
            Check("an idle session is not busy", Agents.StatusBusy(new[] { pattern }) == false);
            write("b.json", "busy", 99999999);
            Check("a busy session whose process is gone is ignored", Agents.StatusBusy(new[] { pattern }) == false);
            write("c.json", "busy", mine);
            Check("a busy session with a live process is busy", Agents.StatusBusy(new[] { pattern }) == true);

            // A tool running in the background is a burst of writes now and then; one
            // stray CPU sample is setup, a spinner agent is work.
            var app = new AgentProfile("T", new[] { "~/x" }, new[] { "foo" }, 5, 10);
            Check("a fresh write counts as working", Agents.IsActive(app, 3));
            Check("an old write does not", !Agents.IsActive(app, 60));
            Check("enough CPU counts as working", Agents.IsActive(app, null, 9));
            app.Cpu = 0;
            Check("CPU is ignored when the profile has no threshold", !Agents.IsActive(app, null, 99));
            app.Cpu = 5;

            // Arguments are the newest write age, CPU and current time. The write seen at 100 is 1
            // s old, so it happened at 99, and the ages at 102 and 104 point to the same write. At
            // 106 an age of 0.5 means a new write at 105.5, the second one, so work starts. At 114
            // that write is 8 s old and still within 10 s; at 118 it is 12 s old, so work stops.
            var sig = new AgentSignal();
            Check("one write on its own is not work (an app starting)", !sig.Update(app, 1, 0, 100));
            Check("nor is it later, with nothing new", !sig.Update(app, 3, 0, 102) && !sig.Update(app, 5, 0, 104));
            Check("a second write a few seconds later is", sig.Update(app, 0.5, 0, 106));
            Check("it stays working while writes are recent", sig.Update(app, 8, 0, 114));
            Check("and stops once they are old", !sig.Update(app, 12, 0, 118));

            // Writes at 199.8, 200 and 200.6 fall within one second, so they count as a single
            // write and never start work.
            sig = new AgentSignal();
            sig.Update(app, 0.2, 0, 200);
            Check("two writes in the same second are one", !sig.Update(app, 1.5, 0, 201.5) && !sig.Update(app, 1.4, 0, 202));

            // CPU 50 is a spike and 1 is quiet. At 300 and 304 the spikes are not on back-to-back
            // polls, 304 and 306 are, and the quiet poll at 308 ends the work.
            sig = new AgentSignal();
            Check("one CPU spike is not work", !sig.Update(app, null, 50, 300));
            Check("nor is a spike after a quiet poll", !sig.Update(app, null, 1, 302) && !sig.Update(app, null, 50, 304));
            Check("CPU high for two polls in a row is", sig.Update(app, null, 50, 306));
            Check("one quiet poll ends it", !sig.Update(app, null, 1, 308));

            // Built-in profiles keyed by name; ToDictionary throws if two share a name.
            var builtin = AgentProfile.Builtin().ToDictionary(x => x.Name);
            // Process entries are matched as substrings of a lower-case executable path, so an
            // extension binary has to match only its own profile.
            string codexBin = "c:/users/me/.vscode/extensions/openai.chatgpt-26.1021.22027-win32-x64/bin/windows-x86_64/codex.exe";
            Check("the Codex extension for VS Code is Codex, not ChatGPT",
                  builtin["Codex"].Processes.Any(codexBin.Contains) && !builtin["ChatGPT"].Processes.Any(codexBin.Contains));
            Check("the ChatGPT app is ChatGPT",
                  builtin["ChatGPT"].Processes.Any("c:/program files/windowsapps/openai.chatgpt-desktop_1.0_x64/app/chatgpt.exe".Contains));
            Check("Codex watches its transcripts, not its databases",
                  builtin["Codex"].Files.All(f => !f.Contains("sqlite")));
            Check("the Antigravity CLI is watched too", builtin["Antigravity"].Files.Any(f => f.Contains("antigravity-cli")));
            Check("Gemini's own ripgrep is not work",
                  builtin["Gemini"].Ignore.Any("c:/users/me/.gemini/tmp/bin/rg.exe".Contains));

            // Fields are split on "|" and watched paths on ",", giving two paths here.
            var custom = AgentProfile.Parse("Zed | ~/AppData/Roaming/Zed, ~/.zed | zed.exe | 12 | 30");
            Check("agents.txt lines parse", custom != null && custom.Name == "Zed" && custom.Files.Count == 2 &&
                  custom.Processes.SequenceEqual(new[] { "zed.exe" }) && custom.Cpu == 12 && custom.Recent == 30);
            Check("comments and empty lines are skipped", AgentProfile.Parse("# Zed | ~/x") == null && AgentProfile.Parse("  ") == null);
            Check("a line with nothing to watch is rejected", AgentProfile.Parse("Nothing") == null);

            // Hidden folders have to count.
            var watched = Path.Combine(scratch, "agent");
            Directory.CreateDirectory(Path.Combine(watched, ".hidden"));
            var written = Path.Combine(watched, ".hidden", "log.jsonl");
            File.WriteAllText(written, "x");
            Check("a file written just now is seconds old, even in a hidden folder",
                  (Agents.NewestWriteAge(new[] { watched }) ?? 999) < 5);
            // Moving the file's write time 300 s back must give an age above 250.
            File.SetLastWriteTimeUtc(written, DateTime.UtcNow.AddSeconds(-300));
            Check("an old file is minutes old", (Agents.NewestWriteAge(new[] { watched }) ?? 0) > 250);
            Check("a missing path has no age", Agents.NewestWriteAge(new[] { @"C:\nonexistent\agent\path" }) == null);

            // "*" reaches into every workspace.
            var projects = Path.Combine(scratch, "glob");
            // Only "bbb" holds a file; the "*" segment has to reach it.
            foreach (var p in new[] { "aaa", "bbb" }) Directory.CreateDirectory(Path.Combine(projects, p, "chatSessions"));
            File.WriteAllText(Path.Combine(projects, "bbb", "chatSessions", "s.jsonl"), "x");
            Check("a wildcard reaches into every workspace",
                  (Agents.NewestWriteAge(new[] { projects + "/*/chatSessions" }) ?? 999) < 5);
            Check("a wildcard that matches nothing is just empty",
                  Agents.NewestWriteAge(new[] { projects + "/zzz*/chatSessions" }) == null);

            // Housekeeping files are written constantly and are not the agent working.
            Check("housekeeping files are ignored",
                  Agents.NewestWriteAge(new[] { watched }, new[] { ".jsonl" }) == null);
            // The fresh convo.db is skipped when ".db" is ignored, leaving the 300 s old log.
            // Without the filter it is the newest file.
            File.WriteAllText(Path.Combine(watched, "convo.db"), "x");
            Check("an ignored database does not count as work",
                  (Agents.NewestWriteAge(new[] { watched }, new[] { ".db" }) ?? 0) > 250);
            Check("…but an unfiltered one would", (Agents.NewestWriteAge(new[] { watched }) ?? 999) < 5);

            // ---- Quiet mode ------------------------------------------------
            Console.WriteLine();
            Console.WriteLine("Quiet mode");
            // Named apps and the user's own set make the pet hide; no front app does not.
            Check("Zoom hides the pet", Quiet.IsQuietApp("Zoom.exe", null));
            Check("PowerPoint hides the pet", Quiet.IsQuietApp("POWERPNT.EXE", null));
            Check("a code editor does not", !Quiet.IsQuietApp("code.exe", null));
            Check("your own list is honoured", Quiet.IsQuietApp("game.exe", new HashSet<string> { "game.exe" }));
            Check("no app in front is not quiet", !Quiet.IsQuietApp(null, null));

            // ---- Look directions -------------------------------------------
            Console.WriteLine();
            Console.WriteLine("Look directions");
            // The last two arguments are 16 and 10, with Y upward. Indices run clockwise from up:
            // 0 up, 4 right, 8 down, 12 left, and (70, 70) gives 2. At (3, 3), about 4.2 from the
            // centre, the result is null.
            Check("cursor above → 0 (up)", LookMath.Direction(0, 100, 16, 10) == 0);
            Check("cursor right → 4", LookMath.Direction(100, 0, 16, 10) == 4);
            Check("cursor below → 8", LookMath.Direction(0, -100, 16, 10) == 8);
            Check("cursor left → 12", LookMath.Direction(-100, 0, 16, 10) == 12);
            Check("cursor up-right → 2", LookMath.Direction(70, 70, 16, 10) == 2);
            Check("inside the dead zone → look at you", LookMath.Direction(3, 3, 16, 10) == null);
            // From 1 to 15 of 16 the short way is down through 0, two steps instead of fourteen.
            // From 2 toward 6 only one step is taken, to 3.
            Check("head turns the short way round", LookMath.StepAround(1, 15, 16) == 0);
            Check("head turns one step at a time", LookMath.StepAround(2, 6, 16) == 3);

            // ---- pet.json reading and writing -----------------------------
            Console.WriteLine();
            Console.WriteLine("pet.json");
            // Long float noise must come back out as 0.4 and 1.4. The "1.4\n" check shows the last
            // array item is followed by a line break. Escaped quotes and null must survive a parse
            // and rewrite, and keys keep their order.
            var original = Json.Parse("{\"anchor\": [0.40000000000000002, 1.3999999999999999], \"frames\": 6, \"name\": \"Luffy \\\"G5\\\"\", \"x\": null}");
            var text = Json.Write(original);
            Check("numbers keep the way they were meant", text.Contains("0.4,") && text.Contains("1.4\n") && text.Contains("\"frames\": 6"));
            // Timeouts, closed connections and IO errors count as transient; a PetError does not.
            Check("timeouts and dropped connections are tried again",
                  PetLibrary.WorthRetrying(new System.Net.WebException("t", System.Net.WebExceptionStatus.Timeout)) &&
                  PetLibrary.WorthRetrying(new System.Net.WebException("c", System.Net.WebExceptionStatus.ConnectionClosed)) &&
                  PetLibrary.WorthRetrying(new IOException("r")));
            Check("other errors are not tried again", !PetLibrary.WorthRetrying(new PetError("no such pet")));
            Check("strings and nulls survive a round trip",
                  Json.Write(Json.Parse(text)) == text && text.Contains("\\\"G5\\\"") && text.Contains("null"));
            Check("keys are written in order", text.IndexOf("anchor") < text.IndexOf("frames") && text.IndexOf("frames") < text.IndexOf("name"));
            // Modes compare by value, and a loop and a one-shot of the same trigger differ.
            Check("modes compare by meaning",
                  PetMode.Manual("a") == PetMode.Manual("a") && PetMode.Manual("a") != PetMode.Manual("b")
                  && Loop(Trigger.Idle) != Once(Trigger.Idle));

            // ---- Adding animations ----------------------------------------
            Console.WriteLine();
            Console.WriteLine("Adding animations");
            // Four 192-wide cells of RGBA bytes at (y * Width + x) * 4. The first three get an
            // opaque 70×150 block at X 60–129 and Y 48–197 inside their cell, and the fourth stays
            // empty.
            var sprites = new RawImage(768, 208);
            for (int f = 0; f < 3; f++)
                for (int y = 48; y < 198; y++)
                    for (int x = f * 192 + 60; x < f * 192 + 130; x++) {
                        int i = (y * sprites.Width + x) * 4;
                        sprites.Pixels[i] = 0; sprites.Pixels[i + 1] = 128; sprites.Pixels[i + 2] = 255; sprites.Pixels[i + 3] = 255;
                    }
            var stripPath = Path.Combine(scratch, "strip.png");
            sprites.WritePng(stripPath);
            var strip = Tools.BuildStrip(stripPath, new SizeD(192, 208), null, out int made);
            // The empty fourth cell is dropped, leaving 3 frames 576 wide (3 × 192).
            Check("a 192×208 strip keeps its frames and drops empty ones", made == 3 && strip.Width == 576);
            // Frames already at cell size keep their pixels: the block starts exactly at (60, 48),
            // and a byte in its middle still reads 128.
            Check("exact-size frames are copied untouched",
                  strip.AlphaAt(60, 48) == 255 && strip.AlphaAt(59, 48) == 0 && strip.Pixels[100 * 576 * 4 + 70 * 4 + 1] == 128);

            // Two 400×400 frames with an opaque block spanning X 100–299, centred, and running
            // from Y 20 to the bottom edge.
            var framesDir = Path.Combine(scratch, "frames");
            Directory.CreateDirectory(framesDir);
            for (int f = 0; f < 2; f++) {
                var frame = new RawImage(400, 400);
                for (int y = 20; y < 400; y++)
                    for (int x = 100; x < 300; x++) { int i = (y * 400 + x) * 4; frame.Pixels[i + 1] = 153; frame.Pixels[i + 3] = 255; }
                frame.WritePng(Path.Combine(framesDir, f + ".png"));
            }
            var fitted = Tools.BuildStrip(framesDir, new SizeD(192, 208), null, out made);
            // After scaling into 192×208 cells, the first cell's bottom-centre pixel (96, 207)
            // must be opaque, so the content stays anchored at the bottom centre.
            Check("a folder of large frames is fitted into cells",
                  made == 2 && fitted.Height == 208 && fitted.AlphaAt(96, 207) > 0);
        } finally { try { Directory.Delete(scratch, true); } catch { } }

        // ---- Pets installed on the machine ---------------------------------
        var installed = Pets.InstalledIDs();
        if (installed.Count > 0) {
            Console.WriteLine();
            Console.WriteLine("Installed pets");
            foreach (var id in installed) {
                try {
                    var p = PetPack.Load(id);
                    Check($"{id}: loads ({p.Animations.Count} animations)", true);
                    foreach (var problem in p.Problems) Check($"{id}: {problem}", false);
                    Check($"{id}: has an idle animation", p.BehaviorList(Trigger.Idle).Count > 0);
                } catch (Exception ex) { Check($"{id}: {ex.Message}", false); }
            }
        }

        Console.WriteLine();
        // Prints the total and returns the exit code.
        Console.WriteLine(failures == 0 ? "All pet tests passed." : $"{failures} pet test(s) failed.");
        return failures == 0 ? 0 : 1;
    }
}
