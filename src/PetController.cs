using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>Runs one pet: its window, timers, input polling, position and menu.</summary>
internal sealed class PetController
{
    // ---- State ---------------------------------------------------------

    public PetPack Pack { get; private set; }

    /// <summary>
    /// Settings are read again on every Reload, so this first load only serves until Start runs.
    /// </summary>
    private PetSettings settings = PetSettings.Load();
    private readonly BehaviorEngine engine = new BehaviorEngine();
    private readonly LayeredCanvas canvasImage = new LayeredCanvas();
    /// <summary>
    /// Cached from the system at construction. The UserPreferenceChanged handler keeps it current
    /// and re-enters the mode when it flips.
    /// </summary>
    private bool reduceMotion = Native.ReduceMotion();
    private bool locked, suspended, displayOff, quietNow;
    private bool visible;
    // What the other AI apps are doing. The lists are replaced wholesale and read only
    // on this thread, so they are never observed half-filled.
    private List<string> agentNames = new List<string>();
    // Until this moment the badge says what last finished instead.
    private List<string> doneNames = new List<string>();
    /// <summary>
    /// A time on the Clock.Now scale. The badge shows doneNames while the current time is below
    /// this value.
    /// </summary>
    private double doneUntil = 0;

    private PetWindow window;
    private InputWatcher input;
    private NotifyIcon tray;
    private MenuHost menuHost;
    private Control invoker;
    private System.Windows.Forms.Timer timer, slowTimer;
    private double tickInterval, lastTick;
    /// <summary>
    /// Null means no mode has been entered yet. Tick always calls Enter when it is null, so
    /// clearing it forces a fresh start.
    /// </summary>
    private PetMode? mode, lastLoggedMode;

    private const double AnimationInterval = 1.0 / 30;
    private const double SleepAnimationInterval = 1.0 / 15;
    private const double SleepInterval = 0.2;
    private const double FleeSpeed = 280, DragSpeed = 150, DashSpeed = 340;
    private const double DrawnWalkSpeed = 100;   // the walking speed the animations are drawn for

    // Canvas geometry (changes with pack and scale).
    private int canvasW = 96, canvasH = 104;
    /// <summary>
    /// Kept in canvas pixels, already multiplied by u. Feet, SetFeet and the sprite rectangle all
    /// measure up from canvasH - pad.
    /// </summary>
    private double pad = 4;             // empty ground rows under the sprite
    /// <summary>
    /// This is the display's scale factor, as distinct from settings.Scale. Many local variables
    /// named u inside methods shadow it with settings.Scale * this.u, so check which one a line
    /// uses.
    /// </summary>
    private double u = 1;               // size relative to a 96px-wide cell
    private double sideRoom;            // extra width on either side of the sprite
    private double ox, oy;              // the window's top-left corner on screen
    private List<Display> displays = Display.All();
    /// <summary>
    /// Set to int.MinValue so the first ApplyPosition never matches and always moves the window.
    /// </summary>
    private int shownX = int.MinValue, shownY = int.MinValue;

    // Animation playback.
    private AnimationSpec anim;
    private List<SpriteFrame> frames = new List<SpriteFrame>();
    private double phase;
    /// <summary>
    /// Set to -1 to force Advance to redraw on the next frame. Enter, ApplyLayout and RepairIfBlank
    /// all reset it.
    /// </summary>
    private int shownIndex = -1;
    private SpriteFrame shown;
    private PointD jitter;
    private RectD spriteRect;           // where the sprite is on the canvas
    /// <summary>
    /// Holds the animation OneShotDuration picked for each one-shot trigger. Enter reuses it, so
    /// the animation that plays is the one the engine timed.
    /// </summary>
    private readonly Dictionary<Trigger, string> chosen = new Dictionary<Trigger, string>();
    private int? lookIndex;
    private bool sleepFallback;
    /// <summary>
    /// Advance does nothing until this passes, so the frame under the popping header stays frozen.
    /// </summary>
    private double holdUntil;           // the wake header stays up while this is in the future
    /// <summary>
    /// Starts at -10 so that the five-second gap in RepairIfBlank never blocks the first repair.
    /// </summary>
    private double lastRepair = -10;    // when the canvas was last rebuilt
    private double? blankSince;         // in the mode but showing nothing
    private int repairs;
    /// <summary>
    /// Set by OneShotDuration for tricks and 0 otherwise. Advance uses it to hold the last frame
    /// only after the timed repeats have played.
    /// </summary>
    private int onceRepeats;
    private const double popHold = 0.3;

    // Barrage pieces drawn behind the sprite in the current animation.
    private Bitmap barrageImage;
    private List<FlashPiece> barragePieces = new List<FlashPiece>();

    // The flash behind the sprite in the current animation.
    private SlashSpec slashSpec;
    private List<FlashPiece> slashPieces = new List<FlashPiece>();

    private readonly ZzzEffect zzz = new ZzzEffect();
    private readonly CrowFlock crows = new CrowFlock();
    private readonly AgentBadge badge = new AgentBadge();
    private readonly QuestionMark question = new QuestionMark();
    private readonly SleepBubble bubble = new SleepBubble();
    private readonly SpeechBubble speech = new SpeechBubble();
    /// <summary>
    /// A launchStart below 0 means no launch is playing. launchForward is -1 or +1 and sets the
    /// direction of the spin.
    /// </summary>
    private double launchStart = -1, launchForward = 1;
    private string launchKind = "stretch";      // shape of the launch
    private bool dirty = true;

    // Input state.
    private PointD lastMouse = PointD.NaN;
    /// <summary>
    /// Starts far in the past so the mouse counts as idle at start-up.
    /// </summary>
    private double lastMouseMove = -1000;
    private PointD? dragStartMouse;
    private PointD dragStartOrigin;
    private bool isDragging;
    private double lastDragX, dragVelocity;
    /// <summary>
    /// Starts at -10 so the first press can never count as a double click.
    /// </summary>
    private double lastPressTime = -10;
    private int pressClicks;
    private PointD lastPressPoint;

    // Walking: straight to a point on whichever display has the mouse on it.
    private PointD? walkTarget;
    /// <summary>
    /// A walk target kept while another mode has pre-empted the walk. ResumeWalk only uses it
    /// within 60 s of pausedAt.
    /// </summary>
    private PointD? pausedWalk;
    private double restingSince = -1;
    private Flight typeFlight;          // a jump to where the typing is
    private bool typeTrip;              // the walk is there to land by the window being typed into
    private double lastTypePlace = -1;  // when that window was last seen
    /// <summary>
    /// Starts at -100 so the 60 s and 3 s guards against repeating a trip do not block the first
    /// one.
    /// </summary>
    private double lastTypeTrip = -100; // when the last trip was made, so it is not repeated at once
    private double nextTypeAsk;         // when to next ask where that window is
    private RectD? lastCaret;           // the caret seen at the previous check, to tell whether you are editing
    // Tricks.
    private List<string> trickPool = new List<string>();
    private List<string> trickBag = new List<string>();
    private readonly Dictionary<Tricks.Mood, List<string>> moodBags
        = new Dictionary<Tricks.Mood, List<string>>();
    /// <summary>
    /// A typingSince below 0 means no spell of typing is in progress.
    /// </summary>
    private double typingSince = -1, lastKeySeen = -100;
    private string lastTrick;
    private bool cheerNext;
    private double lastAway;

    private double pausedAt = 0;

    // Speeches.
    private double lastSpeech = -100, nextThought = -1, lastWelcome = -100;
    private double speechAway;
    private bool packIsAnimal;
    private double nextWander, lastWalkLog;
    private double nextTopCheck;

    // Ledges and flights between them.
    private double lastLedgeScan, fastScanUntil = 0;
    private List<Ledge> ledges = new List<Ledge>();
    private Dictionary<IntPtr, RectD> windowFrames = new Dictionary<IntPtr, RectD>(); // windows at the last scan
    private bool hasPerch;
    /// <summary>
    /// Only meaningful while hasPerch is true.
    /// </summary>
    private IntPtr perchId;
    private RectD perchFrame;           // that window's frame, as the last scan saw it
    private Flight flight;
    private double landUntil;
    private bool rocketAfterLanding;
    private static double Now()
    {
        // All times in this class are seconds on this clock. The -1, -10 and -100 sentinels above
        // rely on it returning non-negative values.
        return Clock.Now();
    }

    private bool Paused
    {
        // Any one of these flags hides the pet and stops the animation timer, through
        // ApplyEnabled.
        get { return locked || suspended || displayOff; }
    }

    // ---- Lifecycle -----------------------------------------------------

    /// <summary>Creates the window, loads the settings and pack and starts polling.</summary>
    public void Start()
    {
        // Its handle must exist before BeginInvoke or SynchronizingObject are used. Reading Handle
        // creates it on the current thread.
        invoker = new Control(); // created here, on the UI thread, to anchor invocations
        var _ = invoker.Handle;
        window = new PetWindow();
        window.Controller = this;
        input = new InputWatcher();
        menuHost = new MenuHost(this);
        ObserveSystem();
        // The watcher also creates the request file and directory that HandleRequests expects.
        WatchRequests();   // before finding a pet, so that an import made at a prompt shows up

        // This loads the settings, the pack, the tray and the layout, then shows the window
        // through ApplyEnabled.
        Reload();
        StartSlowTimer();
        StartUpdateChecks();
        if (settings.Agents) AgentMonitor.Shared.Start();
        // Runs any requests that were queued before the watcher started.
        HandleRequests();
        Log.Write("wp_pet started (" + (Pack != null ? Pack.Name : "no pet installed") + ")");
    }

    /// <summary>(Re)loads settings, pack and geometry.</summary>
    private void Reload()
    {
        settings = PetSettings.Load();
        LoadPack();
        // Reset before the scan, so a pet switched to from an animal pack does not keep the flag.
        packIsAnimal = false;
        if (Pack != null)
        {
            // Either manifest file may mark the pack as an animal.
            foreach (var file in new[] { "package.json", ".package" })
            {
                // An unreadable manifest just leaves the flag as it is. Each file is tried on its
                // own.
                try
                {
                    var path = Path.Combine(Pack.Dir, file);
                    if (File.Exists(path) && File.ReadAllText(path).Contains("\"animals\""))
                        packIsAnimal = true;
                }
                catch { }
            }
        }
        // The order matters. Layout needs the pack, the engine config needs the pack's bindings,
        // and ApplyEnabled may render with both.
        ApplyTray();
        ApplyLayout(null);
        ApplyEngineConfig();
        ApplyEnabled();
    }

    private void LoadPack()
    {
        string dir = Pets.Resolve(settings.Active);
        // With no pet resolved, Pack becomes null. Almost every method here then returns early.
        if (dir == null)
        {
            Pack = null;
            Log.Write("No pets installed — import one with: pet_wp import <spritesheet.png>");
            return;
        }
        try
        {
            var loaded = PetPack.Load(dir);
            foreach (string p in loaded.Problems) Log.Write(dir + ": " + p);
            // Pack is only replaced when the load succeeds, so a broken pack leaves the previous
            // pet in place.
            Pack = loaded;
            // The old mode and chosen names refer to the old pack's animations, so both are
            // dropped.
            mode = null;
            chosen.Clear();
            // Releases the old bitmaps at once, so GDI+ lets go of their pixels.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
        }
        catch (Exception e)
        {
            // The old Pack, if any, stays active.
            Log.Write(string.Format("Could not load pet '{0}': {1}", dir, e.Message));
        }
    }

    // ---- Layout --------------------------------------------------------

    private Display DisplayAt(PointD p)
    {
        // Falls back to the primary display, then to any display. It returns null only when there
        // are no displays.
        var d = displays.FirstOrDefault(x => x.Bounds.Contains(p));
        return d ?? displays.FirstOrDefault(x => x.Primary) ?? displays.FirstOrDefault();
    }

    private void ApplyLayout(PointD? keepFeet)
    {
        if (Pack == null) return;

        // An explicit feet point wins over the saved anchor. A saved anchor that is off every
        // display is ignored.
        PointD? anchor = keepFeet ?? (settings.Anchor != null ? ValidAnchor((PointD)settings.Anchor) : (PointD?)null);
        Display scaleOwner = anchor != null ? DisplayAt((PointD)anchor) : displays.FirstOrDefault(d => d.Primary);
        // Sets the display scale from the display holding the anchor. With no anchor it uses the
        // primary display.
        u = scaleOwner != null ? scaleOwner.Scale : 1;

        double scale = settings.Scale * u;

        double maxW = Pack.Cell.W, maxH = Pack.Cell.H;
        double shakeReserve = 0;
        // A pack with no sleep animation falls back to the Zzz effect, which needs the header
        // room.
        bool wantsSpace = Pack.BehaviorList(Trigger.Sleep).Count == 0;
        foreach (AnimationSpec a in Pack.Animations.Values)
        {
            // The canvas is sized for the largest animation. It then never changes size between
            // animations, only on a layout change.
            maxW = Math.Max(maxW, a.Cell.W * a.Scale);
            maxH = Math.Max(maxH, a.Cell.H * a.Scale);
            shakeReserve = Math.Max(shakeReserve, a.Shake);
            if (a.Effect == "zzz") wantsSpace = true;
        }

        // The shake room plus 2 px on each side. For example, a shake of 3 at u=1.5 gives pad =
        // 7.5.
        pad = (shakeReserve + 2) * u;

        // A pack with crows gets the canvas widened on both sides by the same fraction
        // of the sprite, so the sprite stays centred.
        bool winged = Pack.Animations.Values.Any(a => a.Crows != null);
        // For example, a 96 px cell at scale 1 gives 72 px on each side.
        sideRoom = winged ? Math.Round(maxW * scale * 0.75) : 0;

        double spriteH = maxH * scale;
        // Room for the header above the sprite, when an animation draws it.
        double bubbleRoom = wantsSpace ? Math.Round(spriteH * 0.3) : 0;
        if (winged) bubbleRoom = Math.Max(bubbleRoom, Math.Round(spriteH * 0.3));
        // The header room is never less than 24 px × u.
        bubbleRoom = Math.Max(bubbleRoom, 24 * u);
        // Room for the speech bubble at the scale asked for.
        double asked = settings.Bubbles ? settings.BubbleScale : 0;
        // For example, bubble scale 1 at u=1 gives 122 px above the sprite.
        if (settings.Bubbles) bubbleRoom = Math.Max(bubbleRoom, Math.Round(122 * u * asked));

        // A flash may stick out to either side of and above the sprite, so room is made
        // for the largest one an animation draws.
        SlashSpec flash = Pack.Animations.Values.Where(a => a.Slashes != null)
                          .Select(a => a.Slashes).OrderByDescending(s => s.Size).FirstOrDefault();
        if (flash != null)
        {
            double flashArea = flash.Size * scale;
            // The flash room only ever widens what the crows or the shake already reserved.
            sideRoom = Math.Max(sideRoom, Math.Round(flashArea * 0.9));
            bubbleRoom = Math.Max(bubbleRoom, Math.Round(flashArea * 0.75));
            pad = Math.Max(pad, Math.Round(flashArea * 0.4));
        }

        // Wandering over windows gets more room above the sprite.
        if (settings.WanderArea == WanderArea.Windows)
            bubbleRoom = Math.Max(bubbleRoom, Math.Round(spriteH * 0.75));

        // The width before the bubble minimum is applied. It is used only to decide whether
        // sideRoom must grow.
        double contentW = maxW * scale + pad * 2 + sideRoom * 2;
        // Wide enough for the bubbles, whatever the size of the pet; the extra space is
        // shared to either side.
        double wantW = Math.Max(170 * u, 236 * u * asked);
        // For example, contentW 120 and wantW 170 add 25 to sideRoom, so 50 in total.
        if (contentW < wantW) sideRoom += Math.Ceiling((wantW - contentW) / 2);
        // Rounded up so the canvas always covers the fractional sizes.
        canvasW = (int)Math.Ceiling(maxW * scale + pad * 2 + sideRoom * 2);
        canvasH = (int)Math.Ceiling(spriteH + pad * 2 + bubbleRoom);

        // Ensure is given the new size on every layout change.
        canvasImage.Ensure(canvasW, canvasH);

        PointD origin = anchor ?? DefaultAnchor();
        // The origin is the feet point: centred horizontally, with pad rows below the feet.
        ox = Math.Round(origin.X - canvasW / 2.0);
        oy = Math.Round(origin.Y - (canvasH - pad));

        // The sleep text is drawn in the space above and to the right of the sprite.
        zzz.Region = RectD.FromLTRB(canvasW * 0.5, 0, canvasW, canvasH - pad - spriteH * 0.6);
        // Effects are positioned for the old canvas, so they are stopped and re-entered.
        zzz.Stop();
        bubble.StopNow();
        shown = null;
        shownIndex = -1;
        dirty = true;

        // Re-entering rebuilds the frames and effects for the new geometry. It skips Enter when no
        // mode has been entered yet.
        if (mode != null) Enter((PetMode)mode);
    }

    /// <summary>Passes the settings and the pack's bindings on to the behaviour engine.</summary>
    private void ApplyEngineConfig()
    {
        // Minutes are converted to seconds. A setting of 0 (the "Never" entry) becomes 0 here.
        engine.Config.SleepAfter = settings.SleepMinutes * 60;
        // Looking requires look frames in the pack as well as the setting.
        engine.Config.LookEnabled = settings.Look && Pack != null && Pack.LookFrames.Count > 0;
        engine.Config.SearchEnabled = settings.Search;
        // A trigger counts as bound only when the pack has an animation for it.
        engine.Bound = new HashSet<Trigger>(Triggers.All.Where(t => Pack != null && Pack.BehaviorList(t).Count > 0));

        // With tricks on, a fidget is a trick, and it comes more often.
        trickPool = Pack != null
            ? Tricks.Pool(Pack.Animations.Keys.Where(n => Pack.Duration(n) > 0), Pack.BehaviorList)
            : new List<string>();
        // The bags remember recent tricks from the old pool, so both are cleared with it.
        trickBag.Clear();
        moodBags.Clear();
        bool elsewhere = settings.Tricks && trickPool.Count > 0;
        if (elsewhere) engine.Bound.Add(Trigger.Fidget);
        // The fidget gap range shrinks from 45–110 to 8–16 when tricks are on.
        engine.Config.FidgetLo = elsewhere ? 8 : 45;
        engine.Config.FidgetHi = elsewhere ? 16 : 110;
        engine.Config.TricksElsewhere = elsewhere;

        // What to play for a one-shot, and for how long. A trick is timed by its repeats;
        // a wake waits a moment longer while the header pops.
        engine.OneShotDuration = trigger =>
        {
            // Returning null tells the engine there is nothing to play for this trigger.
            if (Pack == null) return null;
            string name = Pick(trigger);
            if (name == null) return null;
            // Stored here so Enter plays the very animation this duration was computed for.
            chosen[trigger] = name;
            if (trigger == Trigger.Fidget && settings.Tricks && trickPool.Contains(name)
                && Pack.Animations.ContainsKey(name))
            {
                var s = Pack.Animations[name];
                // Divided by RepeatCount to give one cycle's length, which Tricks.Repeats then
                // rescales.
                onceRepeats = Tricks.Repeats(Pack.Duration(name) / s.RepeatCount, s.RepeatCount);
                // For example, a 2 s animation with RepeatCount 2 and onceRepeats 3 lasts 1 × 3 =
                // 3 s.
                return Pack.Duration(name) / s.RepeatCount * onceRepeats;
            }
            onceRepeats = 0;
            bool pop = trigger == Trigger.Wake && bubble.Showing && !reduceMotion;
            // The wake is held popHold longer only when a header is up to pop.
            return Pack.Duration(name) + (pop ? popHold : 0);
        };
    }

    /// <summary>Shows or hides the window according to the current state.</summary>
    private void ApplyEnabled()
    {
        // Only visible when enabled, with a pack, not paused and not quietened.
        bool want = settings.Enabled && Pack != null && !Paused && !quietNow;
        if (want)
        {
            if (!visible)
            {
                visible = true;
                blankSince = null;
                // Rendered before showing, so the layered window never appears with a stale or
                // empty frame.
                Render(Now());
                Native.ShowWindow(window.Handle, 4); // SW_SHOWNOACTIVATE
                Native.SetWindowPos(window.Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                    Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
            }
            if (timer == null)
            {
                // Reset here so the first dt after a pause is not the whole time the pet was
                // hidden.
                lastTick = Now();
                StartTimer(AnimationInterval);
            }
        }
        else
        {
            if (visible)
            {
                visible = false;
                Native.ShowWindow(window.Handle, 0); // SW_HIDE
                speech.Hide();
            }
            // No ticks run while hidden. The slow timer keeps polling, so the pet can come back.
            StopTimer();
            zzz.Stop();
            bubble.StopNow();
            crows.Clear();
            badge.Hide();
        }

        // With neither the pet nor the tray icon, the user would have no way back in, so the app
        // exits.
        if (!settings.Enabled && !settings.MenuBar)
        {
            Log.Write("Pet hidden and tray icon off — exiting.");
            Quit();
        }
    }

    private void ApplyTray()
    {
        if (settings.MenuBar)
        {
            // Already showing: a second icon is never made.
            if (tray != null) return;
            tray = new NotifyIcon();
            tray.Icon = PawIcon.Make();
            tray.Text = "Desktop pet";
            // Any mouse button opens the menu at the cursor.
            tray.MouseUp += (s, e) => ShowMenu(Native.CursorPosition());
            tray.BalloonTipClicked += (s, e) => OpenManager("--update");
            tray.Visible = true;
        }
        else if (tray != null)
        {
            tray.Visible = false;
            // Disposed here so the icon leaves the notification area at once.
            tray.Dispose();
            tray = null;
        }
    }

    /// <summary>Runs the action on the UI thread, dropping it if it throws: no pet
    /// may bring the application down with an unhandled exception.</summary>
    private void OnUi(Action action)
    {
        // Posts to the UI thread when called from another thread. Any exception is swallowed.
        try { if (invoker.InvokeRequired) invoker.BeginInvoke(action); else action(); }
        catch { }
    }

    /// <summary>Reacts to sleep, lock, and display change notifications.</summary>
    private void ObserveSystem()
    {
        // SystemEvents raise these on their own thread, hence the OnUi wrapper.
        SystemEvents.SessionSwitch += (s, e) => OnUi(() =>
        {
            // A lock and a remote or console disconnect all pause the pet. The matching connect
            // events undo it.
            if (e.Reason == SessionSwitchReason.SessionLock
                || e.Reason == SessionSwitchReason.ConsoleDisconnect
                || e.Reason == SessionSwitchReason.RemoteDisconnect) locked = true;
            if (e.Reason == SessionSwitchReason.SessionUnlock
                || e.Reason == SessionSwitchReason.ConsoleConnect
                || e.Reason == SessionSwitchReason.RemoteConnect) locked = false;
            ApplyEnabled();
        });
        SystemEvents.PowerModeChanged += (s, e) => OnUi(() =>
        {
            if (e.Mode == PowerModes.Suspend) suspended = true;
            if (e.Mode == PowerModes.Resume) suspended = false;
            ApplyEnabled();
        });
        SystemEvents.UserPreferenceChanged += (s, e) => OnUi(() =>
        {
            bool rm = Native.ReduceMotion();
            // Only a real change is acted on, because this event fires for many unrelated
            // preferences.
            if (rm != reduceMotion)
            {
                reduceMotion = rm;
                // Walks are dropped when reduce motion turns on.
                if (reduceMotion) StopWalk();
                if (mode != null) Enter((PetMode)mode);
            }
            // Accent, theme or language may have changed — redraw the tray icon.
            if (tray != null) { var old = tray.Icon; tray.Icon = PawIcon.Make(); if (old != null) old.Dispose(); }
        });
        SystemEvents.DisplaySettingsChanged += (s, e) => OnUi(() =>
        {
            displays = Display.All();
            // The pet may now be off any display.
            KeepOnScreen();
        });
    }

    public void SetDisplayOff(bool off)
    {
        // Returning on no change avoids redundant show and hide work.
        if (off == displayOff) return;
        displayOff = off;
        ApplyEnabled();
    }

    // ---- Inter-process requests ----------------------------------------

    /// <summary>
    /// Watches the request file so that a command in the terminal takes effect as soon
    /// as it is written, rather than once a second on the poll. The poll stays: a
    /// watcher can be dropped under load.
    /// </summary>
    private FileSystemWatcher requestWatcher;

    private void WatchRequests()
    {
        try
        {
            // The directory and an empty file must exist before the watcher can be attached.
            Directory.CreateDirectory(Store.PetDir);
            if (!File.Exists(Store.RequestFile)) File.WriteAllText(Store.RequestFile, "");
            requestWatcher = new FileSystemWatcher(Store.PetDir, "request");
            requestWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
            // The watcher's events are marshalled to the UI thread through the invoker.
            requestWatcher.SynchronizingObject = invoker;
            FileSystemEventHandler h = (s, e) => HandleRequests();
            requestWatcher.Changed += h;
            requestWatcher.Created += h;
            // A writer that replaces the file by rename raises Renamed.
            requestWatcher.Renamed += (s, e) => HandleRequests();
            requestWatcher.EnableRaisingEvents = true;
        }
        catch (Exception e) { Log.Write("Cannot watch for requests: " + e.Message); }
    }

    /// <summary>Takes the pending requests out of the request file and performs them.</summary>
    private void HandleRequests()
    {
        string text;
        try
        {
            // Read and emptied through one handle, so a request written in between is not lost.
            using (var s = new FileStream(Store.RequestFile, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // Change events also fire on our own truncation. An empty file returns here.
                if (s.Length == 0) return;
                var bytes = new byte[s.Length];
                int at = 0;
                // Loops because Read may return fewer bytes than asked for.
                while (at < bytes.Length) { int n = s.Read(bytes, at, bytes.Length - at); if (n <= 0) break; at += n; }
                // Truncated while still holding the handle, so nothing written between the read
                // and the clear is lost.
                s.SetLength(0);
                text = System.Text.Encoding.UTF8.GetString(bytes, 0, at);
            }
        }
        catch { return; }
        // Splits on LF only. Trim removes the CR from CRLF, and blank lines are skipped.
        foreach (string line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)) Perform(line);
    }

    private void Perform(string request)
    {
        // The verb is everything before the first space and the argument is the trimmed rest. A
        // request with no space has an empty argument.
        int sp = request.IndexOf(' ');
        string verb = sp < 0 ? request : request.Substring(0, sp);
        string arg = sp < 0 ? "" : request.Substring(sp + 1).Trim();
        switch (verb)
        {
            case "enable": SetEnabled(true); break;
            case "disable": SetEnabled(false); break;
            case "toggle": SetEnabled(!settings.Enabled); break;
            case "reload": Reload(); break;
            case "play": Play(arg); break;
            case "say":
            {
                // The first word is the kind, the rest is the text.
                int at = arg.IndexOf(' ');
                string asked = at < 0 ? arg : arg.Substring(0, at);
                // An unknown kind is silently ignored.
                SpeechKind? kind = PetLines.Parse(asked);
                // Without text, Say picks a line itself. Requests are forced, so the kind's
                // setting and any bubble already up are both overridden.
                if (kind != null) Say((SpeechKind)kind, at < 0 ? null : arg.Substring(at + 1).Trim(), true);
                break;
            }
            case "sleep": engine.SleepNow(Now()); break;
            case "wake": engine.Wake(Now()); break;
            case "reset-position": ResetPosition(); break;
            case "wander-now": StrollNow(); break;
            case "quit": Quit(); break;
            default: Log.Write("Unknown request: " + request); break;
        }
    }

    // ---- Timers --------------------------------------------------------

    private void StartSlowTimer()
    {
        // The once-a-second fallback for the request watcher. It also samples the
        // full-screen and quiet state, which has no event.
        slowTimer = new System.Windows.Forms.Timer();
        slowTimer.Interval = 1000;
        // Captured by the handler, this counts ticks across the timer's life.
        int ticks = 0;
        slowTimer.Tick += (s, e) =>
        {
            HandleRequests();

            // Quietening is checked every other tick.
            if (++ticks % 2 != 0) return;

            // Quietening follows both the pet's own settings and the system's
            // focus/presentation state.
            bool want = false;
            // This is the value that the literal checks for 2, 3 and 4 below compare against.
            int notify = Native.NotificationState();
            if (settings.Quiet)
                want = Quiet.IsQuietApp(Native.ForegroundExe(), Quiet.ReadExtras())
                    || notify == 4; // quiet time / screen mirroring
            // Full screen and presentations are a preference of their own.
            if (!settings.FullScreen && (notify == 2 || notify == 3)) want = true;
            // ApplyEnabled only runs on a change, so the window is not re-shown each second.
            if (want != quietNow) { quietNow = want; ApplyEnabled(); }
        };
        slowTimer.Start();
    }

    private void StartTimer(double interval)
    {
        if (timer == null)
        {
            timer = new System.Windows.Forms.Timer();
            timer.Tick += (s, e) => Tick();
        }
        // Clamped to at least 1 ms.
        timer.Interval = Math.Max(1, (int)Math.Round(interval * 1000));
        timer.Start();
        // Tick compares against this value to decide when to restart the timer at a new rate.
        tickInterval = interval;
    }

    private void StopTimer()
    {
        // The timer is disposed rather than paused, so StartTimer builds a new one next time.
        if (timer != null) { timer.Stop(); timer.Dispose(); }
        timer = null;
        tickInterval = 0;
    }

    private void Tick()
    {
        if (Pack == null) return;
        // Held in a local so that a reload during this tick cannot switch packs partway through.
        PetPack pack = Pack;
        double t = Now();
        // Clamped to 0–0.25 s, so a stall or a clock step cannot make a huge jump.
        double dt = Math.Min(0.25, Math.Max(0, t - lastTick));
        lastTick = t;

        // Runs first: a repair clears mode, and the engine update below then re-enters it on this
        // same tick.
        RepairIfBlank(t);

        PointD mouse = Native.CursorPosition();
        // Compared by position, so the mouse idle time only resets on real movement.
        if (!mouse.Same(lastMouse)) { lastMouse = mouse; lastMouseMove = t; }
        bool over = HitTest(mouse);
        // While dragging, the window captures the mouse, so it must stay hit-testable
        // for the whole drag.
        window.SetClickThrough(!over && !isDragging);
        CheckDpi(t);
        UpdatePerch(t);

        // What the other AI apps are doing.
        List<string> wasWorking = agentNames;
        // Replaced as a whole list, never filled in place.
        agentNames = settings.Agents ? AgentMonitor.Shared.Active : new List<string>();
        if (Log.Debug && !agentNames.SequenceEqual(wasWorking))
            Log.Write("agents working: " + (agentNames.Count == 0 ? "none" : string.Join(", ", agentNames))
                      + " (mode " + mode + ")");
        // Finished sessions are checked on every tick.
        if (settings.Agents)
        {
            List<string> finished = AgentMonitor.Shared.TakeFinished();
            if (finished.Count > 0)
            {
                if (Log.Debug)
                    Log.Write("agent done: " + string.Join(", ", finished) + " — badge for 6 s, reaction "
                              + (engine.Bound.Contains(Trigger.Done) ? "bound" : "missing"));
                doneNames = finished;
                // The badge shows finished names for 6 s.
                doneUntil = t + 6;
                engine.AgentDone(t);
            }
        }

        // Whether it is time to go off for a walk.
        MaybeStartWalk(t, false);

        UpdateFlee(t, mouse);
        FollowTyping(t);
        TrickMoments(t);
        SpeechMoments(t);

        InputSample sample = new InputSample
        {
            Now = t,
            KeyIdle = input.KeyIdle(t),
            MouseIdle = t - lastMouseMove,
            ScrollIdle = input.ScrollIdle(t),
            AnyIdle = Native.SecondsSinceAnyInput(),
            MouseOverPet = over,
            CursorElsewhere = walkTarget == null && CursorOnAnotherScreen(mouse),
            AgentWorking = agentNames.Count > 0
        };
        PetMode wanted = engine.Update(sample);
        // Re-entered only on a change of mode, because Enter resets the phase and picks a new
        // animation.
        if (mode == null || wanted != mode) Enter(wanted);

        // Movement runs after the mode update, so a mode that pre-empted a walk pauses it on the
        // same tick.
        MoveWalk(dt);
        MoveFlee(t, dt);

        Advance(dt, mouse, pack);

        // The debug log names only what changed, not every frame.
        if (Log.Debug && !object.Equals(mode, lastLoggedMode)) { lastLoggedMode = mode; Log.Write("mode → " + mode + ", badge " + (agentNames.Count > 0 ? "working" : (t < doneUntil ? "done" : "hidden"))); }

        // The badge says what is working, or for a while what just finished.
        if (settings.Agents && settings.Bubbles && settings.BubblesAi && spriteRect.W > 0
            && (agentNames.Count > 0 || t < doneUntil))
            badge.Show(agentNames.Count == 0 ? doneNames : agentNames, agentNames.Count == 0, !reduceMotion, t);
        else badge.Hide();

        // The crows trail the pet while it travels.
        if (reduceMotion) crows.Clear();
        else
        {
            // Burst crows are placed by Enter. Only the trailing kind follows the sprite here.
            if (anim != null && anim.Crows != null && !anim.Crows.Burst && spriteRect.W > 0
                && TravelDirection(out double sign, out double speed))
                crows.Trail(new PointD(spriteRect.MidX, spriteRect.MidY), anim.Crows.Count,
                    dt, anim.Crows.Size * settings.Scale * u, sign, speed, u);
            crows.Step(dt, u);
        }

        // A full render happens only when something changed or an effect is animating. Otherwise
        // the window is just moved.
        if (dirty || zzz.Animating || bubble.Animating || crows.Active || badge.Visible
            || speech.Animating || question.Animating || launchStart >= 0) Render(t);
        else ApplyPosition();

        KeepOnTop(t);

        // 30 fps while awake; asleep, 15 fps while the Zzz or the bubble animates and 5 fps otherwise.
        double interval = engine.Sleeping
            ? (zzz.Animating || bubble.Animating ? SleepAnimationInterval : SleepInterval)
            : AnimationInterval;
        // The timer is restarted only when the rate really changes.
        if (Math.Abs(interval - tickInterval) > 1e-6) StartTimer(interval);
    }

    /// <summary>
    /// Re-checks the display's scale every half second and rebuilds the layout if it
    /// has changed, only while the pet is not flying, walking or being dragged.
    /// </summary>
    private double lastDpiCheck = 0;
    private void CheckDpi(double t)
    {
        // Throttled to twice a second.
        if (t - lastDpiCheck < 0.5) return;
        // Returns before updating lastDpiCheck, so the check runs as soon as the movement ends.
        if (isDragging || flight != null || typeFlight != null || walkTarget != null) return;
        lastDpiCheck = t;

        // Both reading the display and rebuilding the layout use the feet, so the pet stays where
        // it stands.
        Display d = DisplayAt(Feet());
        if (d != null && Math.Abs(d.Scale - u) > 0.01) ApplyLayout(Feet());
    }

    /// <summary>
    /// The direction and speed the pet is travelling in for the mode it is in.
    /// </summary>
    private bool TravelDirection(out double sign, out double speed)
    {
        // Speeds are scaled by the pet's size and the display scale.
        double size = settings.Size * u;
        sign = 0; speed = 0;
        // Only looping travel modes count as travel. One-shots return false.
        if (mode == null || ((PetMode)mode).Kind != ModeKind.Loop) return false;
        switch (((PetMode)mode).Trigger)
        {
            case Trigger.WalkLeft:  sign = -1; speed = WalkSpeed * size; return true;
            case Trigger.WalkRight: sign = +1; speed = WalkSpeed * size; return true;
            case Trigger.FleeLeft:  sign = -1; speed = FleeSpeed * size; return true;
            case Trigger.FleeRight: sign = +1; speed = FleeSpeed * size; return true;
            case Trigger.DragLeft:  sign = -1; speed = DragSpeed * size; return true;
            case Trigger.DragRight: sign = +1; speed = DragSpeed * size; return true;
        }
        return false;
    }

    /// <summary>True when the cursor is over a display other than the one the pet is
    /// standing on.</summary>
    private bool CursorOnAnotherScreen(PointD mouse)
    {
        // With a single display the cursor can never be elsewhere.
        if (displays.Count <= 1) return false;
        PointD petFeet = Feet();
        int mine = displays.FindIndex(d => d.Bounds.Contains(petFeet));
        int theirs = displays.FindIndex(d => d.Bounds.Contains(mouse));
        // If either point is off every display, the answer is false.
        return mine >= 0 && theirs >= 0 && mine != theirs;
    }

    // ---- Animation selection ------------------------------------------

    /// <summary>A fidget is the next trick when tricks are on; anything else is one of
    /// the animations bound to the trigger.</summary>
    private string Pick(Trigger trigger)
    {
        if (Pack == null) return null;
        if (trigger == Trigger.Fidget && settings.Tricks && trickPool.Count > 0)
        {
            // Kept as lastTrick so the next pick can avoid repeating it.
            lastTrick = NextTrick();
            if (Log.Debug) Log.Write("trick: " + lastTrick + " (" + Tricks.MoodOf(lastTrick) + ")");
            return lastTrick;
        }
        List<string> candidates = Pack.BehaviorList(trigger);
        // A random pick among the bound animations, or null when the trigger is unbound.
        return candidates.Count > 0 ? Rnd.Pick(candidates) : null;
    }

    // ---- Behaviour enter/advance --------------------------------------

    private void Enter(PetMode next)
    {
        if (Pack == null) return;
        PetPack pack = Pack;
        mode = next;
        phase = 0;
        shownIndex = -1;          // invalidated to force a redraw
        sleepFallback = false;

        // Leaving Look clears the index, so the next look starts from the direct direction, not
        // the last one.
        if (next.Kind != ModeKind.Look) lookIndex = null;     // changing direction should start from the neutral side

        string chosenName = null;
        switch (next.Kind)
        {
            case ModeKind.Loop: chosenName = Pick(next.Trigger); break;
            case ModeKind.Once:
                // A one-shot reuses the name OneShotDuration chose, so the timing and the
                // animation match.
                if (!chosen.TryGetValue(next.Trigger, out chosenName)) chosenName = Pick(next.Trigger);
                break;
            case ModeKind.Manual: chosenName = next.Name; break;
        }

        if (next.Kind == ModeKind.Look && pack.LookFrames.Count > 0)
        {
            anim = null;
            frames = new List<SpriteFrame>();
        }
        else
        {
            if (chosenName == null)
            {
                // A missing sleep animation is drawn as idle frame 0 with the Zzz effect.
                if (next == PetMode.Loop(Trigger.Sleep)) sleepFallback = true;
                string fallback = Pick(Trigger.Idle);
                // Falls back to idle. With no idle either, the first animation by ordinal name is
                // used, so the choice is stable.
                if (fallback == null) fallback = pack.Animations.Keys
                    .OrderBy(k => k, StringComparer.Ordinal).FirstOrDefault();
                chosenName = fallback;
            }

            AnimationSpec spec = null;
            List<SpriteFrame> framesList = null;
            if (chosenName != null)
            {
                pack.Animations.TryGetValue(chosenName, out spec);
                pack.Frames.TryGetValue(chosenName, out framesList);
            }
            anim = spec;
            // A missing frame list becomes empty, and Advance then draws nothing.
            frames = framesList ?? new List<SpriteFrame>();
        }

        // The sleep animation draws an effect from its first frame; whenever an
        // animation does not use one, the effect stops.
        double t = Now();
        // A real sleep animation and the fallback both get the Zzz effect.
        if (sleepFallback || (anim != null && anim.Effect == "zzz")) zzz.Start(!reduceMotion, t);
        else zzz.Stop();

        // Effects that are not in this animation go.
        if (anim == null || anim.Barrage == null || reduceMotion) barragePieces.Clear();
        // The flock is built here, when the animation starts, not on the first frame.
        if (anim != null && anim.Crows != null && anim.Crows.Burst && !reduceMotion && spriteRect.W > 0)
            crows.Burst(new PointD(spriteRect.MidX, spriteRect.MidY), (int)anim.Crows.Count,
                anim.Crows.Size * settings.Scale * u, 150 * settings.Size * u);

        if (anim == null || anim.Slashes == null || reduceMotion) { slashPieces.Clear(); }
        if (anim == null || anim.Effect != "question") question.Hide();

        SpeechFor(next, chosenName);

        // The header is shown by an animation that has one; one left over from
        // earlier pops, and on waking the pop is held for a moment.
        if (anim != null && anim.Bubble != null)
        {
            bubble.Configure(anim.Bubble.Size * settings.Scale * u, anim.Bubble.Toward);
            bubble.Start(!reduceMotion, t);
        }
        else if (bubble.Showing)
        {
            bubble.Pop(!reduceMotion, t);
            // Only a wake holds the pop. Advance then freezes frames until holdUntil.
            if (next == PetMode.Once(Trigger.Wake) && !reduceMotion) holdUntil = t + popHold;
        }
        dirty = true;
    }

    /// <summary>
    /// Steps the current animation on and shows the frame it has reached, along with
    /// the effects that ride on it.
    /// </summary>
    private void Advance(double dt, PointD mouse, PetPack pack)
    {
        // No frame advances and no effects are thrown while the header pops.
        if (Now() < holdUntil) return; // the header's pop may still be on screen for its moment

        if (mode != null && ((PetMode)mode).Kind == ModeKind.Look && pack.LookFrames.Count > 0)
        {
            ShowLook(mouse, pack);
            return;
        }

        if (anim == null || frames.Count == 0) return;
        int index = 0;
        // The sleep fallback stays on frame 0.
        if (!sleepFallback)
        {
            double fps = anim.Fps;
            // Typing faster plays the animation faster (0.7x to 2x).
            if (mode == PetMode.Loop(Trigger.Typing)) fps *= Math.Min(2, Math.Max(0.7, 0.7 + engine.TypingRate / 6));

            // Travelling plays at the speed the pet is actually moving, against the
            // speed the animation was drawn for (0.6x to 2x).
            if (TravelDirection(out double sign, out double speed))
                fps *= Math.Min(2, Math.Max(0.6, speed / (DrawnWalkSpeed * settings.Size * u)));

            phase += dt * fps;

            if (mode == PetMode.Loop(Trigger.Hop) || mode == PetMode.Loop(Trigger.Rocket))
            {
                if (flight == null) // wall-supported pose: last frame
                    index = frames.Count - 1;
                else  // in flight: progress instead of time
                {
                    int last = Math.Max(1, frames.Count - 1);
                    // For example, with 5 frames and progress 0.6, index = min(3, 2) = 2. The last
                    // frame is kept for the wall pose.
                    index = Math.Min(last - 1, (int)(flight.Progress(Now()) * last));
                }
            }
            else if (mode != null && ((PetMode)mode).Kind == ModeKind.Once)
            {
                // A one-shot plays its repeats and then holds its last frame.
                // onceRepeats is what the engine was timed by.
                index = Math.Min((int)phase, frames.Count * Math.Max(anim.RepeatCount, onceRepeats) - 1) % frames.Count;
            }
            else
            {
                index = (int)phase % frames.Count;
            }
        }

        // Frames and effects are only rebuilt when the index changes, not on every tick.
        if (index != shownIndex)
        {
            shownIndex = index;
            PointD shake = PointD.Zero;
            if (anim.Shake > 0 && !reduceMotion)
            {
                double a = anim.Shake * u;
                // Vertical shake is half the horizontal.
                shake = new PointD(Rnd.In(-a, a), Rnd.In(-a / 2, a / 2));
            }
            Show(frames[index], anim.Cell, anim.Scale, anim.Offset, shake);
            double bubbleNow = Now();
            // The header rides the animation, at the point its sheet gives for this
            // frame, converted from sheet pixels to canvas pixels.
            if (anim.Bubble != null)
            {
                PointD at = anim.Bubble.PointForFrame(index);
                // Converts sheet pixels to canvas pixels.
                double scl = settings.Scale * u * anim.Scale;
                bubble.Attach(new PointD(spriteRect.X + at.X * scl, spriteRect.Y + at.Y * scl));
            }
            // A barrage is thrown anew on each frame.
            if (anim.Barrage != null && !reduceMotion
                && pack.EffectImages.TryGetValue(anim.Barrage.Image, out Bitmap barrageBmp))
                ThrowBarrage(anim.Barrage, barrageBmp, anim.Scale);
            // Flashes land over the area of the sheet that the spec names.
            if (anim.Slashes != null && !reduceMotion) FlashSlashes(anim.Slashes, anim.Scale);
            if (anim.Effect == "question")
                question.Show(new PointD(spriteRect.X + spriteRect.W * 0.8, spriteRect.Y + spriteRect.H * 0.08),
                              spriteRect.H * 0.22, !reduceMotion, bubbleNow, u);
        }
    }

    /// <summary>
    /// Throws one frame's worth of barrage pieces, each with its own size, place and spin.
    /// </summary>
    private void ThrowBarrage(BarrageSpec b, Bitmap image, double animScale)
    {
        double s = settings.Scale * u * animScale;
        // The points of a piece's path, as how far it has gone toward the middle of the
        // area and how opaque it is there. A trail leaves fainter copies along the way.
        double[][] way = b.Trail ? new[] { new[] { 0.0, 1.0 }, new[] { 0.35, 0.45 }, new[] { 0.65, 0.2 } }
                                 : new[] { new[] { 0.0, 1.0 } };
        Func<double, double, PointD> place = (x, y) => new PointD(
            this.spriteRect.X + x * s, this.spriteRect.Y + y * s);
        PointD downAt = place(b.Area.MidX, b.Area.MidY);

        barrageImage = image;
        // A new list each time, so the pieces of the previous frame are dropped.
        barragePieces = new List<FlashPiece>();
        for (int i = 0; i < b.Count; i++)
        {
            double size = Rnd.In(b.ScaleLo, b.ScaleHi);
            double w = image.Width * size * s, h = image.Height * size * s;
            PointD from = place(b.Area.X + Rnd.In(0, b.Area.W), b.Area.Y + Rnd.In(0, b.Area.H));
            double twist = Rnd.In(-0.45, 0.45);
            foreach (var p in way)
            {
                // Copies further along the path are up to 30% smaller. At 0.65 that is 0.805×.
                double grow = 1 - 0.3 * p[0];
                barragePieces.Add(new FlashPiece
                {
                    X = from.X + (downAt.X - from.X) * p[0],
                    Y = from.Y + (downAt.Y - from.Y) * p[0],
                    W = w * grow, H = h * grow,
                    Angle = twist, Opacity = p[1] * Rnd.In(0.8, 1.0)
                });
            }
        }
    }

    /// <summary>
    /// A row's worth of flashes, scattered over the area on the sheet and kept inside
    /// the canvas.
    /// </summary>
    private void FlashSlashes(SlashSpec spec, double animScale)
    {
        double u = settings.Scale * this.u * animScale;
        // Shadows the field u. Here u is the total sheet-to-canvas scale.
        double drawn = spec.Size * u / 2;   // the radius the flash is drawn at, before jitter
        slashSpec = spec;
        slashPieces = new List<FlashPiece>();
        for (int i = 0; i < spec.Count; i++)
        {
            double scale = Rnd.In(0.75, 1.15);
            double x = spriteRect.X + (spec.Area.X + Rnd.In(0, spec.Area.W)) * u;
            double y = spriteRect.Y + (spec.Area.Y + Rnd.In(0, spec.Area.H)) * u;
            // Kept inside the canvas with room for the flash itself, so that none of
            // it is cut off.
            double edge = drawn * scale + 6 * this.u;
            slashPieces.Add(new FlashPiece
            {
                X = Math.Min(Math.Max(x, edge), canvasW - edge),
                Y = Math.Min(Math.Max(y, edge), canvasH - edge),
                W = drawn, Angle = Rnd.In(0, 2 * Math.PI), Scale = scale,
                Opacity = Rnd.In(0.7, 1)
            });
        }
    }

    private void ShowLook(PointD mouse, PetPack pack)
    {
        double u = settings.Scale * this.u;
        double cellW = pack.Cell.W * u, cellH = pack.Cell.H * u;
        // The look anchor is placed on the default cell, centred on the canvas and standing on the
        // pad rows.
        double footX = ox + (canvasW - cellW) / 2 + pack.LookAnchor.X * cellW;
        double footY = oy + canvasH - pad - cellH + pack.LookAnchor.Y * cellH;
        // dy is flipped so that up is positive.
        double dx = mouse.X - footX, dy = footY - mouse.Y;
        int slots = pack.LookFrames.Count;
        SpriteFrame frame;
        // Null inside the dead zone, which shows the neutral frame.
        int? direction = LookMath.Direction(dx, dy, slots, pack.LookDeadzone * u);
        if (direction != null)
        {
            // Moves around the ring from the current slot toward the target, instead of jumping
            // straight to it.
            int step = lookIndex != null ? LookMath.StepAround((int)lookIndex, (int)direction, slots) : (int)direction;
            lookIndex = step;
            frame = pack.LookFrames[step];
        }
        else { lookIndex = null; frame = pack.NeutralFrame; }
        // Redrawn only when the image changes, since look frames do not animate.
        if (frame != null && (shown == null || !ReferenceEquals(frame.Image, shown.Image)))
            Show(frame, pack.Cell, 1, PointD.Zero, PointD.Zero);
    }

    private void Show(SpriteFrame frame, SizeD cell, double animScale, PointD offset, PointD shake)
    {
        double u = settings.Scale * this.u;
        double w = cell.W * animScale * u, h = cell.H * animScale * u;
        // Centred horizontally with its bottom on the pad rows. Offsets are in sheet units scaled
        // by u.
        spriteRect = new RectD(
            (canvasW - w) / 2 + offset.X * u,
            canvasH - pad - offset.Y * u - h,
            w, h);
        shown = frame;
        jitter = shake;
        dirty = true;
    }

    // ---- Hit testing ---------------------------------------------------

    private bool HitTest(PointD p)
    {
        if (!visible || shown == null || spriteRect.W <= 0) return false;
        // local is the point relative to the canvas, rounded as ApplyPosition
        // rounds the window.
        PointD local = new PointD(p.X - Math.Round(ox), p.Y - Math.Round(oy));
        if (!spriteRect.Contains(local)) return false;
        double x = (local.X - spriteRect.X) / spriteRect.W;
        double y = (local.Y - spriteRect.Y) / spriteRect.H;
        // Pixels with alpha 40 or less count as holes, so nearly clear fringes do not catch
        // clicks.
        return shown.AlphaAt(x, y) > 40;
    }

    // ---- Rendering -----------------------------------------------------

    private void ApplyPosition()
    {
        int x = (int)Math.Round(ox), y = (int)Math.Round(oy);
        // The window is only moved when its rounded position changes.
        if (x == shownX && y == shownY) return;
        shownX = x; shownY = y;
        if (visible) Native.SetWindowPos(window.Handle, IntPtr.Zero, x, y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Draws the sprite and everything around it into the canvas, back to front in a
    /// single pass, and commits it to the layered window.
    /// </summary>
    private void Render(double now)
    {
        Graphics g = canvasImage.Graphics;
        if (g == null) return;
        g.ResetTransform();
        // Each frame is drawn from scratch on a transparent canvas.
        g.Clear(Color.Transparent);
        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

        // Draw order is back to front. The sprite is drawn before the effects, so they overlay it.
        bool drew = DrawSprite(g, now);
        DrawBarrage(g);
        DrawSlashes(g);
        crows.Draw(g);
        bubble.Draw(g, now, u);
        question.Draw(g, now, u);
        badge.Draw(g, now, u, spriteRect.MidX, spriteRect.Y - 2 * u, canvasW);
        // Above the badge when it is showing, so the two do not share a line.
        speech.Draw(g, now, u, settings.BubbleScale, spriteRect.MidX,
                    badge.Visible ? spriteRect.Y - 24 * u : spriteRect.Y + 4 * u, canvasW);
        zzz.Draw(g, now, u);

        // Present places the window, so the cached position is updated here to keep ApplyPosition
        // from moving it again.
        shownX = (int)Math.Round(ox);
        shownY = (int)Math.Round(oy);
        bool presented = canvasImage.Present(window.Handle, shownX, shownY);

        // Track how long the canvas has been blank, so RepairIfBlank can rebuild it.
        if (presented && drew) blankSince = null;
        else if (blankSince == null) blankSince = now;

        dirty = false;
    }

    /// <summary>
    /// If the canvas has been drawing nothing for a couple of seconds while the pet is
    /// showing, rebuilds it from scratch. Logged at most five times a session.
    /// </summary>
    private void RepairIfBlank(double t)
    {
        if (!visible) return;
        if (!mode.HasValue) return;
        // Acts after 2 s of blank, and at most once every 5 s.
        if (!blankSince.HasValue || t - blankSince.Value < 2) return;
        if (t - lastRepair < 5) return;
        lastRepair = t;
        // Only the first five repairs are logged. The repair itself always runs.
        if (++repairs <= 5)
            Log.Write("the pet showed nothing for " + (t - blankSince.Value).ToString("0.0")
                      + " s (mode " + mode + ", animation " + (anim != null ? anim.Name : "none") + ", "
                      + frames.Count + " frames, frame " + (shown != null
                            ? spriteRect.W.ToString("0") + "x" + spriteRect.H.ToString("0") + " at "
                              + spriteRect.X.ToString("0") + "," + spriteRect.Y.ToString("0") : "none")
                      + ", flight " + (flight != null ? flight.Kind.ToString() : "none")
                      + ", at " + ox.ToString("0") + "," + oy.ToString("0") + ", canvas "
                      + canvasW + "x" + canvasH + ", hold " + Math.Max(0, holdUntil - t).ToString("0.0")
                      + " s): starting it over");
        canvasImage.Recreate();
        holdUntil = 0;
        // Clearing mode makes the next engine update re-enter the mode from the start.
        mode = null;
        shown = null;
        shownIndex = -1;
        // Reset to now, so the next repair needs a fresh 2 s of blank.
        blankSince = t;
        dirty = true;
    }

    private bool DrawSprite(Graphics g, double now)
    {
        if (shown == null || Pack == null) return false;
        int drawW = (int)Math.Round(spriteRect.W), drawH = (int)Math.Round(spriteRect.H);
        if (drawW <= 0 || drawH <= 0) return false;
        Bitmap scaled = shown.Scaled(drawW, drawH, Pack.Pixelated);
        if (scaled == null) return false;
        int x = (int)Math.Round(spriteRect.X + jitter.X), y = (int)Math.Round(spriteRect.Y + jitter.Y);
        // Reports whether any of the sprite falls on the canvas, so RepairIfBlank can tell
        // off-canvas frames from drawn ones.
        bool onCanvas = new Rectangle(x, y, drawW, drawH).IntersectsWith(new Rectangle(0, 0, canvasW, canvasH));

        if (!LaunchTransform(now, out double ex, out double ey, out double spin))
        {
            g.DrawImage(scaled, new Rectangle(x, y, drawW, drawH), 0, 0, drawW, drawH, GraphicsUnit.Pixel);
            return onCanvas;
        }

        var state = g.Save();
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        using (var m = new System.Drawing.Drawing2D.Matrix())
        {
            // The origin is the bottom centre of the sprite, so the stretch pivots on the feet.
            m.Translate(x + drawW / 2f, y + drawH);
            if (spin != 0)
            {
                // The spin pivots around the middle of the sprite, not the feet.
                m.Translate(0, -drawH / 2f);
                // Counter-clockwise for launchForward +1, since GDI+ rotates clockwise for
                // positive angles.
                m.Rotate((float)(-launchForward * spin * 360));
                m.Translate(0, drawH / 2f);
            }
            m.Scale((float)ex, (float)ey);
            g.MultiplyTransform(m);
            g.DrawImage(scaled, new Rectangle(-drawW / 2, -drawH, drawW, drawH), 0, 0, drawW, drawH, GraphicsUnit.Pixel);
        }
        g.Restore(state);
        return onCanvas;
    }

    /// <summary>What the sprite does on a launch, as keyframes per axis. Each kind has
    /// its own duration.</summary>
    private bool LaunchTransform(double now, out double sx, out double sy, out double turns)
    {
        sx = sy = 1;
        turns = 0;
        // Returns false when no launch is in progress.
        if (launchStart < 0) return false;

        double[] ats, xs, ys, tw = null;
        double over;
        if (launchKind == "spin")
        {
            ats = new double[] { 0, 0.22, 0.42, 0.60, 0.80, 1 };
            xs = new double[] { 1.0, 1.15, 1.0, 1.0, 1.0, 1.0 };
            ys = new double[] { 1.0, 0.8, 1.0, 1.0, 1.0, 1.0 };
            tw = new double[] { 0, 0, 0.25, 0.5, 0.75, 1 };
            over = 0.9;
        }
        else if (launchKind == "leap" || launchKind == "jump")
        {
            ats = new double[] { 0, 0.20, 0.45, 0.75, 1 };
            xs = new double[] { 1.0, 1.08, 0.96, 1.02, 1 };
            ys = new double[] { 1.0, 0.92, 1.05, 0.98, 1 };
            over = 0.6;
        }
        else
        {
            ats = new double[] { 0, 0.25, 0.40, 0.65, 1 };
            xs = new double[] { 1.0, 1.25, 0.7, 0.9, 1.0 };
            ys = new double[] { 1.0, 0.7, 1.7, 1.2, 1.0 };
            over = 0.8;
        }
        // Time normalised over the kind's duration. For example, spin lasts 0.9 s, so 0.45 s in
        // gives at = 0.5.
        double at = (now - launchStart) / over;
        // Once the launch ends, launchStart is cleared, so later frames draw without the
        // transform.
        if (at >= 1 || at < 0) { launchStart = -1; return false; }
        sx = Paint.Keyframes(at, ats, xs);
        sy = Paint.Keyframes(at, ats, ys);
        if (tw != null) turns = Paint.Keyframes(at, ats, tw);
        return true;
    }

    private void DrawBarrage(Graphics g)
    {
        if (barragePieces.Count == 0 || barrageImage == null) return;
        var state = g.Save();
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
        foreach (FlashPiece p in barragePieces)
        {
            using (var m = new System.Drawing.Drawing2D.Matrix())
            using (var a = new System.Drawing.Imaging.ImageAttributes())
            {
                var matrix = new System.Drawing.Imaging.ColorMatrix();
                // Matrix33 scales alpha, which sets the opacity of each piece.
                matrix.Matrix33 = (float)p.Opacity;
                a.SetColorMatrix(matrix);
                m.Translate((float)p.X, (float)p.Y);
                m.Rotate((float)(p.Angle * 180 / Math.PI));
                // Each piece's transform replaces the one before. The state saved above restores
                // the transform at the end.
                g.Transform = m;
                // At least 1 px on each side, so tiny pieces do not draw an empty rectangle.
                g.DrawImage(barrageImage, new Rectangle((int)-(p.W / 2), (int)-(p.H / 2),
                            (int)Math.Max(1, p.W), (int)Math.Max(1, p.H)),
                            0, 0, barrageImage.Width, barrageImage.Height, GraphicsUnit.Pixel, a);
            }
        }
        g.Restore(state);
    }

    private void DrawSlashes(Graphics g)
    {
        if (slashPieces.Count == 0 || slashSpec == null) return;
        var state = g.Save();
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        foreach (FlashPiece p in slashPieces)
        {
            // Two offset circles filled with the alternate rule leave a crescent.
            double r = p.W;
            using (var path = new System.Drawing.Drawing2D.GraphicsPath(
                System.Drawing.Drawing2D.FillMode.Alternate))
            using (var m = new System.Drawing.Drawing2D.Matrix())
            {
                path.AddEllipse((float)-r, (float)-r, (float)(2 * r), (float)(2 * r));
                // The inner circle is 0.88 the size and shifted left by 0.1 r. The alternate fill
                // leaves only the sliver between them.
                path.AddEllipse((float)(-r * 0.1 - r * 0.88), (float)(-r * 0.88), (float)(r * 1.76), (float)(r * 1.76));
                m.Translate((float)p.X, (float)p.Y);
                m.Rotate((float)(p.Angle * 180 / Math.PI));
                m.Scale((float)p.Scale, (float)p.Scale);
                g.Transform = m;

                // The glow in three strokes, widest and faintest first, then the white
                // fill on top of that.
                double width = Math.Max(3 * u, r * 0.18);
                foreach (double[] layer in new[] { new[] { 1.6, 0.18 }, new[] { 1.0, 0.3 }, new[] { 0.5, 0.5 } })
                using (var pen = new Pen(Paint.Fade(slashSpec.Glow, layer[1] * p.Opacity), (float)(width * layer[0]))
                { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                    g.DrawPath(pen, path);

                using (var fill = new SolidBrush(Paint.Rgb(1, 1, 1, 0.95 * p.Opacity)))
                    g.FillPath(fill, path);
            }
        }
        g.Restore(state);
    }

    // ---- Mouse dragging ------------------------------------------------

    public void MouseDown()
    {
        PointD at = Native.CursorPosition();
        double t = Now();
        // Uses the system's double-click rectangle and time, so the count matches other apps.
        bool sameSpot = Math.Abs(at.X - lastPressPoint.X) <= Native.GetSystemMetrics(Native.SM_CXDOUBLECLK)
                     && Math.Abs(at.Y - lastPressPoint.Y) <= Native.GetSystemMetrics(Native.SM_CYDOUBLECLK);
        // Consecutive clicks within the time and area add up. Otherwise the count starts again at
        // 1.
        pressClicks = t - lastPressTime <= Native.GetDoubleClickTime() / 1000.0 && sameSpot ? pressClicks + 1 : 1;
        lastPressTime = t;
        lastPressPoint = at;
        dragStartMouse = at;
        dragStartOrigin = new PointD(ox, oy);
        lastDragX = at.X;
        // A press alone never starts a drag. MouseDragged decides once the mouse has moved far
        // enough.
        isDragging = false;
    }

    public void MouseDragged()
    {
        if (dragStartMouse == null) return;
        PointD start = (PointD)dragStartMouse;
        PointD at = Native.CursorPosition();
        if (!isDragging)
        {
            // Less than four points: this is a click, not a drag.
            if (Math.Sqrt((at.X - start.X) * (at.X - start.X) + (at.Y - start.Y) * (at.Y - start.Y)) < 4 * u) return;
            isDragging = true;
            engine.Dragging = true;
            StopWalk();   // the hand takes precedence over walking
        }
        ox = dragStartOrigin.X + at.X - start.X;
        oy = dragStartOrigin.Y + at.Y - start.Y;
        ApplyPosition();
        // A smoothed horizontal speed: 60% of the old value plus 40% of the new delta.
        dragVelocity = dragVelocity * 0.6 + (at.X - lastDragX) * 0.4;
        lastDragX = at.X;
        // The drag direction only switches past ±2u, so the pose does not flicker at low speed.
        if (dragVelocity > 2 * u) engine.DragDirection = 1;
        else if (dragVelocity < -2 * u) engine.DragDirection = -1;
    }

    public void MouseUp()
    {
        // A release without any drag counts as a click, and a double when the count reached 2.
        if (isDragging) EndDrag();
        else if (dragStartMouse != null) engine.Click(pressClicks >= 2, Now());
        dragStartMouse = null;
    }

    public void CaptureLost()
    {
        // Losing capture ends a drag like a release but never counts as a click.
        if (isDragging) EndDrag();
        dragStartMouse = null;
    }

    private void EndDrag()
    {
        isDragging = false;
        engine.Dragging = false;
        engine.DragDirection = 0;
        dragVelocity = 0;
        // The pet is kept on a display before the drop is saved.
        KeepOnScreen();
        SavePosition();
        WanderOption pause = settings.WanderPause;
        nextWander = Now() + Rnd.In(pause.Lo, pause.Hi);   // do not wander off immediately after being set down
    }

    // ---- Context menu --------------------------------------------------

    public void ShowContextMenu()
    {
        ShowMenu(Native.CursorPosition());
    }

    // ---- Walking -------------------------------------------------------

    /// <summary>
    /// Whether the pet wanders over the tops of windows.
    /// </summary>
    private bool PerchMode { get { return settings.Wander && settings.WanderArea == WanderArea.Windows && !reduceMotion && settings.Enabled; } }

    /// <summary>Marks the trip to where you type as made and puts off the next wander.</summary>
    private void ArrivedToType()
    {
        lastTypeTrip = Now();
        WanderOption pause = settings.WanderPause;
        nextWander = Now() + Rnd.In(pause.Lo, pause.Hi);
    }

    private void MaybeStartWalk(double t, bool force)
    {
        // Never while walking, dragging, sleeping or with reduce motion.
        if (walkTarget != null || reduceMotion || isDragging || engine.Sleeping) return;
        // A paused walk takes precedence over choosing a new one.
        if (ResumeWalk(t)) return;

        bool searching = mode == PetMode.Loop(Trigger.Search)
            && settings.WanderArea == WanderArea.All;
        // A forced stroll skips the wander setting, the mode and the pause checks.
        if (!force && (!settings.Wander || (mode != PetMode.Loop(Trigger.Idle) && !searching) || t < nextWander)) return;
        // Not within a minute of a trip to where you type.
        if (!force && t - lastTypeTrip < 60) return;
        // The next wander time is set before any early return below, so a failed pick also waits a
        // full pause.
        nextWander = t + Rnd.In(settings.WanderPause.Lo, settings.WanderPause.Hi);

        // Wandering over windows perches instead of walking to a point. It is skipped while
        // already in flight.
        if (settings.WanderArea == WanderArea.Windows) { if (flight == null && engine.Airborne == null) PerchAction(t); return; }

        // Anywhere on a display: straight to a point on the one the pet is standing on,
        // or, when searching, on the one the mouse is on.
        Display current = DisplayAt(Feet());
        PointD pointer = Native.CursorPosition();
        Display there = displays.FirstOrDefault(d => d.Bounds.Contains(pointer));
        List<Display> from = settings.WanderArea != WanderArea.All
            ? (current != null ? new List<Display> { current } : new List<Display>())
            : (searching && there != null ? new List<Display> { there } : displays);
        if (from.Count == 0) return;
        Display display = Rnd.Pick(from);
        RectD area = display.Work;

        // The work area must fit the canvas (less its side room) with 8u margins. Otherwise no
        // walk.
        if (!(area.W > canvasW - sideRoom * 2 + 16 * u && area.H > canvasH + 8 * u)) return;
        // The feet x is chosen so the sprite, not the padded canvas, stays 8u inside the work
        // area.
        double x = Rnd.In(area.Left + 8 * u - sideRoom, area.Right - canvasW - 8 * u + sideRoom) + canvasW / 2.0;
        double y = settings.WanderArea == WanderArea.Bottom
            ? area.Bottom - 8 * u
            : Rnd.In(area.Top, area.Bottom - canvasH) + canvasH - pad;
        PointD feet = Feet();
        double dx = x - feet.X, dy = y - feet.Y;
        if (Math.Sqrt(dx * dx + dy * dy) <= 60 * u) return;     // too short to be worth walking
        // A straight vertical move picks a random facing.
        int sign = Math.Abs(dx) < 1 ? (Rnd.Bool() ? 1 : -1) : (dx < 0 ? -1 : 1);
        if (!engine.Bound.Contains(sign < 0 ? Trigger.WalkLeft : Trigger.WalkRight)) return; // unbound: left to the fidget
        walkTarget = new PointD(x, y);
        engine.Walking = sign;
        if (Log.Debug)
            Log.Write(string.Format("walk from {0} to {1:0},{2:0} ({3} display{4})",
                feet, x, y, displays.IndexOf(DisplayAt(new PointD(x, y))),
                DisplayAt(new PointD(x, y)) == current ? ", same" : ", another"));
    }

    /// <summary>When interrupted, the target is not abandoned: after a second at rest,
    /// the walk continues, if it was paused less than a minute ago.</summary>
    private bool ResumeWalk(double t)
    {
        // Resting only counts in idle or search. Any other mode resets the timer.
        if (mode != PetMode.Loop(Trigger.Idle) && mode != PetMode.Loop(Trigger.Search)) { restingSince = -1; return false; }
        if (restingSince < 0) restingSince = t;
        if (pausedWalk == null || t - restingSince < 1) return false;
        PointD target = (PointD)pausedWalk;
        pausedWalk = null;
        PointD from = Feet();
        double dx = target.X - from.X;
        // The resume is dropped if wandering is off, the pause is over 60 s, the target is already
        // reached (within 4u) or the target is off every display.
        if (!settings.Wander || t - pausedAt > 60
            || Math.Abs(dx) + Math.Abs(target.Y - from.Y) < 4 * u
            || !displays.Any(d => d.Bounds.Contains(target))) return false;
        int sign = dx < 0 ? -1 : 1;
        if (!engine.Bound.Contains(sign < 0 ? Trigger.WalkLeft : Trigger.WalkRight)) return false;
        walkTarget = target;
        engine.Walking = sign;
        if (Log.Debug) Log.Write("walk resumed from " + from + " to " + target);
        return true;
    }

    /// <summary>
    /// "Stroll Now" in the context menu: goes off at once, rather than waiting for the pause.
    /// </summary>
    private void StrollNow()
    {
        // Clears any paused walk, so the forced stroll picks a fresh target.
        StopWalk();
        MaybeStartWalk(Now(), true);
    }

    private void MoveWalk(double dt)
    {
        if (walkTarget == null) return;
        if (mode != PetMode.Loop(Trigger.WalkLeft) && mode != PetMode.Loop(Trigger.WalkRight))
        {
            // Something else pre-empted the walk. Remember where it was going, so
            // that it can resume once left to itself.
            if (Log.Debug) Log.Write("walk paused by " + mode + ", feet " + Feet());
            PointD? remembered = walkTarget;
            StopWalk();
            // Saved after StopWalk, which clears pausedWalk.
            pausedWalk = remembered;
            pausedAt = Now();
            if (!displays.Any(d => d.Bounds.Contains(Feet()))) KeepOnScreen();
            SavePosition();
            return;
        }
        PointD target = (PointD)walkTarget;
        double step = WalkSpeed * settings.Size * u * dt;
        PointD from = Feet();
        double dx = target.X - from.X, dy = target.Y - from.Y;
        double remaining = Math.Sqrt(dx * dx + dy * dy);
        // The last step lands exactly on the target, with no overshoot.
        if (remaining <= step)
        {
            SetFeet(target);
            // Read before StopWalk clears typeTrip.
            bool wasTyping = typeTrip;
            StopWalk();
            KeepOnScreen();
            SavePosition();
            if (wasTyping) ArrivedToType();
            if (Log.Debug) Log.Write("walk ended, feet " + Feet());
        }
        else
        {
            // Moves one step along the straight line toward the target.
            SetFeet(new PointD(from.X + dx / remaining * step, from.Y + dy / remaining * step));
            if (Log.Debug && Now() - lastWalkLog > 0.5)
            {
                lastWalkLog = Now();
                // Where the window was asked to be against where it is.
                Native.GetWindowRect(window.Handle, out Native.RECT r);
                Log.Write(string.Format("walking: feet {0}, window wanted {1:0},{2:0} is at {3},{4} {5}x{6}, display {7}, scale {8}",
                    Feet(), ox, oy, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                    displays.FindIndex(d => d.Bounds.Contains(Feet())), u));
            }
        }
    }

    private void StopWalk()
    {
        walkTarget = null;
        pausedWalk = null;
        engine.Walking = 0;
        engine.WalkFirst = false;
        typeTrip = false;
        // The airborne state is only cleared when it was set for the jump to the typing.
        if (typeFlight != null)
        {
            typeFlight = null;
            engine.Airborne = null;
        }
    }

    // ---- Tricks that only repeat when they can't help it ---------------

    /// <summary>Which trick goes next: the mood that fits the moment, then the best of
    /// what has not been done in that mood lately.</summary>
    private string NextTrick()
    {
        // Uses the local clock. Night is 22:00–05:59.
        int hour = DateTime.Now.Hour;
        Tricks.Mood mood = cheerNext ? Tricks.Mood.Cheer : Tricks.MoodFor(
            Native.SecondsSinceAnyInput(), CursorOnAnotherScreen(Native.CursorPosition()),
            hour >= 22 || hour < 6, Rnd.Next());
        // A cheer set by TrickMoments is spent on this one pick.
        cheerNext = false;

        var moods = trickPool.Where(n => Tricks.MoodOf(n) == mood).ToList();
        // A pet with no tricks of the mood that fits picks across the lot, against its
        // own history, so that they still do not repeat.
        if (moods.Count == 0) return Tricks.Next(trickPool, trickBag, lastTrick, Rnd.Next);
        if (!moodBags.TryGetValue(mood, out List<string> bag)) moodBags[mood] = bag = new List<string>();
        return Tricks.Next(moods, bag, lastTrick, Rnd.Next);
    }

    /// <summary>
    /// Watches for a spell of typing and for coming back after a while away, and
    /// answers each with a cheer.
    /// </summary>
    private void TrickMoments(double t)
    {
        if (!settings.Tricks || trickPool.Count == 0 || Pack == null) return;

        // After typing for a while, the next one is a cheer.
        double quiet = input.KeyIdle(t);
        // Any key within the last second counts as typing. A gap of more than 4 s starts a new
        // spell.
        if (quiet < 1) { if (typingSince < 0 || t - lastKeySeen > 4) typingSince = t; lastKeySeen = t; }
        else if (typingSince >= 0 && t - lastKeySeen > 4)
        {
            // A spell of 15 s or more, after a 4 s pause, queues a cheer 1.5 s later, if the pack
            // has one.
            if (lastKeySeen - typingSince >= 15
                && trickPool.Any(n => Tricks.MoodOf(n) == Tricks.Mood.Cheer))
            {
                cheerNext = true; engine.FidgetAt(t + 1.5);
                if (Log.Debug) Log.Write("you typed for " + (lastKeySeen - typingSince).ToString("0")
                                         + " s: a cheer coming up");
            }
            // The spell resets either way.
            typingSince = -1;
        }

        // Coming back after a while away gets a cheer of its own, when the pet is idle.
        double away = Native.SecondsSinceAnyInput();
        // The previous sample saw 90 s or more away and this one sees input within a second.
        if (lastAway >= 90 && away < 1 && !engine.Sleeping)
        {
            bool idle = mode == PetMode.Loop(Trigger.Idle) || mode == PetMode.Look;
            var cheers = trickPool.Where(n => Tricks.MoodOf(n) == Tricks.Mood.Cheer).ToList();
            // A wave or "yo" is preferred, then any cheer.
            string hello = cheers.FirstOrDefault(n => n.Contains("wave") || n == "yo")
                ?? cheers.FirstOrDefault();
            if (idle && hello != null)
            { engine.Play(hello, Pack.Duration(hello), t);
              if (Log.Debug) Log.Write("you're back after " + (int)lastAway + " s: " + hello); }
        }
        // Updated every tick, so the return is only caught on the first sample after it.
        lastAway = away;

    }

    /// <summary>How long a quiet spell the pet gives itself, by the frequency setting.</summary>
    private double SpeechGap
    {
        // Seconds: 120 for rarely, 20 for often, 50 otherwise.
        get { return settings.BubblesOften == "rarely" ? 120 : settings.BubblesOften == "often" ? 20 : 50; }
    }

    /// <summary>
    /// Puts a speech bubble up, if the kind is enabled and has anything to say.
    /// Returns whether one went up.
    /// </summary>
    private bool Say(SpeechKind kind, string text = null, bool force = false)
    {
        // Thoughts are suppressed under reduce motion, even when forced.
        if (Pack == null || !visible || (reduceMotion && kind == SpeechKind.Thought)) return false;
        if (!force && !settings.Says(kind)) return false;
        double t = Now();
        // A bubble already up is not replaced, except by a reply, a forced line, or a catchphrase
        // over a reply (the one to a double click's first click).
        if (!force && speech.Visible && kind != SpeechKind.Reply && (kind != SpeechKind.Catchphrase || speech.Kind != SpeechKind.Reply)) return false;
        // The last line is passed in so the pick can avoid it.
        text = text ?? PetLines.Pick(Pack.Id, kind, packIsAnimal, lastLine);
        if (string.IsNullOrEmpty(text)) return false;
        lastLine = text;
        lastSpeech = t;
        // At least the configured time, otherwise about 0.07 s per character from 1.6 s, capped at
        // 8. For example, 40 chars gives 4.4 s.
        double seconds = Math.Max(settings.BubblesSeconds, Math.Min(8, 1.6 + text.Length * 0.07));
        speech.Show(kind, text, t, seconds, settings.BubblesAnimate && !reduceMotion);
        if (Log.Debug) Log.Write("says (" + kind + "): " + text);
        dirty = true;
        return true;
    }

    private string lastLine;

    /// <summary>
    /// What the pet says for a one-shot it is starting: a reply to a click, a catchphrase
    /// for a double click or a finished agent, a welcome on waking, and now and then a
    /// line for a trick, by its mood.
    /// </summary>
    private void SpeechFor(PetMode next, string animation)
    {
        if (next.Kind != ModeKind.Once) return;
        double t = Now();

        switch (next.Trigger)
        {
            case Trigger.Click: case Trigger.Irritated:
                Say(SpeechKind.Reply); return;
            case Trigger.Done: case Trigger.DoubleClick:
                Say(SpeechKind.Catchphrase); return;
            case Trigger.Wake:
                // Welcomes are at least 30 s apart, and the time is only stamped when one actually
                // showed.
                if (t - lastWelcome > 30 && Say(SpeechKind.Welcome)) lastWelcome = t;
                return;
            case Trigger.Fidget:
                break;
            default:
                return;
        }

        if (animation != null)
        {
            // Trick lines respect half the speech gap and a chance of 0.2, 0.4 or 0.7.
            if (t - lastSpeech < SpeechGap * 0.5) return;
            double chance = settings.BubblesOften == "rarely" ? 0.2
                          : settings.BubblesOften == "often" ? 0.7 : 0.4;
            if (Rnd.Next() >= chance) return;
            Tricks.Mood mood = Tricks.MoodOf(animation);
            // Show tricks get a catchphrase and calm tricks a thought. Other moods say nothing.
            if (mood == Tricks.Mood.Show) Say(SpeechKind.Catchphrase);
            else if (mood == Tricks.Mood.Calm) Say(SpeechKind.Thought);
        }
    }

    /// <summary>
    /// A welcome after a while away, and the occasional thought when the pet has
    /// nothing to do and nothing has been said for a while.
    /// </summary>
    private void SpeechMoments(double t)
    {
        if (Pack == null || !visible) return;

        double away = Native.SecondsSinceAnyInput();
        // A 120 s threshold, separate from the 90 s one for the trick cheer.
        if (speechAway >= 120 && away < 1 && !engine.Sleeping && t - lastWelcome > 30
            && Say(SpeechKind.Welcome)) lastWelcome = t;
        speechAway = away;

        // Asleep, any bubble up is dismissed and no new thought is started.
        if (engine.Sleeping) { if (speech.Visible) speech.Dismiss(t); return; }

        // The first thought comes after 0.6–1.2 of the gap.
        if (nextThought < 0) nextThought = t + SpeechGap * Rnd.In(0.6, 1.2);

        bool busy = mode != PetMode.Loop(Trigger.Idle) && mode != PetMode.Look
                 && mode != PetMode.Loop(Trigger.Search);
        if (t < nextThought) return;
        // Thoughts come only while the pet is idle and you have been quiet a few seconds.
        if (busy || away < 6 || t - lastSpeech < SpeechGap * 0.6) return;

        Say(SpeechKind.Thought);
        // Later thoughts come every 0.9–1.6 of the gap.
        nextThought = t + SpeechGap * Rnd.In(0.9, 1.6);
   }

    private const int WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000;

    /// <summary>
    /// Puts the pet back on top, a few times a second at most, when a visible window of
    /// another process has come above it where they overlap. Click-through overlays
    /// (transparent and layered) are skipped.
    /// </summary>
    private void KeepOnTop(double t)
    {
        if (!visible || t < nextTopCheck) return;
        // Checked at most every 0.3 s.
        nextTopCheck = t + 0.3;
        if (!Native.GetWindowRect(window.Handle, out Native.RECT me)) return;

        uint selfPid = (uint)Process.GetCurrentProcess().Id;
        int seen = 0;
        // Walks up the z-order from the pet, at most 200 windows, so a long chain cannot stall the
        // tick.
        for (IntPtr w = Native.GetWindow(window.Handle, Native.GW_HWNDPREV); w != IntPtr.Zero && seen < 200;
            w = Native.GetWindow(w, Native.GW_HWNDPREV), seen++)
        {
            if (!Native.IsWindowVisible(w) || Native.IsCloaked(w)) continue;
            Native.GetWindowThreadProcessId(w, out uint pid);
            if (pid == selfPid) continue;

            int exStyle = Native.GetExStyle(w);
            // Both the transparent and layered flags must be set to count as an overlay.
            bool overlayLike = (exStyle & WS_EX_TRANSPARENT) != 0
                && (exStyle & WS_EX_LAYERED) != 0;
            if (overlayLike) continue;

            if (!Native.GetWindowRect(w, out Native.RECT r)) continue;
            // Slivers under 8 px are ignored.
            if (r.Right - r.Left < 8 || r.Bottom - r.Top < 8) continue;
            // Only windows that overlap the pet's window rectangle count.
            if (r.Right <= me.Left || r.Left >= me.Right || r.Bottom <= me.Top || r.Top >= me.Bottom) continue;

            Native.SetWindowPos(window.Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
            if (Log.Debug) Log.Write("back on top of window " + w + " (process " + pid + ")");
            // One reassert is enough for all of them.
            return;
        }
    }

    // ---- Running away from the mouse -----------------------------------

    /// <summary>
    /// The walking speed; a walk to where you type goes at least 170 points a second.
    /// </summary>
    private double WalkSpeed { get { return typeTrip ? Math.Max(settings.WanderPointsPerSecond, 170) : settings.WanderPointsPerSecond; } }

    /// <summary>
    /// Goes over to where someone is typing, once the caret has moved there: a walk when
    /// it is near on the same display, a jump otherwise. One trip per place typed in —
    /// see ArrivedToType.
    /// </summary>
    private void FollowTyping(double t)
    {
        if (typeFlight != null)
        {
            // A jump in progress is advanced here and blocks any new trip.
            SetFeet(typeFlight.Position(t));
            if (typeFlight.Finished(t))
            {
                SetFeet(typeFlight.End);
                typeFlight = null;
                engine.Airborne = null;
                KeepOnScreen();
                SavePosition();
                ArrivedToType();
                if (Log.Debug) Log.Write("jumped over to where you type, feet " + Feet());
            }
            return;
        }

        if (!settings.FollowTyping || !settings.Enabled || !visible || reduceMotion || isDragging
            || PerchMode || flight != null || engine.Fleeing != 0 || engine.Sleeping || Pack == null
            || spriteRect.W <= 0) return;
        // Requires a key within 0.6 s and a typing rate of at least 1.5.
        if (input.KeyIdle(t) > 0.6 || engine.TypingRate < 1.5) return;

        // Asks for the typing spot at most once a second. The answer arrives later through Latest.
        if (t >= nextTypeAsk) { nextTypeAsk = t + 1; TypingSpot.Request(); }
        TypingPlace place = TypingSpot.Latest(out double at);
        // Each answer is handled once, and only while under 2 s old.
        if (place == null || at <= lastTypePlace || t - at > 2) return;
        lastTypePlace = at;

        // Only a caret that has moved since the last check says you are typing there.
        RectD? before = lastCaret;
        // Stored before the checks, so the next answer compares against this one.
        lastCaret = place.Caret;
        // The first sighting only primes lastCaret. Movement under 0.5 px does not count.
        if (place.Caret == null || before == null
            || (Math.Abs(((RectD)before).X - place.Caret.Value.X) < 0.5
                && Math.Abs(((RectD)before).Y - place.Caret.Value.Y) < 0.5)) return;
        if (t - lastTypeTrip < 3) return;   // one trip per place typed into — see ArrivedToType

        // Where the work is, and where the pet would have to stand to be by it.
        RectD point = place.Caret ?? place.Box.Value;
        Display display = DisplayAt(new PointD(point.MidX, (place.Caret ?? place.Box.Value).MidY));
        if (display == null) return;
        double reach = Math.Max(spriteRect.W, 30 * u), high = Math.Max(spriteRect.H, 30 * u);
        if (!TypingSpot.FeetNear(place, display.Work, reach, high, u, out PointD there)) return;

        PointD feet = Feet();
        double dx = there.X - feet.X, dy = there.Y - feet.Y;
        double far = Math.Sqrt(dx * dx + dy * dy);
        // No trip when already within 0.9 of reach.
        if (far < reach * 0.9) return;      // already where it wants to be

        if (walkTarget != null && typeTrip)
        {
            double gx = walkTarget.Value.X - there.X, gy = walkTarget.Value.Y - there.Y;
            // No trip when a typing walk is already heading there.
            if (Math.Sqrt(gx * gx + gy * gy) < reach * 0.9) return;
        }
        lastTypeTrip = t;

        StopWalk();
        int sign = dx < 0 ? -1 : 1;
        // Near, on the same display, with walking bound: a walk. Otherwise a jump.
        bool onScreen = DisplayAt(feet) == display && far <= reach * 3
            && engine.Bound.Contains(sign < 0 ? Trigger.WalkLeft : Trigger.WalkRight);
        if (onScreen)
        {
            walkTarget = there;
            engine.Walking = sign;
            engine.WalkFirst = true;
            typeTrip = true;
        }
        else
        {
            // The jump height is 60u plus 15% of the distance, capped at 380u, then scaled by
            // size.
            double h = Math.Min(380 * u, 60 * u + far * 0.15) * settings.Size;
            typeFlight = new Flight(feet, there, h, Gravity, Trigger.Hop, t, IntPtr.Zero);
            engine.Airborne = Trigger.Hop;
        }
        if (Log.Debug) Log.Write((onScreen ? "walking" : "jumping") + " over to where you type: " + place
                                 + "; feet " + feet + " -> " + there);
    }

    /// <summary>The sprite's centre on screen.</summary>
    private PointD FleeCentre()
    {
        return new PointD(ox + spriteRect.MidX, oy + spriteRect.MidY);
    }

    /// <summary>How near the pointer may get before the pet runs.</summary>
    private double FleeRadius()
    {
        // The radius is at least 60u.
        return Math.Max(60 * u, spriteRect.W * 0.9);
    }

    private void UpdateFlee(double t, PointD mouse)
    {
        if (!settings.Flee || reduceMotion || isDragging || engine.Sleeping || spriteRect.W <= 0)
        { StopFlee(false); return; }
        // Mid-dash, the current velocity is kept.
        if (t < dashUntil) return;

        PointD center = FleeCentre();
        double radius = FleeRadius();
        double dx = center.X - mouse.X, dy = center.Y - mouse.Y;
        double distance = Math.Sqrt(dx * dx + dy * dy);

        // Hysteresis: once started, it keeps running a little beyond the radius,
        // so it does not die down as soon as it reaches the radius.
        bool running = engine.Fleeing != 0;
        // Keeps running until 1.6× the radius. It also stops if the cursor moves to another
        // display.
        if (distance >= (running ? radius * 1.6 : radius) || CursorOnAnotherScreen(mouse))
        { StopFlee(running); return; }

        double speed = FleeSpeed * settings.Size * u;
        // Closer than 1 px there is no direction, so it runs sideways at random.
        if (distance < 1) { fleeVX = Rnd.Bool() ? speed : -speed; fleeVY = 0; }
        else { fleeVX = dx / distance * speed; fleeVY = dy / distance * speed; }
        SetFleeDirection();
    }

    private void SetFleeDirection()
    {
        // Horizontal speeds under 1 keep the current facing, defaulting to right.
        if (Math.Abs(fleeVX) > 1) engine.Fleeing = fleeVX < 0 ? -1 : 1;
        else if (engine.Fleeing == 0) engine.Fleeing = 1;
    }

    private double fleeVX, fleeVY;
    // Until when the pet dashes away from a corner.
    private double dashUntil;

    private void MoveFlee(double t, double dt)
    {
        // Moves only while the engine is in a flee mode.
        if (engine.Fleeing == 0 || (mode != PetMode.Loop(Trigger.FleeLeft) && mode != PetMode.Loop(Trigger.FleeRight))) return;
        Display display = DisplayAt(FleeCentre());
        if (display == null) return;
        RectD area = display.Work;

        double newX = ox + fleeVX * dt, newY = oy + fleeVY * dt;
        // The window is clamped to the work area, to the whole canvas rather than the sprite.
        double lastX = Math.Min(Math.Max(newX, area.Left), area.Right - canvasW);
        double lastY = Math.Min(Math.Max(newY, area.Top), area.Bottom - canvasH);
        double would = Math.Sqrt((newX - ox) * (newX - ox) + (newY - oy) * (newY - oy));
        double went = Math.Sqrt((lastX - ox) * (lastX - ox) + (lastY - oy) * (lastY - oy));
        ox = lastX; oy = lastY;

        // Cornered: dashes toward the middle of the screen for a moment.
        if (would > 0.5 && went < would * 0.3 && t >= dashUntil)
        {
            PointD center = FleeCentre();
            double dx = area.MidX - center.X, dy = area.MidY - center.Y;
            // At least 1, so dividing by a zero distance is avoided.
            double length = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
            double speed = DashSpeed * settings.Size * u;
            fleeVX = dx / length * speed; fleeVY = dy / length * speed;
            dashUntil = t + 0.8;
            SetFleeDirection();
        }
    }

    private void StopFlee(bool save)
    {
        // Only acts when fleeing. The save is done once, at the end of a flight from the mouse.
        if (engine.Fleeing == 0) return;
        engine.Fleeing = 0;
        fleeVX = fleeVY = 0;
        dashUntil = 0;
        if (save) SavePosition();
    }

    /// <summary>Gravity, scaled with the size of the pet.</summary>
    private double Gravity
    {
        get { return 2400 * settings.Size * u; }
    }

    /// <summary>The bottom centre of the sprite (its feet) on screen.</summary>
    private PointD Feet()
    {
        return new PointD(ox + canvasW / 2.0, oy + canvasH - pad);
    }

    private void SetFeet(PointD p)
    {
        ox = p.X - canvasW / 2.0;
        oy = p.Y - (canvasH - pad);
    }

    private double FloorY(PointD p)
    {
        Display d = DisplayAt(p);
        // The floor is 8u above the bottom of the work area, matching wander and DefaultAnchor.
        return (d != null ? d.Work.Bottom : 0) - 8 * u;
    }

    private Ledge LedgeUnder(PointD p)
    {
        // Feet within 4u of a ledge's height and within its span stand on it.
        return ledges.FirstOrDefault(l => l.Holds(p.X) && Math.Abs(l.Y - p.Y) < 4 * u);
    }

    private bool Supported()
    {
        PointD feet = Feet();
        return LedgeUnder(feet) != null || Math.Abs(feet.Y - FloorY(feet)) < 4 * u;
    }

    private void UpdatePerch(double t)
    {
        if (!PerchMode || Pack == null) { LeavePerch(); return; }

        // The window tops are scanned often while the perch is moving, four times a
        // second otherwise.
        if (t - lastLedgeScan >= (t < fastScanUntil ? 0.03 : 0.25)) { RefreshLedges(t); lastLedgeScan = t; }
        if (isDragging || engine.Fleeing != 0)
        {
            // A drag or a flight from the mouse cancels any flight between windows.
            flight = null;
            hasPerch = false;
            if (engine.Airborne != null) engine.Airborne = null;
            return;
        }

        if (flight != null)
        {
            SetFeet(flight.Position(t));
            if (flight.Finished(t)) Land(flight, t);
            return;
        }
        // Waits out the landing pause before deciding anything.
        if (t < landUntil) return;
        if (engine.Airborne == Trigger.Hop || engine.Airborne == Trigger.Rocket) engine.Airborne = null;
        // The end of a landing may chain a rocket queued by a drop-to-floor.
        if (engine.Airborne == Trigger.Land && t >= landUntil)
        { engine.Airborne = null; if (rocketAfterLanding) { rocketAfterLanding = false; Rocket(t); return; } }

        // Not walking and standing on nothing, so it falls to the next ledge or the floor.
        if (walkTarget == null && !Supported())
        {
            if (Log.Debug)
            {
                PointD f = Feet();
                Log.Write("unsupported at " + f + "; floor " + FloorY(f).ToString("0") + "; ledges near: "
                          + string.Join(", ", ledges.Where(l => Math.Abs(l.Y - f.Y) < 40 * u)
                                .Select(l => l.WindowID + "@" + l.Y.ToString("0") + " " + l.X0.ToString("0")
                                            + "–" + l.X1.ToString("0"))));
            }
            StartFall(t, false);
        }
    }

    /// <summary>
    /// Records the tops of the windows, and moves the pet along with the window it is
    /// perched on when that window has moved.
    /// </summary>
    private void RefreshLedges(double t)
    {
        // Ledges narrower than 40u, or 60% of the sprite, are ignored by the scan.
        ledges = WindowTops.Scan(Math.Max(40 * u, spriteRect.W * 0.6), spriteRect.H, u, displays,
                                 out Dictionary<IntPtr, RectD> frames);
        windowFrames = frames;

        if (!hasPerch || flight != null || isDragging) return;
        // When the perch window is gone, the perch is dropped. The next UpdatePerch then finds no
        // support and falls.
        if (!frames.TryGetValue(perchId, out RectD current)) { hasPerch = false; return; }

        // The perch moved: the pet and its walk move with it.
        double dx = current.Left - perchFrame.Left, dy = current.Top - perchFrame.Top;
        if (dx != 0 || dy != 0)
        {
            PointD feet = Feet();
            SetFeet(new PointD(feet.X + dx, feet.Y + dy));
            if (walkTarget != null) walkTarget = new PointD(walkTarget.Value.X + dx, walkTarget.Value.Y + dy);
            fastScanUntil = t + 1;   // keep up while the window is still in motion
        }
        perchFrame = current;
    }

    /// <summary>Drops the perch, the flight and the known window tops when wandering
    /// over windows is off.</summary>
    private void LeavePerch()
    {
        // A jump to where you type is not a perch flight, so it is left alone.
        if (typeFlight != null) return;
        // Already cleared, so returns without touching the engine.
        if (flight == null && engine.Airborne == null && !hasPerch && ledges.Count == 0) return;
        flight = null;
        hasPerch = false;
        ledges = new List<Ledge>();
        landUntil = 0;
        rocketAfterLanding = false;
        engine.Airborne = null;
        launchStart = -1;
    }

    private void PerchOn(IntPtr id)
    {
        // The perch is only kept if the window was in the last scan.
        hasPerch = id != IntPtr.Zero && windowFrames.TryGetValue(id, out _);
        if (hasPerch) { perchId = id; perchFrame = windowFrames[id]; }
    }

    // ---- Movement choice among windows --------------------------------

    private void PerchAction(double t)
    {
        PointD feet = Feet();
        Ledge here = LedgeUnder(feet);
        double roll = Rnd.Next();

        // A 15% chance on a ledge to drop to the floor, then rocket back up.
        if (here != null && roll < 0.15)
        {
            rocketAfterLanding = true;
            StartFall(t, true);
            return;
        }
        // A further 45% to fly to another ledge: a rocket from the floor, a hop from a ledge. If
        // there is no target it walks instead.
        if (roll < 0.6 && (here == null ? Rocket(t) : Hop(t))) return;

        double from, to;
        if (here != null) { from = here.X0; to = here.X1; }
        else
        {
            Display d = DisplayAt(feet);
            if (d == null) return;
            // The walk span keeps the whole canvas on the work area.
            from = d.Work.Left + canvasW / 2.0;
            to = d.Work.Right - canvasW / 2.0;
        }
        double span = to - from;
        // Under 60u of span, it does not walk.
        if (span <= 60 * u) return;

        double targetX = Rnd.In(from + 10 * u, to - 10 * u);
        if (Math.Abs(targetX - feet.X) <= 30 * u) return;
        int sign = targetX < feet.X ? -1 : 1;
        if (!engine.Bound.Contains(sign < 0 ? Trigger.WalkLeft : Trigger.WalkRight)) return;
        walkTarget = new PointD(targetX, feet.Y);
        engine.Walking = sign;
        if (Log.Debug)
            Log.Write("walk from " + feet + " to x " + targetX.ToString("0")
                      + " on " + (here != null ? here.WindowID.ToString() : "floor"));
    }

    private Ledge PickLedge()
    {
        Display d = DisplayAt(Feet());
        if (d == null) return null;
        Ledge here = LedgeUnder(Feet());
        // Neither the perch nor the ledge it is standing on is a destination; the rest on
        // this display are weighted by the square root of their width.
        List<Ledge> cands = ledges.Where(l => (
            (!hasPerch || l.WindowID != perchId)
            && (here == null || Math.Abs(here.Y - l.Y) >= 2 || Math.Abs(here.X0 - l.X0) >= 2)
            && d.Bounds.Contains(new PointD((l.X0 + l.X1) / 2, l.Y)))).ToList();
        if (cands.Count == 0) return null;
        List<double> weight = cands.Select(l => Math.Sqrt(l.X1 - l.X0)).ToList();
        // A sum of zero is guarded. The last candidate catches rounding leftovers.
        double roll = Rnd.In(0, Math.Max(0.001, weight.Sum()));
        for (int i = 0; i < cands.Count; i++)
        {
            if (roll < weight[i]) return cands[i];
            roll -= weight[i];
        }
        return cands[cands.Count - 1];
    }

    private PointD Spot(Ledge ledge)
    {
        // The margin is 20u but never more than a third of the ledge, so the range stays valid.
        double margin = Math.Min(20 * u, (ledge.X1 - ledge.X0) / 3);
        return new PointD(Rnd.In(ledge.X0 + margin, ledge.X1 - margin), ledge.Y);
    }

    private bool Hop(double t)
    {
        Ledge target = PickLedge();
        if (target == null) return false;
        PointD feet = Feet(), to = Spot(target);
        StopWalk();
        hasPerch = false;
        // The hop apex is 50u × size plus 12% of the horizontal distance.
        flight = new Flight(feet, to, 50 * settings.Size * u + Math.Abs(to.X - feet.X) * 0.12,
                            Gravity, Trigger.Hop, t, target.WindowID);
        engine.Airborne = Trigger.Hop;
        return true;
    }

    private bool Rocket(double t)
    {
        Ledge target = PickLedge();
        if (target == null) return false;
        PointD feet = Feet(), to = Spot(target);
        StopWalk();
        hasPerch = false;
        flight = new Flight(feet, to, 140 * settings.Size * u, Gravity,
                            Trigger.Rocket, t + 0.2, target.WindowID);
        engine.Airborne = Trigger.Rocket;
        // The launch is drawn the way the pack asks for.
        launchKind = Pack != null ? Pack.Launch : "stretch";
        // Faces the launch back against the direction of travel.
        launchForward = to.X >= feet.X ? -1 : 1;
        launchStart = t;
        return true;
    }

    private void StartFall(double t, bool toFloor)
    {
        PointD from = Feet(), to = new PointD(from.X, FloorY(from));

        // The landing point is kept within the width of the display.
        Display d = DisplayAt(from);
        // The margin is half the canvas or half the display, whichever is smaller.
        if (d != null) { RectD r = d.Work; double margin = Math.Min(canvasW / 2.0, r.W / 2.0); to.X = Math.Min(Math.Max(from.X, r.Left + margin), r.Right - margin); }

        IntPtr landing = IntPtr.Zero;
        if (!toFloor)
        {
            // The nearest ledge at or below the feet under the landing x.
            Ledge under = ledges.Where(l => l.Holds(to.X) && l.Y >= from.Y - 1).OrderBy(l => l.Y).FirstOrDefault();
            if (under != null && under.Y < to.Y) { to.Y = under.Y; landing = under.WindowID; }
        }

        StopWalk();
        hasPerch = false;
        // Under 2 px of drop it just snaps into place without a flight.
        if (Math.Abs(from.Y - to.Y) < 2) { SetFeet(to); PerchOn(landing); return; }

        flight = new Flight(from, to, 0, Gravity, Trigger.Fall, t, landing);
        engine.Airborne = Trigger.Fall;
    }

    private void Land(Flight f, double t)
    {
        SetFeet(f.End);
        if (Log.Debug) Log.Write(Triggers.Raw(f.Kind) + " landed at " + f.End + " on "
                                 + (f.LandingWindow == IntPtr.Zero ? "floor" : f.LandingWindow.ToString()));
        flight = null;
        PerchOn(f.LandingWindow);
        SavePosition();

        // A landing animation plays for a drop-to-floor, or for falls over 120 × size × u.
        bool rocketFall = f.Kind == Trigger.Fall && (rocketAfterLanding || f.End.Y - f.Start.Y > 120 * settings.Size * u);
        List<string> landings = Pack != null ? Pack.BehaviorList(Trigger.Land) : new List<string>();

        if (rocketFall && landings.Count > 0)
        {
            engine.Airborne = Trigger.Land;
            // The landing lasts at least 0.8 s.
            landUntil = t + Math.Max(0.8, Pack.Duration(landings[0]));
        }
        else if (f.Kind == Trigger.Hop || f.Kind == Trigger.Rocket)
        {
            // A small gap after landing before the next decision.
            engine.Airborne = f.Kind;
            landUntil = t + 1;
        }
        else
        {
            engine.Airborne = null;
            if (rocketAfterLanding) { rocketAfterLanding = false; Rocket(t); }
        }
    }

    // ---- Persistence --------------------------------------------------

    private PointD? ValidAnchor(PointD p)
    {
        // Allows 2 px of slack around each display.
        bool any = displays.Any(d => d.Bounds.Inset(-2, -2).Contains(p));
        return any ? p : (PointD?)null;
    }

    private PointD DefaultAnchor()
    {
        Display d = displays.FirstOrDefault(x => x.Primary) ?? displays.FirstOrDefault();
        // Used only when there are no displays at all.
        if (d == null) return new PointD(200, 200);
        // The default is the bottom right of the primary work area, 40u in from the edge.
        return new PointD(d.Work.Right - canvasW / 2.0 - 40 * u, d.Work.Bottom - 8 * u);
    }

    private void SavePosition()
    {
        PointD feet = Feet();
        settings.Anchor = feet;
        // Stored as whole pixels, as "x,y".
        Store.Write(((int)Math.Round(feet.X)) + "," + ((int)Math.Round(feet.Y)), "position");
    }

    private void KeepOnScreen()
    {
        RectD frame = new RectD(ox, oy, canvasW, canvasH);
        PointD feet = Feet();
        // A display under the feet, else any display the canvas overlaps. With neither, the
        // position resets.
        Display d = displays.FirstOrDefault(x => x.Bounds.Contains(feet)) ?? displays.FirstOrDefault(x => x.Bounds.Intersects(frame));
        if (d == null) { ResetPosition(); return; }
        RectD b = d.Bounds;
        // Allows sideRoom past the edges, so the sprite itself can reach them.
        ox = Math.Min(Math.Max(ox, b.Left - sideRoom), b.Right - canvasW + sideRoom);
        oy = Math.Min(Math.Max(oy, b.Top), b.Bottom - canvasH);
        ApplyPosition();
    }

    private void ResetPosition()
    {
        Store.Clear("position");
        settings.Anchor = null;
        StopWalk();
        // A null keepFeet with the anchor cleared places the pet at DefaultAnchor.
        ApplyLayout(null);
        if (visible) Render(Now());
    }

    public void SetEnabled(bool on)
    {
        settings.Enabled = on;
        Store.Write(on ? "1" : "0", "enabled");
        ApplyEnabled();
    }

    public void Play(string name)
    {
        if (Pack == null || name == null || !Pack.Animations.ContainsKey(name))
        { Log.Write(string.Format("Cannot play '{0}': no such animation", name)); return; }
        // Played for at least 2 s.
        engine.Play(name, Math.Max(2, Pack.Duration(name)), Now());
    }

    // ---- Quit ----------------------------------------------------------

    public void Quit()
    {
        if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }

        AgentMonitor.Shared.Stop();
        try { File.Delete(Path.Combine(Store.PetDir, "pid")); } catch { }
        Application.Exit();
    }

    // ---- Toggling ------------------------------------------------------

    private void ToggleSetting(ref bool value, string file)
    {
        value = !value;
        Store.Write(value ? "1" : "0", file);
    }

    private void SetSize(double size)
    {
        settings.Size = size;
        Store.Write(size.ToString("0.###", CultureInfo.InvariantCulture), "size");
        // Layout is kept at the current feet, so the pet grows or shrinks in place.
        ApplyLayout(Feet());
        if (visible) Render(Now());
    }

    private void SetSleepAfter(double minutes)
    {
        settings.SleepMinutes = minutes;
        // Whole minutes are written as integers. Fractions are written round-trip.
        Store.Write(minutes == Math.Round(minutes) ? ((int)minutes).ToString(CultureInfo.InvariantCulture)
                                                   : minutes.ToString("R", CultureInfo.InvariantCulture),
                    "sleep_minutes");
        ApplyEngineConfig();
    }

    private void Bind(Trigger trigger, string animation)
    {
        if (Pack == null) return;
        try
        {
            // The manifest is edited on disk. Reload then picks up the new binding.
            Tools.EditManifest(Pack.Id, false, (Dictionary<string, object> m) => Tools.SetBinding(m, Triggers.Raw(trigger), animation));
            Reload();
        }
        catch (Exception e)
        { Log.Write(string.Format("Could not change {0} animation: {1}", Triggers.Raw(trigger), e.Message)); }
    }

    private void ChoosePet(string id)
    {
        Store.Write(id, "active");
        Reload();
    }

    private void ImportPetFromMenu()
    {
        string source;
        using (var dialog = new OpenFileDialog())
        {
            dialog.Title = "Import a Pet";
            dialog.Filter = "Pet sprite sheet or Codex pet.json|*.png;*.webp;*.jpg;*.jpeg;pet.json|All files|*.*";
            dialog.CheckFileExists = true;
            if (dialog.ShowDialog() != DialogResult.OK) return;
            source = dialog.FileName;
        }

        // A pet.json import uses its directory as the source.
        if (Path.GetFileName(source).Equals("pet.json", StringComparison.OrdinalIgnoreCase))
            source = Path.GetDirectoryName(source);

        var target = Tools.ImportTarget(source, null, null);
        string name = NamePrompt.Ask("Name your pet", "Shown in the menu and in pet_wp.", target.Value);
        // A null name means the prompt was cancelled. An empty name falls back to the default
        // name.
        if (name == null) return;
        if (name.Trim().Length == 0) name = target.Value;

        bool force = false;
        // Recomputed with the chosen name to find the key it would install under.
        target = Tools.ImportTarget(source, name, null);
        if (Pets.InstalledIDs().Contains(target.Key))
        {
            DialogResult replace = MessageBox.Show(
                string.Format("“{0}” is already installed.\n\nReplace its sprite sheet? " +
                    "Animations and behaviors you added are kept.", name),
                "Import a Pet", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (replace != DialogResult.OK) return;
            // Confirmed replacement of an installed pet.
            force = true;
        }

        try
        {
            var pet = Tools.ImportPetSheet(source, name, null, null, force);
            foreach (string problem in pet.Problems) Log.Write(pet.Id + ": " + problem);
            Store.Write(pet.Id, "active");
            Reload();
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message + "\n\nFor other layouts use the terminal: pet_wp import <sheet.png> --cell 192x208",
                "Could not import that pet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---- Menu ----------------------------------------------------------

    private void HideTrayIcon()
    {
        settings.MenuBar = false;
        Store.Write("0", "menubar");
        ApplyTray();
        ApplyEnabled();
    }

    private void ShowMenu(PointD at)
    {
        Action picked;
        using (var menu = new PopupMenu())
        {
            BuildMenu(menu);
            // The popup is shown modally. The picked action runs after the menu is disposed.
            picked = menu.Track(menuHost.Handle, at);
        }
        if (picked == null) return;
        // A failing action is logged, not thrown.
        try { picked(); }
        catch (Exception e) { Log.Write("Menu action failed: " + e.Message); }
    }

    private static string ManagerPath
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Desktop Pets.exe"); }
    }

    private void OpenManager()
    {
        OpenManager("");
    }

    private void OpenManager(string arguments)
    {
        Process.Start(new ProcessStartInfo(ManagerPath, arguments)
                      { UseShellExecute = true,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
    }

    /// <summary>
    /// Checks for an update three minutes after starting and then every four hours,
    /// whenever AppUpdates says one is due. A release found is held for the menu item
    /// and for the balloon, and announced at most once per version.
    /// </summary>
    private System.Windows.Forms.Timer updateTimer;
    private AppRelease updateReady;

    private void StartUpdateChecks()
    {
        updateTimer = new System.Windows.Forms.Timer();
        updateTimer.Interval = 3 * 60 * 1000;
        updateTimer.Tick += (s, e) =>
        {
            // The first tick comes at 3 minutes. The interval is then set to 4 hours for every
            // later tick.
            updateTimer.Interval = 4 * 60 * 60 * 1000;
            if (!AppUpdates.Due || !File.Exists(ManagerPath)) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                AppRelease release = null;
                // The check runs off the UI thread, and its result is posted back through OnUi.
                try { release = AppUpdates.Check(); }
                catch (Exception ex) { Log.Write("Update check failed: " + ex.Message); return; }
                OnUi(() => OfferUpdate(release));
            });
        };
        updateTimer.Start();
    }

    private void OfferUpdate(AppRelease release)
    {
        // Stored even when skipped or already announced, so the menu can still offer the update.
        updateReady = release;
        if (release == null || AppUpdates.IsSkipped(release)) return;
        // The balloon shows at most once per version.
        if (Store.Read("update_announced") == release.Version) return;
        Store.Write(release.Version, "update_announced");
        Log.Write("Desktop Pets " + release.Version + " is available");
        if (tray == null) return;
        tray.BalloonTipTitle = "Desktop Pets " + release.Version + " is ready";
        tray.BalloonTipText = (release.Notes.Count > 0 ? "New: " + release.Notes[0] + "\n" : "")
            + "Click to see what's new and update.";
        tray.BalloonTipIcon = ToolTipIcon.Info;
        tray.ShowBalloonTip(15000);
    }

    private void BuildMenu(PopupMenu menu)
    {
        PetPack pack = Pack;
        bool manager = File.Exists(ManagerPath);
        if (pack == null)
        {
            menu.Item("No pets installed", null, false);
            if (manager) menu.Item("Desktop Pets… (enable a package)", () => OpenManager(), false);
            else menu.Item("Install one: pet_wp import <sheet.png>", null, false);
            menu.Separator();
            menu.Item("Hide Tray Icon", () => HideTrayIcon(), false);
            menu.Item("Quit", () => Quit(), false);
            return;
        }

        menu.Item(pack.Name + (engine.Sleeping ? " — sleeping" : ""), null, false);

        if (manager) menu.Item("Desktop Pets…", () => OpenManager(), false);
        if (manager && updateReady != null)
            menu.Item("Update to Desktop Pets " + updateReady.Version + "…", () => OpenManager("--update"), false);
        menu.Item(settings.Enabled ? "Hide Pet" : "Show Pet", () => SetEnabled(!settings.Enabled), false);

        PopupMenu chooser = menu.Sub("Choose Pet");
        foreach (string id in Pets.InstalledIDs())
        {
            // Copied so each lambda captures its own id.
            string petId = id;
            chooser.Item(Pets.DisplayName(id), () => ChoosePet(petId), id == pack.Id);
        }
        chooser.Separator();
        chooser.Item("Import Pet…", () => ImportPetFromMenu(), false);

        PopupMenu sizes = menu.Sub("Size");
        foreach (double choice in Consts.SizeChoices)
        {
            double v = choice;
            sizes.Item(v.ToString("0.#", CultureInfo.InvariantCulture) + "×"
                       + (v == 1 ? "  (default)" : ""), () => SetSize(v), Math.Abs(settings.Size - v) < 0.001);
        }

        var actions = new[] { new KeyValuePair<string, Trigger>("Idle Animation", Trigger.Idle),
                              new KeyValuePair<string, Trigger>("Typing Animation", Trigger.Typing) };
        foreach (var entry in actions)
        {
            PopupMenu sub = menu.Sub(entry.Key);
            List<string> bound = pack.BehaviorList(entry.Value);
            Trigger trigger = entry.Value;
            foreach (string name in pack.Animations.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                string animation = name;
                sub.Item(name.Replace("_", " "), () => Bind(trigger, animation), bound.Contains(name));
            }
        }

        PopupMenu sleep = menu.Sub("Fall Asleep After");
        // 0 means never. Values under 1 are shown in seconds, for example 0.25 as 15 Seconds.
        foreach (double minutes in new[] { 5.0 / 60, 10.0 / 60, 0.25, 0.5, 0.75, 1, 5, 10, 15, 20, 30, 45, 60, 0 })
        {
            double m = minutes;
            string label = m == 0 ? "Never"
                : (m < 1 ? string.Format("{0} Seconds", (int)Math.Round(m * 60))
                         : string.Format("{0} Minute{1}", (int)m, m == 1 ? "" : "s"));
            sleep.Item(label, () => SetSleepAfter(m), Math.Abs(settings.SleepMinutes - m) < 0.001);
        }

        menu.Separator();
        menu.Item(engine.Sleeping ? "Wake Up" : "Sleep Now",
                  () => { if (engine.Sleeping) engine.Wake(Now()); else engine.SleepNow(Now()); }, false);

        PopupMenu play = menu.Sub("Play");
        foreach (string name in pack.Animations.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            string animation = name;
            play.Item(name.Replace("_", " "), () => Play(animation), false);
        }

        menu.Separator();
        bool hasLook = pack.LookFrames.Count > 0;
        // Without look frames the item is disabled, since its action is null.
        menu.Item("Eyes Follow Mouse", hasLook ? (Action)(() => { ToggleSetting(ref settings.Look, "look"); ApplyEngineConfig(); }) : null,
                  settings.Look && hasLook);
        menu.Item("Search When Mouse Is on Another Screen", () => { ToggleSetting(ref settings.Search, "search"); ApplyEngineConfig(); },
                  settings.Search);
        menu.Item("Show Off Its Moves", () => { ToggleSetting(ref settings.Tricks, "tricks"); ApplyEngineConfig(); },
                  settings.Tricks);
        menu.Item("Come Over When I Type", () => { ToggleSetting(ref settings.FollowTyping, "follow_typing");
                                                    if (!settings.FollowTyping && typeTrip) StopWalk(); },
                  settings.FollowTyping);

        PopupMenu wander = menu.Sub("Wander" + (settings.Wander ? " (on)" : ""));
        wander.Item("Wander Around",
                    () => { ToggleSetting(ref settings.Wander, "wander");
                            if (!settings.Wander) StopWalk();
                            // A wander delay of 3 s after toggling.
                            nextWander = Now() + 3; },
                    settings.Wander);
        wander.Item("Stroll Now", () => StrollNow(), false);
        wander.Separator();
        wander.Item("Speed", null, false);
        foreach (WanderOption s in WanderOption.Speeds)
        {
            string name = s.Name;
            wander.Item("    " + s.Title, () => { settings.WanderSpeed = name;
                                                  Store.Write(name, "wander_speed"); },
                        settings.WanderSpeed == s.Name);
        }
        wander.Item("How Often", null, false);
        foreach (WanderOption o in WanderOption.Pauses)
        {
            string name = o.Name;
            wander.Item("    " + o.Title, () => { settings.WanderEvery = name;
                                                  Store.Write(name, "wander_every");
                                                  nextWander = Now() + 2; },
                        settings.WanderEvery == o.Name);
        }
        wander.Item("Where", null, false);
        foreach (WanderArea a in WanderAreas.All)
        {
            WanderArea area = a;
            wander.Item("    " + WanderAreas.Title(a), () => { settings.WanderArea = area;
                                                                Store.Write(WanderAreas.Raw(area), "wander_area");
                                                                nextWander = Now() + 2;
                                                                ApplyLayout(Feet()); },
                        settings.WanderArea == a);
        }

        menu.Item("Run Away From Mouse", () => { ToggleSetting(ref settings.Flee, "flee");
                                                  if (!settings.Flee) StopFlee(true); },
                  settings.Flee);
        menu.Item("Hide During Calls & Videos", () => { ToggleSetting(ref settings.Quiet, "quiet");
                                                         if (!settings.Quiet && quietNow) { quietNow = false; ApplyEnabled(); } },
                  settings.Quiet);
        menu.Item("Show When AI Agents Work", () => { ToggleSetting(ref settings.Agents, "agents");
                                                       if (settings.Agents) AgentMonitor.Shared.Start();
                                                       else AgentMonitor.Shared.Stop(); },
                  settings.Agents);

        menu.Separator();
        menu.Item("Reset Position", () => ResetPosition(), false);
        menu.Item("Reload Pet Files", () => Reload(), false);
        if (tray != null) menu.Item("Hide Tray Icon", () => HideTrayIcon(), false);
        menu.Item("Quit", () => Quit(), false);
    }
}
