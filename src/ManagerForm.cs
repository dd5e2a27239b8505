/*
 * Builds the main window as one Form whose five pages (My Pets, Library, Settings, Edit Pets,
 * Speech Bubbles) sit docked in a single content panel, and ShowPage switches between them by
 * toggling visibility and loading each page's data when it opens. Most settings go out as
 * command-line calls through Cli and Setup.RunCli, while pet lines go through PetLines and
 * installed state through Packages and Store. Slow work runs on background threads that hand
 * results back with BeginInvoke, so controls and fields are only touched on the UI thread; this
 * covers update checks, catalog fetches, downloads, previews, sign-in and sharing. A 1.5 s poll
 * takes paths queued by later launches and rebuilds the pet list only when a signature of the
 * package folder, installed pets and on/off state changes. The flags busy, loadingSettings and
 * editLoading stop reloads and outgoing writes while the code is setting controls itself.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

// The manager window: your pets, the library, speech bubbles and settings.
// Launching it again brings the open one forward.

sealed class ManagerForm : Form
{
    /// <summary>
    /// All five pages fill the same content panel; ShowPage leaves exactly one visible, so adding a
    /// page means adding it here and giving it an index in ShowPage.
    /// </summary>
    readonly Panel content = new Panel { Dock = DockStyle.Fill },
        petsPage = new Panel { Dock = DockStyle.Fill },
        settingsPage = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.Background },
        editPage = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Background },
        bubblesPage = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.Background };
    // Edit Pets page
    readonly Panel editMain = new Panel
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        BackColor = Ui.Background,
        Padding = new Padding(Ui.Px(18), Ui.Px(14), Ui.Px(18), Ui.Px(14))
    };
    /// <summary>
    /// The list is owner-drawn by DrawPetItem, which reads pet ids from editShown by row index and
    /// ignores the item strings, so Items and editShown must stay the same length and order.
    /// </summary>
    readonly ListBox editList = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed };
    TextBox editSearch;
    readonly BubblePreview editStage = new BubblePreview { Cycle = false };
    readonly MomentTabs momentTabs = new MomentTabs();
    readonly Label momentCaption = Ui.Label("", Ui.Body, Ui.Subtle);
    readonly Label speechless = Ui.Label("This pet is speechless. Give it something to say.", Ui.Body, Ui.Subtle);
    /// <summary>
    /// activeBox is the text box that the meter counts and that emoji go into; it is null right
    /// after a pet loads, and InsertEmoji then falls back to the composer.
    /// </summary>
    TextBox composer, activeBox;
    Meter meter;
    /// <summary>
    /// Rotates the composer's placeholder suggestion every 5 s; the timer is enabled only while the
    /// Edit Pets page is visible.
    /// </summary>
    readonly Timer ideaTimer = new Timer { Interval = 5000 };
    /// <summary>
    /// Position within the Ideas row of the current moment; SelectMoment resets it to 0 and the
    /// timer wraps it, so a row of three goes 0, 1, 2, 0.
    /// </summary>
    int ideaIndex;
    /// <summary>
    /// The moment whose lines are shown and edited; it is always one of EditKinds, because it is
    /// taken from momentTabs.Selected.
    /// </summary>
    SpeechKind editKind;
    // The lines of each moment as last saved, to mark the moments edited since.
    readonly Dictionary<SpeechKind, List<string>> savedLines = new Dictionary<SpeechKind, List<string>>();
    // Pets with lines of their own, a coral dot for them
    readonly HashSet<string> editedPets = new HashSet<string>();
    // Speech bubble settings
    static readonly string[] oftenValues = { "rarely", "sometimes", "often" };
    /// <summary>
    /// The order matches bubbleSizeBox; UpdatePreviewKinds maps index 0, 1 and 2 to preview scales
    /// 0.85, 1.0 and 1.2.
    /// </summary>
    static readonly string[] bubbleSizes = { "small", "medium", "large" };
    static readonly string[] oftenWordsText = { "A few times an hour.", "Every few minutes.", "Whenever it has something to say." };
    readonly PictureBox editPicture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
    readonly Label editTitle = new Label { AutoSize = true };
    readonly Label editSubtitle = Ui.Label("", Ui.Small, Ui.Subtle);
    readonly Label editSaved = Ui.Label("", Ui.Small, Ui.Subtle);
    /// <summary>
    /// One column of LineRow controls for each moment in EditKinds; only the column for editKind is
    /// visible, but all four are read when saving.
    /// </summary>
    readonly Dictionary<SpeechKind, FlowLayoutPanel> editLists = new Dictionary<SpeechKind, FlowLayoutPanel>();
    /// <summary>
    /// Thumbnails are cached per pet id, including a null for a pet whose preview failed, so a
    /// failed preview is not retried while the window lives.
    /// </summary>
    readonly Dictionary<string, Image> thumbs = new Dictionary<string, Image>();
    /// <summary>
    /// Debounces typing: each edit restarts this 1.4 s timer, and its tick saves the lines once
    /// typing stops.
    /// </summary>
    readonly Timer editSaveDelay = new Timer { Interval = 1400 };
    /// <summary>
    /// editIds holds every installed pet sorted by display name; editShown is the subset that
    /// matches the search, in the order the list rows show them.
    /// </summary>
    List<string> editIds = new List<string>(), editShown = new List<string>();
    /// <summary>
    /// editAnimal picks the animal set of default lines in PetLines; editLoading is true while
    /// ShowEdit rebuilds rows, so row events raised during the rebuild neither save nor preview.
    /// </summary>
    string editId; bool editAnimal, editLoading;
    /// <summary>
    /// Each row follows the order of EditKinds (catchphrase, thought, reply, welcome) and is found
    /// with Array.IndexOf(EditKinds, editKind), so the two arrays must stay aligned.
    /// </summary>
    static readonly string[][] Ideas = {
        new string[] { "Try: Ship it!", "Try: Boom. Nailed it.", "Try: Too easy." },
        new string[] { "Try: Do windows dream?", "Try: I wonder what's for lunch…", "Try: Was that a cookie?" },
        new string[] { "Try: Personal space!", "Try: You rang?", "Try: Oh, hello." },
        new string[] { "Try: Missed you. A bit.", "Try: Oh, you're back.", "Try: The desktop was so quiet." }
    };
    /// <summary>
    /// Each entry pairs the glyph inserted into the text with the name used in its button's
    /// accessible name, for example "Add a cookie".
    /// </summary>
    static readonly string[][] EmojiRow = {
        new string[] { "😴", "sleepy face" }, new string[] { "🎉", "party popper" },
        new string[] { "💖", "sparkling heart" }, new string[] { "😤", "huffing face" },
        new string[] { "👋", "waving hand" }, new string[] { "🍪", "cookie" }
    };
    /// <summary>
    /// Positions in this array also index MomentTabs.Names, Lines, Counts and Dirty, and the Ideas
    /// rows; KindTitle and KindWhen only work for these four kinds, since any other kind gives
    /// index -1.
    /// </summary>
    static readonly SpeechKind[] EditKinds = {
        SpeechKind.Catchphrase, SpeechKind.Thought, SpeechKind.Reply, SpeechKind.Welcome
    };
    /// <summary>
    /// Segment order Rarely, Sometimes, Often matches oftenValues, so Selected can index that array
    /// directly.
    /// </summary>
    readonly Segmented oftenBox = new Segmented(new[] { "Rarely", "Sometimes", "Often" }),
        bubbleSizeBox = new Segmented(new[] { "Small", "Medium", "Large" });
    /// <summary>
    /// Seconds a bubble stays up, from 2 to 8; LoadBubbleSettings clamps stored values into this
    /// range, so a stored 10 shows as 8.
    /// </summary>
    readonly Slider secondsBar = new Slider { Minimum = 2, Maximum = 8, Value = 4 };
    readonly Label secondsLabel = Ui.Label("Stays on screen · 4 seconds · long enough to read", Ui.SmallBold, Ui.Text);
    readonly Label oftenWords = Ui.Label("Every few minutes.", Ui.Small, Ui.Subtle);
    /// <summary>
    /// Debounces the seconds slider so dragging sends one command 400 ms after the last change, not
    /// one per step.
    /// </summary>
    readonly Timer secondsDelay = new Timer { Interval = 400 };
    /// <summary>
    /// Bubble checkboxes keyed by their Store setting name; each check's Tag holds its default,
    /// which is used when nothing is stored.
    /// </summary>
    readonly Dictionary<string, AccentCheck> bubbleChecks = new Dictionary<string, AccentCheck>();
    readonly BubblePreview preview = new BubblePreview();

    /// <summary>
    /// The My Pets column; it flows top to bottom without wrapping, and FitRows stretches every row
    /// to the panel's usable width.
    /// </summary>
    readonly FlowLayoutPanel list = new FlowLayoutPanel
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        BackColor = Ui.Background
    };
    readonly Label statusLabel;
    readonly ToggleSwitch petSwitch;
    readonly TabButton petsTab, libraryTab, editTab, bubblesTab, settingsTab;
    readonly HeaderStrip header;
    readonly TabBar tabBar;
    /// <summary>
    /// Every 1.5 s the poll takes paths queued by later launches and runs a cheap Reload that
    /// rebuilds only when the signature changes.
    /// </summary>
    readonly Timer poll = new Timer { Interval = 1500 };
    /// <summary>
    /// A summary of the package files, installed pets and on/off state from the last rebuild;
    /// Reload compares against it to skip needless rebuilds.
    /// </summary>
    string signature = "";
    /// <summary>
    /// True while Act or SetPetOn is running; Reload returns at once, so the list is not rebuilt
    /// under a handler that is still using its controls.
    /// </summary>
    bool busy;

    // Library page
    readonly Panel libraryPage = new Panel { Dock = DockStyle.Fill };
    readonly FlowLayoutPanel libraryList = new FlowLayoutPanel
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = true,
        AutoScroll = true,
        BackColor = Ui.Background
    };
    readonly Label libraryStatus = Ui.Label("", Ui.Small, Ui.Subtle);
    /// <summary>
    /// The catalog stays null until the first successful fetch, and a later failed refresh keeps
    /// the previous catalog instead of clearing it.
    /// </summary>
    List<LibraryPet> catalog;
    bool catalogLoading;
    /// <summary>
    /// Pet id from an install link that arrived before the catalog did; LoadLibrary installs it
    /// after the fetch, or drops it if the fetch fails.
    /// </summary>
    string pendingGet;
    /// <summary>
    /// Library preview images by pet id, filled by LoadPreviews; ShowGuide also uses them as tour
    /// pictures.
    /// </summary>
    readonly Dictionary<string, Image> previews = new Dictionary<string, Image>();
    /// <summary>
    /// Maps a pet id to its last reported percent; being in the map marks a download in flight, so
    /// GetPet starts at most one download per pet.
    /// </summary>
    readonly Dictionary<string, int> downloading = new Dictionary<string, int>();
    /// <summary>
    /// Failed downloads are collected as name and error pairs until no download is running, so
    /// ReportGetFailures can show one dialog for all of them.
    /// </summary>
    readonly List<KeyValuePair<string, string>> getFailures = new List<KeyValuePair<string, string>>();
    /// <summary>
    /// True while installed library pets update in the background; BuildLibrary then shows their
    /// tiles as "Updating…" without a button.
    /// </summary>
    bool updatingPets;
    SearchCard librarySearch;
    Chip[] libraryChips;
    /// <summary>
    /// Debounces the library search: typing restarts this 140 ms timer, and only its tick rebuilds
    /// the shelves.
    /// </summary>
    readonly Timer searchDelay = new Timer { Interval = 140 };
    string libraryQuery = "";
    /// <summary>
    /// Index of the selected chip: 0 All, 1 Yours, 2 Animals, 3 Anime, 4 Community, as tested in
    /// LibraryMatches.
    /// </summary>
    int libraryFilter;
    readonly ToolTip tips = new ToolTip { ShowAlways = true };
    readonly ToastView toast = new ToastView();

    // Updates
    readonly Dictionary<string, PetTile> libraryTiles = new Dictionary<string, PetTile>();
    /// <summary>
    /// Hidden until ShowUpdateState finds a known release that has not been skipped.
    /// </summary>
    readonly Panel updateBanner = new Panel { Dock = DockStyle.Top, Height = Ui.Px(48), BackColor = Ui.AccentSoft, Visible = false };
    readonly Label updateText = Ui.Label("", Ui.Body, Ui.Text), versionLabel = Ui.Label("", Ui.Small, Ui.Subtle);
    /// <summary>
    /// The newest release from the last successful check, or null; a failed check leaves the old
    /// value in place.
    /// </summary>
    AppRelease availableUpdate;
    bool checkingUpdate;
    /// <summary>
    /// Paths and links passed to this launch; they are handled once, after the window is first
    /// shown.
    /// </summary>
    readonly List<string> startupFiles;

    // Settings page
    readonly Slider sizeBar = new Slider
    {
        Minimum = 5,
        Maximum = 20,
        AccessibleName = "Size",
        Describe = v => (v / 10d).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "×"
    };
    readonly Label sizeValue = Ui.Label("1×", Ui.Body, Ui.Text);
    readonly ComboBox sleepBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList },
        areaBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Segments come from WanderOption.Speeds in order, so a selected index maps straight back to
    /// that array's Name.
    /// </summary>
    readonly Segmented speedBox = new Segmented(WanderOption.Speeds.Select(o => o.Title).ToArray());
    /// <summary>
    /// Settings switches keyed by their Store setting name; each switch's Tag holds its default.
    /// </summary>
    readonly Dictionary<string, ToggleSwitch> switches = new Dictionary<string, ToggleSwitch>();
    /// <summary>
    /// Debounces the size slider; its tick sends the value divided by 10, so 15 goes out as "1.5".
    /// </summary>
    readonly Timer sizeDelay = new Timer { Interval = 400 };
    /// <summary>
    /// True while LoadSettings or LoadBubbleSettings set controls from stored values; change
    /// handlers check it so loading sends no commands back.
    /// </summary>
    bool loadingSettings;
    readonly FlowLayoutPanel accountBox = new FlowLayoutPanel
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink
    };
    /// <summary>
    /// Only exists while signed in; BuildAccount sets it to null before rebuilding, and background
    /// callbacks check for null before writing to it.
    /// </summary>
    Label accountStatus;
    /// <summary>
    /// Keeps sharing to one background run at a time; ShareInBackground returns while a run is in
    /// progress.
    /// </summary>
    bool sharing;

    /// <summary>
    /// Builds the whole window up front; the pages are filled here, but their stored values load
    /// when each page is shown.
    /// </summary>
    public ManagerForm(List<string> files)
    {
        startupFiles = files;
        Text = "Desktop Pets";
        Icon = Ui.AppIcon;
        Font = Ui.Body;
        BackColor = Ui.Background;
        // With automatic scaling off, sizes come only from Ui.Px, so WinForms does not scale them
        // a second time.
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(Ui.Px(840), Ui.Px(660));
        MinimumSize = new Size(Ui.Px(720), Ui.Px(520));
        AllowDrop = true;

        petSwitch = new ToggleSwitch { AccessibleName = "Pet on the desktop" };
        // Every flip of the header switch, including one from the user, goes through SetPetOn;
        // code that only reflects state uses petSwitch.Set instead.
        petSwitch.CheckedChanged += (s, e) => SetPetOn(petSwitch.Checked);
        var help = Ui.Button("Help", null);
        var helpMenu = HelpMenu();
        help.Click += delegate { helpMenu.Show(help, new Point(0, help.Height + Ui.Px(2))); };
        // statusLabel is created inside the call so the header strip owns it, and Reload keeps its
        // text current.
        header = new HeaderStrip(help, petSwitch, statusLabel = Ui.Label("", Ui.Body, Ui.Subtle));
        header.Zoomies += delegate { Zoomies(); };

        BuildUpdateBanner();
        tabBar = new TabBar();
        petsTab = new TabButton("My Pets");
        libraryTab = new TabButton("Library");
        editTab = new TabButton("Edit Pets");
        bubblesTab = new TabButton("Speech Bubbles");
        settingsTab = new TabButton("Settings");
        // Page numbers are 0 My Pets, 1 Library, 2 Settings, 3 Edit Pets and 4 Speech Bubbles;
        // they do not follow the tab order shown.
        petsTab.Click += delegate { ShowPage(0); };
        libraryTab.Click += delegate { ShowPage(1); };
        settingsTab.Click += delegate { ShowPage(2); };
        editTab.Click += delegate { ShowPage(3); };
        bubblesTab.Click += delegate { ShowPage(4); };
        foreach (var tab in new[] { petsTab, libraryTab, editTab, bubblesTab, settingsTab }) tabBar.Add(tab);

        BuildPetsPage();
        BuildLibraryPage();
        BuildSettingsPage();
        BuildEditPage();
        BuildBubblesPage();
        content.Controls.Add(petsPage);
        content.Controls.Add(libraryPage);
        content.Controls.Add(settingsPage);
        content.Controls.Add(editPage);
        content.Controls.Add(bubblesPage);
        // Docking order matters: the fill panel goes in first, and the top strips added after it
        // stack with the header last and so outermost, followed by the tab bar and then the update
        // banner.
        Controls.Add(content);
        Controls.Add(updateBanner);
        Controls.Add(tabBar);
        Controls.Add(header);
        // The toast is added last and brought to the front so it paints above whichever page is
        // showing; Resize keeps it in place.
        Controls.Add(toast);
        toast.BringToFront();
        Resize += delegate { toast.Place(); };
        // A fresh install with nothing installed opens on the Library instead of an empty My Pets
        // page.
        ShowPage(Pets.InstalledIDs().Count == 0 ? 1 : 0);

        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;

        // Queued paths are taken before the reload, so a package dropped on another launch shows
        // up in the same tick.
        poll.Tick += delegate { TakeForwarded(); Reload(false); };
        sizeDelay.Tick += delegate { sizeDelay.Stop(); Cli("size", ((double)sizeBar.Value / 10).ToString(System.Globalization.CultureInfo.InvariantCulture)); };

        Shown += delegate
        {
            // Drop handlers are hooked only once every page has been built, so all child controls
            // exist and receive them.
            AllowDropOn(this);
            Reload(true);
            poll.Start();
            // "What's new" dialogs would steal the window from a clicked link
            BeginInvoke(new Action(delegate
            {
                // An update link triggers its own check through AddFiles and OpenLink, so the
                // automatic check below is skipped to avoid a second prompt.
                bool gotLink = startupFiles.Any(f => f.StartsWith("desktoppets://update", StringComparison.OrdinalIgnoreCase));
                // A whats-new link shows the changelog itself, so the first-run greeting is
                // skipped for that launch.
                if (!startupFiles.Any(f => f.StartsWith("desktoppets://whats-new", StringComparison.OrdinalIgnoreCase)))
                {
                    GreetOnce();
                }
                if (startupFiles.Count > 0)
                {
                    AddFiles(startupFiles);
                }
                if (!gotLink)
                {
                    CheckForUpdates(false);
                }
                if (SiteAccount.AutoShare)
                {
                    ShareInBackground(false);
                }
                // ShowPage may already have started the fetch when the window opened on the
                // Library; loading again is also guarded by catalogLoading.
                if (catalog == null)
                {
                    LoadLibrary();
                }
            }));
        };

        // Coming back to the window rechecks the disk at once, so changes made elsewhere show
        // without waiting for the poll.
        Activated += delegate { Reload(false); };
    }

    // ---- updates --------------------------------------------------------------

    void GreetOnce()
    {
        // The version is stored before deciding, so each version greets at most once even if the
        // dialog is closed early.
        string seen = Store.Read("app_version_seen");
        Store.Write(AppVersion.Value, "app_version_seen");
        if (seen == AppVersion.Value)
        {
            return;
        }
        // A null record with pets already installed counts as an upgrade from before versions were
        // stored, so it gets the changelog, not the tour.
        if (seen == null && Pets.InstalledIDs().Count == 0)
        {
            // The very first launch: a tour, not a changelog
            ShowGuide();
        }
        else
        {
            ShowWhatsNew();
        }
    }

    void ShowGuide()
    {
        // The library's previews, then up to three installed pets
        var shots = previews.Values.ToList();
        // Up to three installed pets are added after the library previews, so a tour opened before
        // the catalog loads still has pictures.
        foreach (var pet in Pets.InstalledIDs().Take(3))
        {
            shots.Add(Ui.FromPng(Packages.PreviewOfFolder(PetPack.DirectoryFor(pet))));
        }
        // The second argument tells the tour whether any pets are installed; if the user asks for
        // the Library at the end, the window switches to it.
        using (var guide = new GuideForm(shots, Pets.InstalledIDs().Count > 0))
        {
            guide.ShowDialog(this);
            if (guide.WantsLibrary)
            {
                ShowPage(1);
            }
        }
    }

    void ShowWhatsNew()
    {
        // Marked seen up front: reopening a changelog you dismissed would nag
        Store.Write(AppVersion.Value, "app_version_seen");
        // The changelog for the running version is shown as a release without installing, which is
        // what the false argument passes to the dialog.
        var release = new AppRelease { Version = AppVersion.Value };
        release.Notes.AddRange(AppChangelog.Notes(AppVersion.Value));
        using (var dialog = new ReleaseDialog(release, false))
        {
            dialog.ShowDialog(this);
        }
    }

    void CheckForUpdates(bool asked)
    {
        // At most one check runs at a time; a second request while one is running is dropped.
        if (checkingUpdate)
        {
            return;
        }
        // Unasked: only when a check is due or an update is already known
        if (!asked && !AppUpdates.Due && availableUpdate == null && Store.Read("update_available") == null)
        {
            return;
        }
        // The network check runs on a background thread, and its result is applied on the UI
        // thread through BeginInvoke.
        checkingUpdate = true;
        new Thread(delegate ()
        {
            AppRelease release = null;
            string error = null;
            try
            {
                release = AppUpdates.Check();
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            BeginInvoke(new Action(delegate ()
            {
                checkingUpdate = false;
                // The window may have closed during the check; the flag is cleared first, then
                // nothing else is touched.
                if (IsDisposed)
                {
                    return;
                }
                // Only a successful check replaces availableUpdate, so a network failure leaves a
                // known update and its banner in place.
                if (error == null)
                {
                    availableUpdate = release;
                }
                ShowUpdateState();
                // A null release means no newer version or a failed check; the user hears which
                // only when they asked.
                if (release == null)
                {
                    if (asked)
                    {
                        Ui.Info(this, error != null
                            ? "Couldn't check for updates: " + error + "\n\nCheck your connection and try again."
                            : "You're up to date. Desktop Pets 1.4.0 is the newest version.");
                    }
                    return;
                }
                // The key joins the release version with today's date, so an automatic prompt for
                // one release appears at most once a day.
                string seen = release.Version + "|" + DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // A check the user asked for always shows the dialog; an automatic one skips
                // releases marked skipped and ones already prompted today.
                if (asked || (!AppUpdates.IsSkipped(release) && Store.Read("update_prompted") != seen))
                {
                    Store.Write(seen, "update_prompted");
                    ShowUpdate(release);
                }
            }));
        })
        { IsBackground = true }.Start();
    }

    void ShowUpdate(AppRelease release)
    {
        // Installing stops the poll and closes the manager; skipping refreshes the banner, which
        // IsSkipped now hides.
        using (var dialog = new ReleaseDialog(release, true))
        {
            dialog.ShowDialog(this);
            if (dialog.Installing)
            {
                poll.Stop();
                Close();
            }
            else if (dialog.Skipped)
            {
                ShowUpdateState();
            }
        }
    }

    /// <summary>
    /// Builds the banner once; its contents are laid out by hand in Resize, right to left from the
    /// window edge.
    /// </summary>
    void BuildUpdateBanner()
    {
        updateText.AutoSize = false;
        updateText.AutoEllipsis = true;
        updateText.TextAlign = ContentAlignment.MiddleLeft;
        var whatsNew = new LinkLabel
        {
            Text = "What's new",
            AutoSize = true,
            Font = Ui.Body,
            LinkColor = Ui.Accent,
            ActiveLinkColor = Ui.AccentDark,
            LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Color.Transparent
        };
        var install = Ui.Primary("Update Now", null);
        whatsNew.LinkClicked += delegate { if (availableUpdate != null) ShowUpdate(availableUpdate); };
        install.Click += delegate { if (availableUpdate != null) ShowUpdate(availableUpdate); };

        updateBanner.Controls.AddRange(new Control[] { updateText, whatsNew, install });
        updateBanner.Paint += delegate (object s, PaintEventArgs e)
        {
            using (var pen = new Pen(Ui.AccentFaded))
            {
                e.Graphics.DrawLine(pen, 0, updateBanner.Height - 1, updateBanner.Width, updateBanner.Height - 1);
            }
        };
        updateBanner.Resize += delegate
        {
            // The button sits 18 px from the right, the link 16 px left of it, and the text fills
            // what is left but never less than 100 px.
            install.Location = new Point(updateBanner.Width - Ui.Px(18) - install.Width, (updateBanner.Height - install.Height) / 2);
            whatsNew.Location = new Point(install.Left - Ui.Px(16) - whatsNew.Width, (updateBanner.Height - whatsNew.Height) / 2);
            updateText.Bounds = new Rectangle(Ui.Px(20), 0, Math.Max(Ui.Px(100), whatsNew.Left - Ui.Px(32)), updateBanner.Height);
        };
    }

    void ShowUpdateState()
    {
        var release = availableUpdate;
        // The banner shows only for a known release that is not skipped, and the footer version
        // label is updated either way.
        updateBanner.Visible = release != null && !AppUpdates.IsSkipped(release);
        if (release != null)
        {
            // Only the first release note fits on the banner; an empty notes list leaves that part
            // out.
            updateText.Text = string.Format("Update ready. Desktop Pets {0} is waiting.{1}",
                release.Version,
                release.Notes.Count > 0 ? "  New: " + release.Notes[0] : "");
        }
        versionLabel.Text = release == null
            ? "Desktop Pets 1.4.0 · the newest version, naturally"
            : string.Format("Desktop Pets {0} · version {1} is available", AppVersion.Value, release.Version);
    }

    /// <summary>
    /// The help menu is built once in the constructor; it opens the tour, the changelog and a check
    /// the user asked for, plus links opened through Ui.Open.
    /// </summary>
    ContextMenuStrip HelpMenu()
    {
        var menu = new ContextMenuStrip { Font = Ui.Body, ShowImageMargin = false };
        menu.Items.Add("Getting Started Tour", null, delegate { ShowGuide(); });
        menu.Items.Add("Online Guide", null, delegate { Ui.Open("https://zennevel.software/pets/guide/"); });
        menu.Items.Add("What's New in 1.4.0", null, delegate { ShowWhatsNew(); });
        menu.Items.Add("Check for Updates…", null, delegate { CheckForUpdates(true); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Email Support", null, delegate { Ui.Open("mailto:support@zennevel.software?subject=" + Uri.EscapeDataString("Desktop Pets 1.4.0")); });
        menu.Items.Add("Desktop Pets Website", null, delegate { Ui.Open("https://zennevel.software/pets/"); });
        menu.Items.Add("About Desktop Pets", null, delegate
        {
            Ui.Info(this, string.Format("Desktop Pets {0}\nby ZenneVel\n\n{1}pets\nHelp: {2}", AppVersion.Value, "https://zennevel.software/", "support@zennevel.software"));
        });
        return menu;
    }

    void ShowPage(int page)
    {
        // Only visibility and tab selection change here; each page keeps its controls, and the
        // data loads below depending on the page.
        petsPage.Visible = page == 0;
        libraryPage.Visible = page == 1;
        settingsPage.Visible = page == 2;
        editPage.Visible = page == 3;
        bubblesPage.Visible = page == 4;
        petsTab.Selected = page == 0;
        libraryTab.Selected = page == 1;
        settingsTab.Selected = page == 2;
        editTab.Selected = page == 3;
        bubblesTab.Selected = page == 4;
        // The nested conditional picks the tab for the page number, with the bubbles tab as the
        // final case.
        tabBar.Slide(page == 3 ? editTab : page == 2 ? settingsTab : page == 1 ? libraryTab : page == 0 ? petsTab : bubblesTab);
        // The library loads lazily, once; after that, Refresh or the poll rebuilds it.
        if (page == 1 && catalog == null && !catalogLoading)
        {
            LoadLibrary();
        }
        // Settings, Edit Pets and Speech Bubbles reload their stored values on every visit, so
        // changes made from the tray or another launch show.
        if (page == 2)
        {
            LoadSettings();
        }
        if (page == 3)
        {
            LoadEditList();
        }
        if (page == 4)
        {
            LoadBubbleSettings();
        }
        if (page == 3 || page == 4)
        {
            // Edit Pets opens at the top with nothing highlighted; the scroll
            // is the deferred half, or the first click back selects a row.
            ActiveControl = null;
            // Only these two pages scroll back to the top, and the reset waits until layout has
            // run through BeginInvoke.
            var scroller = page == 3 ? editMain : bubblesPage;
            BeginInvoke(new Action(delegate { scroller.AutoScrollPosition = Point.Empty; }));
        }
    }

    static string KindTitle(SpeechKind kind)
    {
        // Looks up the tab name by the kind's position in EditKinds; any kind outside that array
        // gives -1 and an out-of-range index.
        return MomentTabs.Names[Array.IndexOf(EditKinds, kind)];
    }

    static string KindWhen(SpeechKind kind)
    {
        return MomentTabs.Lines[Array.IndexOf(EditKinds, kind)];
    }

    Image Thumb(string id)
    {
        Image image;
        // Returns the cached image, which may be null for a pet whose preview could not be read.
        if (thumbs.TryGetValue(id, out image))
        {
            return image;
        }
        try
        {
            // Any failure reading or decoding the preview is cached as null, and callers draw the
            // pet without a picture.
            image = Ui.FromPng(Packages.PreviewOfFolder(PetPack.DirectoryFor(id)));
        }
        catch (Exception)
        {
            image = null;
        }
        thumbs[id] = image;
        return image;
    }

    // ---- speech bubbles --------------------------------------------------------

    void BuildBubblesPage()
    {
        // Two columns: the settings take the remaining width on the left, and the stage has a
        // fixed 292 px on the right.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            BackColor = Ui.Background,
            Padding = new Padding(Ui.Px(18), Ui.Px(14), Ui.Px(18), Ui.Px(14))
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Px(292)));

        var left = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 1,
            Margin = new Padding(0, 0, Ui.Px(18), 0)
        };
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var title = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, Ui.Px(4)) };
        title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        title.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var heading = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        heading.Controls.Add(Ui.Label("Speech bubbles", Ui.Display(15), Ui.Text));
        heading.Controls.Add(Ui.Label("Your pet talks now and then. Decide how much, when, and how it looks.", Ui.Small, Ui.Subtle));
        // The master switch is stored as "bubbles" and sends "bubbles on" or "bubbles off".
        var on = CheckRow("Bubbles on", "bubbles", true, "bubbles");
        on.Anchor = AnchorStyles.Right;
        title.Controls.Add(heading, 0, 0);
        title.Controls.Add(on, 1, 0);
        left.Controls.Add(title);

        left.Controls.Add(GroupHeading("How chatty", "How much your pet has to say."));
        var chat = GroupCard();
        var chatBody = Stack();
        var often = Ui.Label("How often it talks", Ui.SmallBold, Ui.Text);
        often.Margin = new Padding(0, 0, 0, Ui.Px(4));
        oftenBox.Width = Ui.Px(330);
        oftenBox.Margin = new Padding(0, 0, 0, Ui.Px(2));
        oftenBox.Caption = "How often it talks";
        oftenWords.Margin = new Padding(0, 0, 0, Ui.Px(10));
        // The hint updates at once; the command sends the chosen word, so the third segment sends
        // "bubbles often often".
        oftenBox.Changed += delegate { UpdateOftenWords(); if (!loadingSettings) Cli("bubbles", "often", oftenValues[oftenBox.Selected]); };
        secondsLabel.Margin = new Padding(0, 0, 0, Ui.Px(2));
        secondsBar.Width = Ui.Px(330);
        secondsBar.AccessibleName = "How long a bubble stays on screen";
        secondsBar.Margin = new Padding(0, 0, 0, Ui.Px(8));
        // The label follows the slider straight away, while the command waits for the secondsDelay
        // debounce.
        secondsBar.Changed += delegate { secondsLabel.Text = SecondsText(); if (!loadingSettings) { secondsDelay.Stop(); secondsDelay.Start(); } };
        secondsDelay.Tick += delegate { secondsDelay.Stop(); Cli("bubbles", "seconds", secondsBar.Value.ToString()); };
        // Quiet mode defaults to off and sends "bubbles quiet on" or "off"; UpdatePreviewKinds
        // also empties the preview while it is on.
        var quiet = CheckRow("Quiet mode: AI updates only", "bubbles_quiet", false, "bubbles", "quiet");
        var quietNote = Ui.Label("For meetings, and for when it's being a lot.", Ui.Small, Ui.Subtle);
        quietNote.Margin = new Padding(Ui.Px(26), 0, 0, 0);
        foreach (var row in new Control[] { often, oftenBox, oftenWords, secondsLabel, secondsBar, quiet, quietNote })
        {
            chatBody.Controls.Add(row);
        }
        chat.Controls.Add(chatBody);
        left.Controls.Add(chat);

        left.Controls.Add(GroupHeading("Which moments", "Pick the moments your pet speaks up for."));
        var which = GroupCard();
        which.Padding = new Padding(Ui.Px(14), Ui.Px(4), Ui.Px(14), Ui.Px(4));
        var kindRows = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, BackColor = Ui.Card };
        kindRows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Px(40)));
        kindRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        kindRows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        int rowIndex = 0;
        // Each row is kind, title, description, Store key and command word; a null kind marks the
        // AI updates row, which has no SpeechKind.
        foreach (var kind in new[] {
            new object[] { null, "AI updates", "Glass pill · \"Claude is working\", \"Codex is done\"", "bubbles_ai", "ai" },
            new object[] { SpeechKind.Reply, "Replies", "Pop bubble · when you click, poke or drag it", "bubbles_reply", "reply" },
            new object[] { SpeechKind.Catchphrase, "Catchphrases", "Comic burst · shouted on its big moves", "bubbles_catchphrase", "catchphrase" },
            new object[] { SpeechKind.Thought, "Thoughts", "Thought cloud · drifts up while you're quiet", "bubbles_thought", "thought" },
            new object[] { SpeechKind.Welcome, "Welcome back", "Swing tag · when you return, or it wakes up", "bubbles_welcome", "welcome" }
        })
        {
            // The icon gets the kind as a nullable and a flag that is true only for the AI row.
            var icon = new KindIcon(kind[0] as SpeechKind?, kind[0] == null) { Anchor = AnchorStyles.Left };
            var text = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = Ui.Card, Margin = new Padding(0, Ui.Px(8), 0, Ui.Px(8)) };
            text.Controls.Add(Ui.Label((string)kind[1], Ui.ButtonFont, Ui.Text));
            text.Controls.Add(Ui.Label((string)kind[2], Ui.Small, Ui.Subtle));
            // Every moment defaults to on and sends "bubbles" followed by the row's word, such as
            // "bubbles reply off".
            var box = BubbleCheck((string)kind[3], true, "bubbles", (string)kind[4]);
            box.Anchor = AnchorStyles.Right;
            box.AccessibleName = (string)kind[1];
            kindRows.Controls.Add(icon, 0, rowIndex);
            kindRows.Controls.Add(text, 1, rowIndex);
            kindRows.Controls.Add(box, 2, rowIndex);
            rowIndex++;
        }
        // Lines are drawn at the running total of row heights, so five rows get four lines and the
        // last row has none.
        kindRows.Paint += delegate (object s, PaintEventArgs e)
        {
            // grid line under every row but the last, instead of boxing each one
            using (var pen = new Pen(Ui.Border))
            {
                int y = 0;
                var heights = kindRows.GetRowHeights();
                for (int i = 0; i < heights.Length - 1; i++)
                {
                    y += heights[i];
                    e.Graphics.DrawLine(pen, 0, y, kindRows.Width, y);
                }
            }
        };
        which.Controls.Add(kindRows);
        left.Controls.Add(which);

        left.Controls.Add(GroupHeading("How it looks", "Size and movement."));
        var looks = GroupCard();
        var looksBody = Stack();
        var size = Ui.Label("Bubble size", Ui.SmallBold, Ui.Text);
        size.Margin = new Padding(0, 0, 0, Ui.Px(4));
        bubbleSizeBox.Width = Ui.Px(330);
        bubbleSizeBox.Caption = "Bubble size";
        bubbleSizeBox.Margin = new Padding(0, 0, 0, Ui.Px(10));
        // Changing the size rescales the preview and sends the size word, for example "bubbles
        // size large" for the third segment.
        bubbleSizeBox.Changed += delegate { UpdatePreviewKinds(); if (!loadingSettings) Cli("bubbles", "size", bubbleSizes[bubbleSizeBox.Selected]); };
        var animate = CheckRow("Animate bubbles", "bubbles_animate", true, "bubbles", "animate");
        var animateNote = Ui.Label("Pop-ins, wobbles and swings. Off if you like it calm.", Ui.Small, Ui.Subtle);
        animateNote.Margin = new Padding(Ui.Px(26), 0, 0, 0);
        foreach (var row in new Control[] { size, bubbleSizeBox, animate, animateNote })
        {
            looksBody.Controls.Add(row);
        }
        looks.Controls.Add(looksBody);
        left.Controls.Add(looks);

        var edit = new LinkLabel
        {
            Text = "Change what your pets say in Edit Pets",
            AutoSize = true,
            Font = Ui.Small,
            LinkColor = Ui.Accent,
            ActiveLinkColor = Ui.AccentDark,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(0, Ui.Px(2), 0, 0)
        };
        edit.LinkClicked += delegate { ShowPage(3); };
        left.Controls.Add(edit);

        var right = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, Margin = Padding.Empty };
        right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var stageLabel = Ui.Label("The stage", Ui.Display(12), Ui.Text);
        stageLabel.Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(6));
        preview.Dock = DockStyle.Top;
        preview.Height = Ui.Px(300);
        preview.Margin = new Padding(0, 0, 0, Ui.Px(10));
        var play = new PillButton("Play a sample on my pet", true, delegate { PlaySample(); });
        play.Dock = DockStyle.Top;
        right.Controls.Add(stageLabel);
        right.Controls.Add(preview);
        right.Controls.Add(play);

        grid.Controls.Add(left, 0, 0);
        grid.Controls.Add(right, 1, 0);
        bubblesPage.Controls.Add(grid);
        // The preview animates only while the page is visible; a missing animate check counts as
        // on.
        bubblesPage.VisibleChanged += delegate
        {
            preview.Running = bubblesPage.Visible;
            preview.Animate = !bubbleChecks.ContainsKey("bubbles_animate") || bubbleChecks["bubbles_animate"].Checked;
        };
    }

    AccentCheck BubbleCheck(string setting, bool fallback, params string[] args)
    {
        // The default is kept in Tag for LoadBubbleSettings, which uses it when nothing is stored.
        var check = new AccentCheck { Tag = fallback };
        check.Changed += delegate
        {
            if (loadingSettings)
            {
                return;
            }
            // args holds the command prefix and on or off is added to it, so ("bubbles", "reply")
            // turned off runs "bubbles reply off"; loading changes send nothing.
            Cli(args.Concat(new[] { check.Checked ? "on" : "off" }).ToArray());
            UpdatePreviewKinds();
        };
        // Registered under its setting key, and a later check with the same key replaces the
        // earlier one in the map.
        bubbleChecks[setting] = check;
        return check;
    }

    // ---- edit pets --------------------------------------------------------------

    void BuildEditPage()
    {
        // The 208 px sidebar holds the search box and pet list; its right edge is a hand-drawn 1
        // px border.
        var side = new Panel { Dock = DockStyle.Left, Width = Ui.Px(208), BackColor = Ui.Card, Padding = new Padding(Ui.Px(12), Ui.Px(14), Ui.Px(12), Ui.Px(12)) };
        side.Paint += delegate (object s, PaintEventArgs e)
        {
            using (var pen = new Pen(Ui.Border))
            {
                e.Graphics.DrawLine(pen, side.Width - 1, 0, side.Width - 1, side.Height);
            }
        };
        var sideLabel = Ui.Label("Your pets", Ui.SmallBold, Ui.Subtle);
        sideLabel.Dock = DockStyle.Top;
        sideLabel.AutoSize = false;
        sideLabel.Height = Ui.Px(24);
        var search = new SearchCard("Search", "Search your pets") { Dock = DockStyle.Top };
        editSearch = search.Box;
        // Filtering happens on every keystroke without a delay, since it only filters the
        // installed pets.
        editSearch.TextChanged += delegate { FillEditList(); };
        var sidePad = new Panel { Dock = DockStyle.Top, Height = Ui.Px(8), BackColor = Ui.Card };
        editList.ItemHeight = Ui.Px(50);
        editList.BackColor = Ui.Card;
        editList.AccessibleName = "Your pets";
        editList.DrawItem += DrawPetItem;
        editList.SelectedIndexChanged += delegate
        {
            // Switches pets only for a valid row whose pet differs from editId, so restoring the
            // selection in FillEditList does not reload the same pet.
            if (editList.SelectedIndex >= 0 && editList.SelectedIndex < editShown.Count && editShown[editList.SelectedIndex] != editId)
            {
                ShowEdit(editShown[editList.SelectedIndex]);
            }
            // Highlighting follows editId rather than the list's selection state, so the rows are
            // repainted after every selection change.
            editList.Invalidate();
        };
        side.Controls.Add(editList);
        side.Controls.Add(sidePad);
        side.Controls.Add(search);
        side.Controls.Add(sideLabel);

        var header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, BackColor = Ui.Background };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var petRow = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 0, 0, Ui.Px(12)) };
        petRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        petRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        petRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        editPicture.Size = new Size(Ui.Px(40), Ui.Px(48));
        editPicture.Margin = new Padding(0, 0, Ui.Px(12), 0);
        editPicture.AccessibleRole = AccessibleRole.Graphic;
        editTitle.Font = Ui.Display(15);
        editTitle.ForeColor = Ui.Text;
        editTitle.Margin = new Padding(0, Ui.Px(2), 0, 0);
        editSubtitle.Margin = new Padding(Ui.Px(2), 0, 0, 0);
        var titles = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        titles.Controls.Add(editTitle);
        titles.Controls.Add(editSubtitle);
        // Asks first, then drops every saved line for this pet so it goes back to its built-in
        // lines.
        var reset = Ui.Button("Reset to the pet's own lines", delegate { ConfirmReset(); });
        reset.Anchor = AnchorStyles.Right;
        petRow.Controls.Add(editPicture, 0, 0);
        petRow.Controls.Add(titles, 1, 0);
        petRow.Controls.Add(reset, 2, 0);
        header.Controls.Add(petRow);

        editStage.Dock = DockStyle.Fill;
        editStage.Height = Ui.Px(200);
        editStage.Margin = new Padding(0, 0, 0, Ui.Px(14));
        header.Controls.Add(editStage);

        momentTabs.Dock = DockStyle.Fill;
        momentTabs.Margin = new Padding(0, 0, 0, Ui.Px(6));
        // Changing the tab swaps the visible line column, the caption, the placeholder and the
        // stage line through SelectMoment.
        momentTabs.Changed += delegate { SelectMoment(); };
        header.Controls.Add(momentTabs);
        momentCaption.Margin = new Padding(Ui.Px(2), 0, 0, Ui.Px(10));
        header.Controls.Add(momentCaption);
        foreach (var kind in EditKinds)
        {
            // One hidden column per moment, with only the first moment's column visible at first;
            // all four stay in the header so switching is just visibility.
            var linePanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill, BackColor = Ui.Background, Margin = Padding.Empty, Visible = kind == EditKinds[0] };
            // Every row is stretched to the column's width whenever the column resizes.
            linePanel.Resize += delegate { foreach (Control c in linePanel.Controls) c.Width = linePanel.ClientSize.Width; };
            editLists[kind] = linePanel;
            header.Controls.Add(linePanel);
        }
        speechless.Margin = new Padding(Ui.Px(2), Ui.Px(4), 0, Ui.Px(10));
        speechless.Visible = false;
        header.Controls.Add(speechless);

        var composerCard = new Card { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(Ui.Px(14), Ui.Px(12), Ui.Px(14), Ui.Px(10)), Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(8)) };
        var composerLayout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, BackColor = Ui.Card };
        composerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var addRow = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, BackColor = Ui.Card, Margin = new Padding(0, 0, 0, Ui.Px(8)) };
        addRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        addRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var boxField = new FieldBox("New line") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, Ui.Px(8), 0) };
        composer = boxField.Box;
        // New lines are capped at 60 UTF-16 units, and the meter shows the count as you type.
        composer.MaxLength = 60;
        Ui.Cue(composer, Ideas[0][0]);
        // The meter follows the focused box, so focusing the composer makes it count the composer.
        composer.Enter += delegate { activeBox = composer; UpdateMeter(); };
        // The stage shows what is being typed without the entrance animation; LivePreview ignores
        // it while a pet is loading.
        composer.TextChanged += delegate { UpdateMeter(); LivePreview(editKind, composer.Text, false); };
        // Enter adds the line, and SuppressKeyPress keeps the key from reaching the text box as
        // input.
        composer.KeyDown += delegate(object s, KeyEventArgs ev)
        {
            if (ev.KeyCode == Keys.Return)
            {
                ev.SuppressKeyPress = true;
                AddFromComposer();
            }
        };
        var addButton = Ui.Primary("Add line", delegate { AddFromComposer(); });
        addRow.Controls.Add(boxField, 0, 0);
        addRow.Controls.Add(addButton, 1, 0);
        composerLayout.Controls.Add(addRow);

        var emojiRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Ui.Card, Margin = new Padding(0, 0, 0, Ui.Px(6)) };
        foreach (var entry in EmojiRow)
        {
            // The glyph is copied to a local first so each button's handler keeps its own emoji.
            var glyph = entry[0];
            var button = Ui.Button(glyph, delegate { InsertEmoji(glyph); });
            button.Font = new Font("Segoe UI Emoji", 11);
            button.Size = new Size(Ui.Px(40), Ui.Px(32));
            button.KeepFocus = true;
            button.AccessibleName = "Add a " + entry[1];
            button.Margin = new Padding(0, 0, Ui.Px(6), 0);
            emojiRow.Controls.Add(button);
        }
        composerLayout.Controls.Add(emojiRow);

        var bottomRow = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, BackColor = Ui.Card, Margin = Padding.Empty };
        bottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        meter = new Meter { Margin = new Padding(0, Ui.Px(6), 0, 0) };
        var shuffle = Ui.Button("Shuffle", delegate { ShuffleLine(); });
        shuffle.Glyph = Glyphs.Shuffle;
        var save = Ui.Button("Save", delegate { SaveNow(); });
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Ui.Card, Margin = Padding.Empty };
        shuffle.Margin = new Padding(0, 0, Ui.Px(8), 0);
        actions.Controls.Add(shuffle);
        actions.Controls.Add(save);
        bottomRow.Controls.Add(meter, 0, 0);
        bottomRow.Controls.Add(actions, 2, 0);
        composerLayout.Controls.Add(bottomRow);

        composerCard.Controls.Add(composerLayout);
        header.Controls.Add(composerCard);

        var hints = Ui.Label("Click a line to edit it, clear it to delete it. Your lines survive pet updates.", Ui.Small, Ui.Subtle);
        hints.Margin = new Padding(0, 0, 0, Ui.Px(2));
        header.Controls.Add(hints);
        editSaved.Margin = Padding.Empty;
        header.Controls.Add(editSaved);

        // The scroller keeps the sidebar's margin all the way to its scrollbar;
        // a padded child of it leaves its own strip despite AutoScroll.
        editMain.Controls.Add(header);
        editPage.Controls.Add(editMain);
        editPage.Controls.Add(side);

        // The debounced save writes every moment of the current pet in one go.
        editSaveDelay.Tick += delegate { editSaveDelay.Stop(); SaveEdit(); };
        ideaTimer.Tick += delegate
        {
            // The example is a placeholder: only cycle while it's on screen
            if (composer.TextLength > 0)
            {
                return;
            }
            // Suggestions cycle within the current moment's row and wrap, so index 2 of three goes
            // back to 0.
            var ideas = Ideas[Array.IndexOf(EditKinds, editKind)];
            ideaIndex = (ideaIndex + 1) % ideas.Length;
            Ui.ReCue(composer, ideas[ideaIndex]);
        };
        editPage.VisibleChanged += delegate
        {
            // The stage and the suggestion timer run only while the page is visible; animation
            // follows Anim.Enabled.
            editStage.Running = editPage.Visible;
            ideaTimer.Enabled = editPage.Visible;
            editStage.Animate = Anim.Enabled;
        };
    }

    void DrawPetItem(object sender, DrawItemEventArgs e)
    {
        // Windows can ask to draw an index outside editShown, for example while the list is being
        // refilled, and those calls draw nothing.
        if (e.Index < 0 || e.Index >= editShown.Count)
        {
            return;
        }
        var graphics = e.Graphics;
        Ui.Quality(graphics);
        using (var back = new SolidBrush(Ui.Card))
        {
            graphics.FillRectangle(back, e.Bounds);
        }
        string id = editShown[e.Index];
        // Selection is drawn from editId, not from e.State, so the loaded pet stays highlighted
        // even when the list loses focus.
        bool selected = id == editId;
        var cell = new Rectangle(e.Bounds.X, e.Bounds.Y + Ui.Px(2), e.Bounds.Width - 1, e.Bounds.Height - Ui.Px(4));
        if (selected)
        {
            using (var path = Ui.Rounded(cell, Ui.Px(12)))
            using (var fill = new SolidBrush(Ui.AccentSoft))
            {
                graphics.FillPath(fill, path);
            }
        }
        // A 34 px avatar disc, centered vertically and inset 8 px from the left of the cell.
        var photo = new Rectangle(cell.X + Ui.Px(8), cell.Y + (cell.Height - Ui.Px(34)) / 2, Ui.Px(34), Ui.Px(34));
        using (var avatar = new GraphicsPath())
        {
            avatar.AddEllipse(photo);
            // In high contrast the disc is plain card color; otherwise it gets a vertical gradient
            // wash.
            using (var wash = new LinearGradientBrush(photo, Ui.HC ? Ui.Card : Color.FromArgb(255, 240, 207), Ui.HC ? Ui.Card : Color.FromArgb(206, 238, 230), 90f))
            {
                graphics.FillPath(wash, avatar);
            }
            var image = Thumb(id);
            if (image != null)
            {
                // a gray sticker floating round an avatar disc looks like a mistake
                graphics.SetClip(avatar);
                // The image is clipped to the disc and drawn inside a 3 px inset, with the bottom
                // left open so the pet sits on the disc's edge.
                Ui.DrawFitted(graphics, image, new Rectangle(photo.X + Ui.Px(3), photo.Y + Ui.Px(3), photo.Width - Ui.Px(6), photo.Height - Ui.Px(3)));
                graphics.ResetClip();
            }
            using (var ring = new Pen(selected ? Ui.Accent : Ui.Border, selected ? 2 : 1))
            {
                graphics.DrawEllipse(ring, photo);
            }
        }
        int textLeft = photo.Right + Ui.Px(10);
        // The name is cut with an ellipsis and leaves 22 px on the right for the edited dot.
        TextRenderer.DrawText(graphics, Pets.DisplayName(id), selected ? Ui.ButtonFont : Ui.Body,
            new Rectangle(textLeft, cell.Y, cell.Right - textLeft - Ui.Px(22), cell.Height), selected ? Ui.AccentDeep : Ui.Text,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        // The coral dot marks pets that have lines of their own, as collected in editedPets.
        if (editedPets.Contains(id))
        {
            using (var dot = new SolidBrush(Ui.Coral))
            {
                graphics.FillEllipse(dot, cell.Right - Ui.Px(18), cell.Y + (cell.Height - Ui.Px(8)) / 2, Ui.Px(8), Ui.Px(8));
            }
        }
        // The focus ring is drawn only while the list itself has focus, not whenever the item has
        // the focus state.
        if ((e.State & DrawItemState.Focus) == DrawItemState.Focus && editList.Focused)
        {
            Ui.DrawFocus(graphics, new Rectangle(cell.X + 1, cell.Y + 1, cell.Width - 2, cell.Height - 2), Ui.Px(12));
        }
    }

    void LoadEditList()
    {
        // Pets are sorted by display name, ignoring case, under the current culture.
        editIds = Pets.InstalledIDs().OrderBy(id => Pets.DisplayName(id), StringComparer.CurrentCultureIgnoreCase).ToList();
        // With no pets, the page clears every column and the stage, and editId becomes null so the
        // save and add paths do nothing.
        if (editIds.Count == 0)
        {
            editTitle.Text = "No pets yet";
            editSubtitle.Text = "Get one from the Library first, then come back and teach it things to say.";
            foreach (var linePanel in editLists.Values)
            {
                linePanel.Controls.Clear();
            }
            editId = null;
            editStage.Pet = null;
            editStage.PetId = null;
            editStage.Quiet();
            editPicture.Image = null;
            RefreshCounts();
            UpdateEmpty();
            FillEditList();
            return;
        }
        // Keeps the current pet if it is still installed, otherwise the active pet, otherwise the
        // first in name order.
        string id = editId != null && editIds.Contains(editId) ? editId : (Pets.Resolve(Store.Read("active")) ?? editIds[0]);
        // The active setting can point at a pet that is not in this list, and then the first pet
        // is used instead.
        if (!editIds.Contains(id))
        {
            id = editIds[0];
        }
        ShowEdit(id);
        FillEditList();
    }

    void FillEditList()
    {
        // Matches the search as a substring of the display name, ignoring case; an empty search
        // shows every pet.
        string q = editSearch.Text.Trim();
        editShown = editIds.Where(id => q.Length == 0 || Pets.DisplayName(id).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
        // The edited set is rebuilt for all installed pets, not only the shown ones, so the dots
        // are right after the search clears.
        editedPets.Clear();
        foreach (var id in editIds)
        {
            var custom = PetLines.Custom(id);
            if (custom != null && custom.Count > 0)
            {
                editedPets.Add(id);
            }
        }
        editList.BeginUpdate();
        editList.Items.Clear();
        foreach (var id in editShown)
        {
            // These strings are what the ListBox holds; the drawing comes from editShown, so only
            // the count and order must match.
            editList.Items.Add(Pets.DisplayName(id) + (editedPets.Contains(id) ? " (your lines)" : ""));
        }
        // Restores the highlight if the loaded pet passes the filter; if it is filtered out, no
        // row is selected but the pet stays loaded.
        int at = editShown.IndexOf(editId);
        if (at >= 0)
        {
            editList.SelectedIndex = at;
        }
        editList.EndUpdate();
    }

    /// <summary>
    /// A pet counts as an animal when either metadata file contains the quoted word "animals"; a
    /// missing or unreadable file counts as no.
    /// </summary>
    static bool IsAnimal(string id)
    {
        foreach (var file in new[] { "package.json", ".package" })
        {
            try
            {
                var path = Path.Combine(PetPack.DirectoryFor(id), file);
                if (File.Exists(path) && File.ReadAllText(path).Contains("\"animals\""))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
        }
        return false;
    }

    void ShowEdit(string id)
    {
        // A pending debounced save belongs to the previous pet, so it is written before editId
        // changes.
        if (editSaveDelay.Enabled)
        {
            editSaveDelay.Stop();
            SaveEdit();
        }
        editId = id;
        editAnimal = IsAnimal(id);
        // Set before the rows are rebuilt so their events are ignored, and cleared before the
        // stage and tabs are refreshed.
        editLoading = true;
        var title = Pets.DisplayName(id);
        editTitle.Text = title;
        editSubtitle.Text = "Pick a moment and write what " + title + " says. One line is picked at random each time.";
        editPicture.Image = Thumb(id);
        foreach (var kind in EditKinds)
        {
            var linePanel = editLists[kind];
            linePanel.SuspendLayout();
            // The old rows are listed first and then disposed, since disposing a row removes it
            // from the collection being read.
            foreach (var c in linePanel.Controls.Cast<Control>().ToList())
            {
                c.Dispose();
            }
            // PetLines.For gives the lines in use now, whether the user's own or the built-in ones
            // for this kind and animal flag.
            foreach (string line in PetLines.For(id, kind, editAnimal))
            {
                AddLineRow(kind, line);
            }
            linePanel.ResumeLayout();
        }
        var custom = PetLines.Custom(id);
        editSaved.Text = custom != null && custom.Count > 0 ? "Includes lines you changed." : "";
        editLoading = false;
        editStage.Pet = Thumb(id);
        editStage.PetId = id;
        editStage.Animal = editAnimal;
        editStage.Animate = Anim.Enabled;
        activeBox = null;
        // The freshly loaded lines become the baseline, so no moment tab shows as edited right
        // after switching pets.
        Snapshot();
        RefreshCounts();
        SelectMoment();
    }

    // Remembers the lines on screen, to compare later edits against.
    void Snapshot()
    {
        foreach (var kind in EditKinds)
        {
            // Each moment's lines are copied at this point; RefreshCounts later compares against
            // these copies to mark moments edited since.
            savedLines[kind] = LinesOf(kind);
        }
    }

    void RefreshCounts()
    {
        for (int i = 0; i < EditKinds.Length; i++)
        {
            // Counts only non-empty lines, so a blank row still being typed adds nothing to the
            // tab count.
            var now = LinesOf(EditKinds[i]);
            momentTabs.Counts[i] = now.Count;
            List<string> was;
            // Order matters: lines that are the same but reordered still count as an edit, and a
            // moment with no baseline is never marked.
            momentTabs.Dirty[i] = savedLines.TryGetValue(EditKinds[i], out was) && !now.SequenceEqual(was);
        }
        momentTabs.ShowCounts();
    }

    void SelectMoment()
    {
        // momentTabs.Selected indexes EditKinds, so tab order and array order must match.
        editKind = EditKinds[momentTabs.Selected];
        foreach (var kind in EditKinds)
        {
            editLists[kind].Visible = kind == editKind;
        }
        momentCaption.Text = KindWhen(editKind);
        ideaIndex = 0;
        if (composer != null)
        {
            Ui.ReCue(composer, Ideas[Array.IndexOf(EditKinds, editKind)][0]);
        }
        UpdateEmpty();
        // The stage opens on the first non-empty line, or null when the moment has none.
        string first = editLists[editKind].Controls.OfType<LineRow>().Select(r => r.Value).FirstOrDefault(v => v.Length > 0);
        editStage.Say(editKind, first, true);
        UpdateMeter();
    }

    void UpdateEmpty()
    {
        // Counts every row, blank ones included, unlike LinesOf, so a blank row just added hides
        // the speechless note; with no pet the note is always hidden.
        speechless.Visible = editId != null && !editLists[editKind].Controls.OfType<LineRow>().Any();
        if (editId == null)
        {
            speechless.Visible = false;
        }
    }

    void UpdateMeter()
    {
        if (meter != null)
        {
            // With no active box the meter reads zero.
            meter.Set(activeBox != null ? activeBox.TextLength : 0);
        }
    }

    void LivePreview(SpeechKind kind, string text, bool entrance)
    {
        // Stays quiet while a pet loads and for rows of a moment that is not on screen; text is
        // trimmed and null becomes empty.
        if (editLoading || kind != editKind)
        {
            return;
        }
        editStage.Say(kind, (text ?? "").Trim(), entrance);
    }

    LineRow AddLineRow(SpeechKind kind, string text)
    {
        var linePanel = editLists[kind];
        // Rows start at least 120 px wide and later follow the column through its Resize handler.
        var row = new LineRow(text) { Width = Math.Max(Ui.Px(120), linePanel.ClientSize.Width) };
        // Typing restarts the save debounce and updates the tab counts, meter and stage right
        // away; the save itself waits.
        row.TextEdited += delegate
        {
            if (editLoading) return;
            editSaveDelay.Stop();
            editSaveDelay.Start();
            RefreshCounts();
            UpdateMeter();
            LivePreview(kind, row.Value, false);
        };
        row.Box.Enter += delegate
        {
            activeBox = row.Box;
            UpdateMeter();
            LivePreview(kind, row.Value, false);
        };
        // Leaving an emptied row deletes it, and the save is written at once instead of waiting
        // for the debounce.
        row.Finished += delegate
        {
            if (editLoading) return;
            if (row.Value.Length == 0)
            {
                row.Dispose();
            }
            editSaveDelay.Stop();
            SaveEdit();
            UpdateEmpty();
        };
        // Submitting an empty row sends focus to the composer; otherwise focus moves to the next
        // row, and a blank row is made when this was the last.
        row.Submitted += delegate
        {
            if (editLoading) return;
            editSaveDelay.Stop();
            SaveEdit();
            if (row.Value.Length == 0)
            {
                composer.Focus();
                return;
            }
            var all = linePanel.Controls.OfType<LineRow>().ToList();
            int at = all.IndexOf(row);
            LineRow next = at >= 0 && at + 1 < all.Count ? all[at + 1] : null;
            if (next == null)
            {
                // The new blank row is not saved, because LinesOf skips empty lines until text is
                // typed.
                next = AddLineRow(kind, "");
                UpdateEmpty();
            }
            next.FocusText();
        };
        // Focus moves to the previous row, or to the composer for the first row, before this row
        // is disposed so focus never lands on a dead control.
        row.RemoveMe += delegate
        {
            if (editLoading) return;
            var all = linePanel.Controls.OfType<LineRow>().ToList();
            int at = all.IndexOf(row);
            LineRow prev = at > 0 ? all[at - 1] : null;
            if (prev != null)
            {
                prev.FocusText();
            }
            else
            {
                composer.Focus();
            }
            row.Dispose();
            editSaveDelay.Stop();
            SaveEdit();
            UpdateEmpty();
        };
        // Plays the row's line on the stage with its entrance; empty rows say nothing.
        row.SayIt += delegate
        {
            if (row.Value.Length > 0)
            {
                editStage.Say(kind, row.Value, true);
            }
        };
        linePanel.Controls.Add(row);
        return row;
    }

    List<string> LinesOf(SpeechKind kind)
    {
        // Lines come in row order with empty values dropped, so rows "Hi", "" and "Yo" give ["Hi",
        // "Yo"].
        return editLists[kind].Controls.OfType<LineRow>().Select(r => r.Value).Where(l => l.Length > 0).ToList();
    }

    void AddFromComposer()
    {
        // Text is trimmed before adding, so a line of spaces counts as empty and only refocuses
        // the composer.
        string text = composer.Text.Trim();
        if (editId == null)
        {
            Toast("Get a pet from the Library first. Then it'll have something to say.");
            return;
        }
        if (text.Length == 0)
        {
            composer.Focus();
            return;
        }
        // The line is added to the current moment and saved right away, and the stage plays it
        // with its entrance.
        AddLineRow(editKind, text);
        composer.Clear();
        editSaveDelay.Stop();
        SaveEdit();
        editStage.Say(editKind, text, true);
        UpdateEmpty();
        composer.Focus();
    }

    void InsertEmoji(string emoji)
    {
        // Emoji go to whichever box was last focused, or the composer; a disposed box, such as a
        // deleted row, is ignored.
        var box = activeBox ?? composer;
        if (box == null || box.IsDisposed)
        {
            return;
        }
        // MaxLength is in UTF-16 units, so one astral-plane emoji eats two.
        if (box.TextLength - box.SelectionLength + emoji.Length > box.MaxLength)
        {
            return;
        }
        box.SelectedText = emoji;
        box.Focus();
    }

    /// <summary>
    /// The line shown by the last shuffle, kept so the next one avoids repeating it when there is a
    /// choice.
    /// </summary>
    string lastShuffled;

    void ShuffleLine()
    {
        var lines = LinesOf(editKind);
        if (lines.Count == 0)
        {
            Toast("Nothing to shuffle yet. Add a line first.");
            return;
        }
        // With more than one line, the last shuffled line is left out; if every line equals it,
        // being duplicates, the pool falls back to all lines.
        var pool = lines.Count > 1 ? lines.Where(l => l != lastShuffled).ToList() : lines;
        if (pool.Count == 0)
        {
            pool = lines;
        }
        lastShuffled = pool[dice.Next(pool.Count)];
        editStage.Say(editKind, lastShuffled, true);
    }

    /// <summary>
    /// The Save button writes at once and cancels the debounce, then confirms with a toast; it does
    /// nothing with no pet.
    /// </summary>
    void SaveNow()
    {
        if (editId == null)
        {
            return;
        }
        editSaveDelay.Stop();
        SaveEdit();
        Toast("Saved. " + Pets.DisplayName(editId) + " will use these lines.");
    }

    void SaveEdit()
    {
        // Does nothing with no pet or during a load, so the row rebuild in ShowEdit cannot write
        // half-built lines.
        if (editId == null || editLoading)
        {
            return;
        }
        try
        {
            foreach (var kind in EditKinds)
            {
                var lines = LinesOf(kind);
                // A moment whose lines match the built-in ones exactly, in order, is saved as
                // null, so it keeps following the pet's own lines after updates.
                var built = PetLines.Default(editId, kind, editAnimal);
                PetLines.Save(editId, kind, lines.SequenceEqual(built) ? null : lines);
            }
            // The edited dot and status text come from what PetLines reports after saving, not
            // from the lines just written.
            var custom = PetLines.Custom(editId);
            editSaved.Text = custom != null && custom.Count > 0 ? "Saved. Your pet uses these now." : "Using the built-in lines.";
            if (custom != null && custom.Count > 0)
            {
                editedPets.Add(editId);
            }
            else
            {
                editedPets.Remove(editId);
            }
            editList.Invalidate();
            // After a save the new lines become the baseline, so the tabs lose their edited marks.
            Snapshot();
            RefreshCounts();
        }
        catch (Exception e)
        {
            Ui.Error(this, "Couldn't save the lines: " + e.Message);
        }
    }

    void ConfirmReset()
    {
        if (editId == null)
        {
            return;
        }
        string name = Pets.DisplayName(editId);
        if (!Ui.Ask(this, "Bring back " + name + "'s original lines? Yours will be gone."))
        {
            return;
        }
        ResetEdit();
        Toast("Back to " + name + "'s original lines.");
    }

    void ResetEdit()
    {
        if (editId == null)
        {
            return;
        }
        // The pending save is cancelled first; otherwise ShowEdit would flush it and write the old
        // custom lines back over the reset.
        editSaveDelay.Stop();
        foreach (var kind in EditKinds)
        {
            // Null for every moment removes all custom lines, and ShowEdit then reloads the
            // built-in ones.
            PetLines.Save(editId, kind, null);
        }
        ShowEdit(editId);
        editedPets.Remove(editId);
        editList.Invalidate();
        editSaved.Text = "Back to the built-in lines.";
    }

    void UpdateOftenWords()
    {
        // The index is clamped to 0 through 2, so an unset or out-of-range selection still shows a
        // hint.
        int at = Math.Max(0, Math.Min(2, oftenBox.Selected));
        oftenWords.Text = oftenWordsText[at];
    }

    string SecondsText()
    {
        int v = secondsBar.Value;
        // 2 to 3 seconds reads as a quick glance, 4 to 5 as long enough to read, and 6 to 8 as
        // taking its time; 5 gives "Stays on screen · 5 seconds · long enough to read".
        string note = v <= 3 ? "a quick glance" : v <= 5 ? "long enough to read" : "takes its time";
        return "Stays on screen · " + v + " seconds · " + note;
    }

    Control GroupHeading(string title, string hint)
    {
        var heading = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(6)), BackColor = Ui.Background };
        heading.Controls.Add(Ui.Label(title, Ui.Display(12), Ui.Text));
        heading.Controls.Add(Ui.Label(hint, Ui.Small, Ui.Subtle));
        return heading;
    }

    static Card GroupCard()
    {
        return new Card { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(Ui.Px(14), Ui.Px(10), Ui.Px(14), Ui.Px(10)), Margin = new Padding(0, 0, 0, Ui.Px(12)) };
    }

    static FlowLayoutPanel Stack()
    {
        return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Ui.Card, Dock = DockStyle.Fill };
    }

    void LoadBubbleSettings()
    {
        // Handlers stay silent while the stored values are written into the controls; finally
        // clears the flag even if loading throws.
        loadingSettings = true;
        try
        {
            var s = PetSettings.Load();
            foreach (var entry in bubbleChecks)
            {
                string v = Store.Read(entry.Key);
                bool fallback = (bool)entry.Value.Tag;
                // With default on, anything but "0" means on; with default off, only "1" means on;
                // nothing stored means the default.
                entry.Value.Checked = v == null ? fallback : (fallback ? v != "0" : v == "1");
            }
            // Unknown stored words give index -1, which is clamped to the first segment.
            oftenBox.Selected = Math.Max(0, Array.IndexOf(oftenValues, s.BubblesOften));
            bubbleSizeBox.Selected = Math.Max(0, Array.IndexOf(bubbleSizes, s.BubblesSize));
            // The stored seconds are rounded and clamped into the slider's 2 to 8 range.
            secondsBar.Value = Math.Max(secondsBar.Minimum, Math.Min(secondsBar.Maximum, (int)Math.Round(s.BubblesSeconds)));
            secondsLabel.Text = SecondsText();
            UpdateOftenWords();
        }
        finally
        {
            loadingSettings = false;
        }
        // The stage previews the active pet, if any, with its thumbnail and animal flag.
        string active = Pets.Resolve(Store.Read("active"));
        preview.Pet = active != null ? Thumb(active) : null;
        preview.PetId = active;
        preview.Animal = active != null && IsAnimal(active);
        UpdatePreviewKinds();
    }

    void UpdatePreviewKinds()
    {
        var kinds = new List<SpeechKind>();
        bool bubblesOn = bubbleChecks.ContainsKey("bubbles") && bubbleChecks["bubbles"].Checked;
        bool quiet = bubbleChecks.ContainsKey("bubbles_quiet") && bubbleChecks["bubbles_quiet"].Checked;
        // With bubbles off or quiet mode on, the preview gets no kinds at all; otherwise only the
        // moments that are checked.
        if (bubblesOn && !quiet)
        {
            foreach (var pair in new[] { new KeyValuePair<string, SpeechKind>("bubbles_reply", SpeechKind.Reply), new KeyValuePair<string, SpeechKind>("bubbles_thought", SpeechKind.Thought), new KeyValuePair<string, SpeechKind>("bubbles_catchphrase", SpeechKind.Catchphrase), new KeyValuePair<string, SpeechKind>("bubbles_welcome", SpeechKind.Welcome) })
            {
                if (bubbleChecks.ContainsKey(pair.Key) && bubbleChecks[pair.Key].Checked)
                {
                    kinds.Add(pair.Value);
                }
            }
        }
        preview.Kinds = kinds;
        // Size index 0 gives 0.85, index 2 gives 1.2 and anything else gives 1.0.
        preview.BubbleScale = bubbleSizeBox.Selected == 0 ? 0.85 : bubbleSizeBox.Selected == 2 ? 1.2 : 1.0;
        preview.Animate = !bubbleChecks.ContainsKey("bubbles_animate") || bubbleChecks["bubbles_animate"].Checked;
    }

    void PlaySample()
    {
        // Moves the stage to its next kind and line; when no kind is enabled there is nothing to
        // play.
        var kind = preview.Next();
        if (kind == null)
        {
            return;
        }
        // The sample goes to the real pet only while its process is running, using the kind's key
        // and the line on the stage.
        if (global::Cli.Running())
        {
            Setup.RunCli("say", PetLines.Key(kind.Value), preview.Line);
        }
    }

    // ---- forwarding --------------------------------------------------------------
    // A second launch (another shortcut, a dragged file, the update link) queues
    // its paths here and raises the window that is already open.

    const int SW_RESTORE = 9;

    /// <summary>
    /// Win32 calls used by a second launch to find the open manager by its window title and bring
    /// it forward.
    /// </summary>
    [DllImport("user32.dll")]
    static extern IntPtr FindWindow(string cls, string title);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hwnd, int cmd);

    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr hwnd);

    /// <summary>
    /// Queue file shared between launches; each request is appended as lines, and the open window's
    /// poll reads it and deletes it.
    /// </summary>
    static string ForwardFile { get { return Path.Combine(Store.PetDir, "app_request"); } }

    public static void Forward(List<string> items)
    {
        // Items are appended, not overwritten, so requests from several launches before the next
        // poll are all kept.
        if (items.Count > 0)
        {
            Directory.CreateDirectory(Store.PetDir);
            File.AppendAllText(ForwardFile, string.Join("\n", items) + "\n", Encoding.UTF8);
        }
        // Finds the window by the title the constructor sets; with no manager open, the queued
        // items wait in the file.
        var open = FindWindow(null, "Desktop Pets");
        if (open == IntPtr.Zero)
        {
            return;
        }
        if (IsIconic(open)) ShowWindow(open, SW_RESTORE);   // restore a minimised window
        SetForegroundWindow(open);
    }

    void TakeForwarded()
    {
        string text;
        try
        {
            // A missing file, or one that cannot be read or deleted yet, is left for the next poll
            // tick.
            if (!File.Exists(ForwardFile))
            {
                return;
            }
            text = File.ReadAllText(ForwardFile);
            File.Delete(ForwardFile);
        }
        catch (Exception)
        {
            return;
        }
        // One item per line, trimmed, with blank lines skipped; then handled just like paths given
        // at startup.
        var items = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (items.Count > 0)
        {
            AddFiles(items);
        }
    }

    void Toast(string text)
    {
        // Background callbacks can arrive after the window has closed, so toasts are dropped then.
        if (IsDisposed) return;
        toast.Pop(text);
    }

    void Zoomies()
    {
        Toast("Zoomies!");
        if (!Anim.Enabled) return;   // reduced motion: the gratitude, not the fireworks
        // The jump plays only when the pet is running and switched on, on a background thread so
        // the window does not wait for the command.
        if (global::Cli.Running() && Store.Read("enabled") != "0")
        {
            new Thread(delegate ()
            {
                try { Setup.RunCli("play", "jump"); } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }
        try
        {
            // Confetti covers the window's client area in screen coordinates; any failure to show
            // it is ignored.
            var burst = new PawConfetti(RectangleToScreen(ClientRectangle));
            burst.Show(this);
        }
        catch (Exception) { }
    }

    void BuildPetsPage()
    {
        list.Padding = new Padding(Ui.Px(16), Ui.Px(8), Ui.Px(16), Ui.Px(16));
        // Rows are refitted whenever the column resizes.
        list.Resize += delegate { FitRows(list); };
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = Ui.Px(60),
            BackColor = Ui.Card,
            Padding = new Padding(Ui.Px(14), Ui.Px(12), Ui.Px(14), 0),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        bar.Paint += delegate (object s, PaintEventArgs e)
        {
            using (var pen = new Pen(Ui.Border))
            {
                e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0);
            }
        };
        // The bottom bar offers three actions; the label at the end tells about dropping packages.
        var library = Ui.Primary("Get More Pets", delegate { ShowPage(1); });
        var fromSheet = Ui.Button("New Pet from Sprite Sheet…", delegate { NewPetFromSheet(null); });
        var add = Ui.Button("Add Package…", delegate { ChooseFiles(); });
        foreach (var f in new[] { library, fromSheet, add })
        {
            f.Margin = new Padding(0, 0, Ui.Px(8), 0);
            bar.Controls.Add(f);
        }
        var drop = Ui.Label("or drop .petpkg files here", Ui.Small, Ui.Subtle);
        drop.Margin = new Padding(Ui.Px(6), Ui.Px(9), 0, 0);
        bar.Controls.Add(drop);
        petsPage.Controls.Add(list);
        petsPage.Controls.Add(bar);
    }

    // ---- my pets -------------------------------------------------------------

    void Reload(bool force)
    {
        // Skipped while an action runs, since that action forces its own reload when it finishes.
        if (busy) return;
        // The pet counts as on only when its process runs and the enabled setting is not "0".
        bool on = global::Cli.Running() && Store.Read("enabled") != "0";
        string active = Pets.Resolve(Store.Read("active"));
        petSwitch.Set(on);
        statusLabel.Text = active == null
            ? "No pet yet. Get one from the Library."
            : (on ? Pets.DisplayName(active) + " is out on your desktop."
                  : Pets.DisplayName(active) + " is napping. Switch the pet on to wake them.");

        // The signature starts with the active id, then each package file's name, size and write
        // time in sorted order.
        var sig = new StringBuilder(active ?? "");
        try
        {
            if (Directory.Exists(Packages.Dir))
            {
                foreach (var f in Directory.GetFiles(Packages.Dir).OrderBy(f => f))
                {
                    var info = new FileInfo(f);
                    sig.Append('|').Append(info.Name).Append(info.Length).Append(info.LastWriteTimeUtc.Ticks);
                }
            }
            foreach (var id in Pets.InstalledIDs())
            {
                var info = new FileInfo(Path.Combine(PetPack.DirectoryFor(id), ".package"));
                sig.Append('#').Append(id).Append(info.Exists ? info.LastWriteTimeUtc.Ticks : 0L);
            }
        }
        catch (Exception) { }
        sig.Append(on ? "|on" : "|off");
        if (!force && sig.ToString() == signature) return;
        signature = sig.ToString();
        BuildList(active, on);
        // The library shows installed state on its tiles, so it is rebuilt too once the catalog
        // exists.
        if (catalog != null) BuildLibrary();   // installed-state changed
    }

    void BuildList(string active, bool on)
    {
        var packages = Packages.List();
        var ids = Pets.InstalledIDs();
        var items = new List<Control>();
        // Anything installed that no package owns: made here, or a package
        // file that was deleted afterwards.
        var own = ids.Where(id => !packages.Any(p => p.Id == id && Packages.Marker(id) != null)).ToList();
        // The empty state appears only when there are neither packages nor own pets.
        if (packages.Count == 0 && own.Count == 0)
        {
            items.Add(EmptyState());
        }
        else
        {
            items.Add(SectionLabel("Your crew", "Switch a pet on to keep it, and press Use to send it to your desktop. Find more in the Library."));
            foreach (var p in packages)
            {
                items.Add(PackageRow(p, active, on));
            }
        }
        if (own.Count > 0)
        {
            items.Add(SectionLabel("Made by you", "Pets you drew or imported. Make a package to share one with friends."));
            foreach (var id in own)
            {
                items.Add(OwnPetRow(id, active, on));
            }
        }
        list.SuspendLayout();
        // The old rows are disposed after the clear, and the new rows are refitted before layout
        // resumes.
        var old = list.Controls.Cast<Control>().ToList();
        list.Controls.Clear();
        foreach (var c in old) c.Dispose();
        list.Controls.AddRange(items.ToArray());
        FitRows(list);
        list.ResumeLayout();
        // New rows need drop handlers too, so dropping a file on a card still adds it.
        AllowDropOn(list);
    }

    static void FitRows(FlowLayoutPanel panel)
    {
        // Space for the vertical scrollbar is always held back, so rows do not jump when it
        // appears; the width is never below 300 px.
        int width = panel.ClientSize.Width - panel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
        foreach (Control c in panel.Controls)
        {
            c.Width = Math.Max(Ui.Px(300), width);
        }
    }

    Control EmptyState()
    {
        var panel = new Panel { Height = Ui.Px(280), BackColor = Ui.Background, Margin = new Padding(0, Ui.Px(16), 0, 0) };
        panel.AccessibleRole = AccessibleRole.Grouping;
        panel.AccessibleName = "No pets yet";
        double since = 0;
        panel.Paint += delegate (object s, PaintEventArgs e)
        {
            var g = e.Graphics;
            Ui.Quality(g);
            // The card, sleeping pet and two lines of text are painted; the Browse button is a
            // real control centered 226 px down.
            Ui.PaintCard(g, new Rectangle(0, 0, panel.Width, panel.Height), Ui.Px(16));
            SleepingPet(g, panel.Width / 2, Ui.Px(96), since);
            TextRenderer.DrawText(g, "No pets yet. That's fixable.", Ui.Title, new Rectangle(0, Ui.Px(150), panel.Width, Ui.Px(34)),
                Ui.Text, TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, "Your crew lives here. Pick one from the Library; it takes one click.", Ui.Body, new Rectangle(0, Ui.Px(188), panel.Width, Ui.Px(24)),
                Ui.Subtle, TextFormatFlags.HorizontalCenter);
        };
        var browse = Ui.Primary("Browse the Library", delegate { ShowPage(1); });
        panel.Controls.Add(browse);
        panel.Resize += delegate
        {
            browse.Location = new Point((panel.Width - browse.Width) / 2, Ui.Px(226));
            panel.Invalidate();
        };
        return panel;
    }

    // A pet curled up asleep, with drifting z's. Drawn round, like all the art.
    static void SleepingPet(Graphics g, int cx, int cy, double now)
    {
        // curl runs from 0 to 1 as a sine of time, and is held at 0.5 with reduced motion; the
        // body grows up to 3 px taller.
        double curl = Anim.Enabled ? (Math.Sin(now * 2) + 1) / 2 : 0.5;   // slow, one breath every ~3 s
        float w = Ui.Px(104), h = Ui.Px(70) + (float)(curl * Ui.Px(3));
        var body = new RectangleF(cx - w / 2, cy - h / 2 + Ui.Px(8), w, h);
        using (var body_fill = new SolidBrush(Ui.Mix(Ui.Accent, Color.White, 0.2)))
        {
            // pointed ears behind the back of the head
            g.FillPolygon(body_fill, new PointF[] { new PointF(body.X + w * 0.12f, body.Y + h * 0.28f), new PointF(body.X + w * 0.16f, body.Y - Ui.Px(12)), new PointF(body.X + w * 0.36f, body.Y + h * 0.1f) });
            g.FillPolygon(body_fill, new PointF[] { new PointF(body.Right - w * 0.12f, body.Y + h * 0.28f), new PointF(body.Right - w * 0.16f, body.Y - Ui.Px(12)), new PointF(body.Right - w * 0.36f, body.Y + h * 0.1f) });
        }
        using (var outline = Ui.Round(body, h / 2))
        using (var fill = new SolidBrush(Ui.Mix(Ui.Accent, Color.White, 0.2)))
        using (var ring = new Pen(Ui.Accent, Ui.Px(2)))
        {
            g.FillPath(fill, outline);
            g.DrawPath(ring, outline);
        }
        using (var blush = new SolidBrush(Color.FromArgb(150, Ui.Coral)))
        {
            g.FillEllipse(blush, body.X + w * 0.14f, body.Y + h * 0.56f, w * 0.14f, h * 0.2f);
            g.FillEllipse(blush, body.Right - w * 0.28f, body.Y + h * 0.56f, w * 0.14f, h * 0.2f);
        }
        using (var eye = new Pen(Ui.Ink, Ui.Px(2.2)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // closed arcs for eyes
            g.DrawArc(eye, body.X + w * 0.24f, body.Y + h * 0.36f, w * 0.18f, h * 0.2f, 20, 140);
            g.DrawArc(eye, body.Right - w * 0.42f, body.Y + h * 0.36f, w * 0.18f, h * 0.2f, 20, 140);
        }
        // Three z's each rise over two time units, a third of a cycle apart, drifting right and
        // fading as they climb.
        for (int z = 0; z < 3; z++)
        {
            // rise is the fraction of the climb: at now 0 the z's sit at 0, 1/3 and 2/3, and
            // opacity is 255 × (1 − rise), so 1/3 gives 170.
            double rise = ((now * 0.5 + z / 3.0) % 1.0);
            var pos = new PointF((float)(cx + w * 0.5 + rise * Ui.Px(26) + z * Ui.Px(3)), (float)(cy - Ui.Px(8) - rise * Ui.Px(44)));
            int size = Ui.Px(10 + z * 3);
            using (var font = new Font(Ui.DisplayFamily, size, GraphicsUnit.Pixel))
            using (var ink = new SolidBrush(Color.FromArgb((int)(255 * (1 - rise)), Ui.HC ? SystemColors.WindowText : Color.FromArgb(214, 150, 20))))
            {
                g.DrawString("z", font, ink, pos.X, pos.Y);
            }
        }
    }

    Control SectionLabel(string title, string hint)
    {
        var panel = new Panel { Height = Ui.Px(54), BackColor = Ui.Background, Margin = new Padding(0, Ui.Px(8), 0, 0) };
        var label = Ui.Label(title, Ui.Display(12.5f), Ui.Text);
        label.Location = new Point(Ui.Px(2), Ui.Px(6));
        var note = Ui.Label(hint, Ui.Small, Ui.Subtle);
        note.Location = new Point(Ui.Px(2), Ui.Px(32));
        panel.Controls.AddRange(new Control[] { label, note });
        return panel;
    }

    Control PackageRow(PetPackage p, string active, bool on)
    {
        // A package with an error is never treated as enabled, and only enabled packages can show
        // an update.
        bool enabled = p.Error == null && Packages.IsEnabled(p);
        bool update = enabled && Packages.HasUpdate(p);
        string description = p.Error != null ? "Can't use this package: " + p.Error
            : "v" + p.Version + (string.IsNullOrEmpty(p.Author) ? "" : " · by " + p.Author)
            + (string.IsNullOrEmpty(p.Description) ? "" : "\n" + p.Description);
        var card = new CrewCard(Ui.FromPng(p.PreviewPng), p.Name, description, p.Error != null);
        // Only one badge shows: update first, then live on the desktop, then napping for the
        // active pet while switched off.
        if (update)
        {
            card.Badge("Update ready", Ui.Accent);
        }
        else if (enabled && p.Id == active && on)
        {
            card.Live("On your desktop now");
        }
        else if (enabled && p.Id == active)
        {
            card.Badge("Napping", Ui.Subtle);
        }
        var toggle = new ToggleSwitch { Enabled = p.Error == null, AccessibleName = "Keep " + p.Name };
        toggle.Set(enabled);
        // Flipping the toggle runs inside Act, so errors become a dialog and the list reloads
        // afterwards.
        toggle.CheckedChanged += delegate
        {
            Act(delegate
            {
                if (toggle.Checked)
                {
                    EnablePackage(p);
                }
                else
                {
                    Packages.Disable(p.Id);
                }
            });
        };
        card.Caption("Keep");
        card.AddTop(toggle);
        var remove = Ui.Button("Remove", delegate
        {
            Act(delegate
            {
                // Library packages can be fetched again, so the message differs; other packages
                // lose their only copy.
                string extra = SiteAccount.IsLibraryPackage(p.Sha) ? "You can adopt them again from the Library."
                    : "The package file goes too, so make a copy first if you want them back.";
                if (!Ui.Ask(this, string.Format("Remove {0}? {1}", p.Name, extra))) return;
                // An enabled package is disabled before its file is deleted.
                if (enabled) Packages.Disable(p.Id);
                File.Delete(p.FilePath);
                Toast(p.Name + " has left the crew.");
            });
        });
        remove.Quiet = true;
        remove.AccessibleName = "Remove " + p.Name;
        card.AddBottom(remove);
        if (update)
        {
            card.AddBottom(Ui.Primary("Update", delegate
            {
                Act(delegate
                {
                    // Re-enables from the updated package, then calls Sprites.Forget for the pet
                    // id.
                    Packages.Enable(p, false, true);
                    Sprites.Forget(p.Id);
                    Toast("Update ready. " + p.Name + " learned a new trick.");
                });
            }));
        }
        else if (enabled && p.Id != active)
        {
            card.AddBottom(Ui.Primary("Use", delegate
            {
                Act(delegate
                {
                    Use(p.Id);
                    Toast(p.Name + " is on your desktop. Say hi.");
                });
            }));
        }
        var menu = new ContextMenuStrip();
        // On systems with '/' as separator the packages folder opens; on Windows, Explorer selects
        // the package file.
        menu.Items.Add("Show in Folder", null, delegate { if (Path.DirectorySeparatorChar == '/') OpenFolder(Packages.Dir); else Process.Start("explorer.exe", "/select,\"" + p.FilePath + "\""); });
        if (enabled)
        {
            menu.Items.Add("Play an Animation…", null, delegate { Act(delegate { PlayRandom(p.Id); }); });
        }
        card.AddMenu(menu);
        return card;
    }

    Control OwnPetRow(string id, string active, bool on)
    {
        string dir = PetPack.DirectoryFor(id);
        // A marker with no owning package means the package file was removed after installing,
        // which changes the description.
        bool left = Packages.Marker(id) != null;
        string name = Pets.DisplayName(id);
        var card = new CrewCard(Ui.FromPng(Packages.PreviewOfFolder(dir)), name, left ? "From a package that is no longer in your packages folder" : "Your own pet. Not a package yet.", false);
        if (id == active && on)
        {
            card.Live("On your desktop now");
        }
        else if (id == active)
        {
            card.Badge("Napping", Ui.Subtle);
        }
        var remove = Ui.Button("Remove", delegate
        {
            Act(delegate
            {
                // Own pets have no package to restore from, so deletion asks first with a stronger
                // warning.
                if (Ui.Ask(this, string.Format("Delete {0}? Nobody can bring them back, unless you make a package first.", name)))
                {
                    Packages.RemovePet(id);
                    Toast(name + " has left the crew.");
                }
            });
        });
        remove.Quiet = true;
        remove.AccessibleName = "Remove " + name;
        card.AddBottom(remove);
        // Make Package runs outside Act, since it opens its own dialog and calls Act itself.
        card.AddBottom(Ui.Button("Make Package…", delegate { MakePackage(id); }));
        if (id != active)
        {
            card.AddBottom(Ui.Primary("Use", delegate
            {
                Act(delegate
                {
                    Use(id);
                    Toast(name + " is on your desktop. Say hi.");
                });
            }));
        }
        var menu = new ContextMenuStrip();
        menu.Items.Add("Show in Folder", null, delegate { OpenFolder(dir); });
        card.AddMenu(menu);
        return card;
    }

    void Act(Action action)
    {
        // busy blocks poll reloads while the action runs; the wait cursor shows until it ends.
        busy = true;
        Cursor = Cursors.WaitCursor;
        try
        {
            action();
        }
        catch (Exception e)
        {
            // Any exception from the action becomes an error dialog instead of escaping the event
            // handler.
            Ui.Error(this, e.Message);
        }
        finally
        {
            Cursor = Cursors.Default;
            busy = false;
        }
        // The forced reload waits for the current handler to return, because rebuilding disposes
        // the card whose button raised it.
        BeginInvoke(new Action(() => Reload(true)));
    }

    // ---- pet library --------------------------------------------------------------

    bool EnablePackage(PetPackage p)
    {
        try
        {
            // A conflict means a pet with this id exists but did not come from a package;
            // replacing it needs the user's yes.
            Packages.Enable(p, false, true);
        }
        catch (PackageConflict)
        {
            if (!Ui.Ask(this, string.Format("You already have a pet called “{0}” that is not from a package.\n\nReplace it with the package?", p.Id)))
            {
                return false;
            }
            Packages.Enable(p, true, true);
        }
        // The start-when-ready flag is read once and cleared, and then the pet is switched on
        // after the current handler returns.
        if (Store.Read("start_when_ready") == "1")
        {
            Store.Clear("start_when_ready");
            BeginInvoke(new Action(() => SetPetOn(true)));
        }
        return true;
    }

    void BuildLibraryPage()
    {
        libraryList.Padding = new Padding(Ui.Px(16), Ui.Px(4), Ui.Px(4), Ui.Px(16));
        // Tiles are refitted whenever the scroll area resizes.
        libraryList.Resize += delegate { FitTiles(); };
        var bar = new Panel { Dock = DockStyle.Top, Height = Ui.Px(96), BackColor = Ui.Background };
        librarySearch = new SearchCard("Search the reef…", "Search the library");
        // Only the tick reads the box and rebuilds, so a burst of typing rebuilds once.
        searchDelay.Tick += delegate
        {
            searchDelay.Stop();
            libraryQuery = librarySearch.Box.Text.Trim();
            BuildLibrary();
        };
        librarySearch.Box.TextChanged += delegate
        {
            searchDelay.Stop();
            searchDelay.Start();
        };
        var surprise = Ui.Button("Surprise me", delegate { SurpriseMe(); });
        surprise.Glyph = Glyphs.Dice;
        var refresh = Ui.Button("Refresh", delegate { LoadLibrary(); });
        var website = Ui.Button("Open Website", delegate { Ui.Open(LibraryHome()); });
        string[] chipNames = { "All", "Yours", "Animals", "Anime", "Community" };
        libraryChips = new Chip[chipNames.Length];
        for (int i = 0; i < chipNames.Length; i++)
        {
            int index = i;
            var chip = new Chip(chipNames[i]) { Selected = i == 0 };
            chip.Chosen += delegate { SetLibraryFilter(index); };
            libraryChips[i] = chip;
            bar.Controls.Add(chip);
        }
        libraryStatus.AutoSize = false;
        libraryStatus.TextAlign = ContentAlignment.MiddleRight;
        libraryStatus.Height = Ui.Px(30);
        libraryStatus.Font = Ui.SmallBold;
        libraryStatus.ForeColor = Ui.Text;
        bar.Controls.AddRange(new Control[] { librarySearch, surprise, refresh, website, libraryStatus });
        bar.Resize += delegate
        {
            // Buttons are laid out right to left from an 18 px edge; the search takes what is left
            // and is never under 120 px.
            int edge = Ui.Px(18), top = Ui.Px(12);
            website.Location = new Point(bar.Width - edge - website.Width, top - Ui.Px(1));
            refresh.Location = new Point(website.Left - Ui.Px(8) - refresh.Width, top - Ui.Px(1));
            surprise.Location = new Point(refresh.Left - Ui.Px(8) - surprise.Width, top - Ui.Px(1));
            librarySearch.Bounds = new Rectangle(edge, top, Math.Max(Ui.Px(120), surprise.Left - Ui.Px(12) - edge), Ui.Px(32));
            // Chips go left to right on a second row at 54 px, and the status fills the width left
            // beside them.
            int x = edge;
            foreach (var c in libraryChips)
            {
                c.Location = new Point(x, Ui.Px(54));
                x += c.Width + Ui.Px(6);
            }
            libraryStatus.Bounds = new Rectangle(x + Ui.Px(8), Ui.Px(54), Math.Max(0, bar.Width - edge - x - Ui.Px(8)), Ui.Px(30));
        };
        libraryPage.Controls.Add(libraryList);
        libraryPage.Controls.Add(bar);
        // Placeholder shown until the first fetch finishes.
        ShowLibraryMessage("Waking the pets…", "The shelves are filling up.");
    }

    /// <summary>
    /// Only the chosen chip is marked selected, and each chip is repainted to show it; the shelves
    /// then rebuild with the new filter.
    /// </summary>
    void SetLibraryFilter(int index)
    {
        libraryFilter = index;
        for (int i = 0; i < libraryChips.Length; i++)
        {
            libraryChips[i].Selected = i == index;
            libraryChips[i].Invalidate();
        }
        BuildLibrary();
    }

    void ShowLibraryMessage(string title, string text)
    {
        // Replaces every shelf with one notice, disposing the old controls.
        var notice = SectionLabel(title, text);
        notice.Margin = new Padding(0, Ui.Px(24), 0, 0);
        libraryList.SuspendLayout();
        var old = libraryList.Controls.Cast<Control>().ToList();
        libraryList.Controls.Clear();
        foreach (var c in old) c.Dispose();
        libraryList.Controls.Add(notice);
        FitTiles();
        libraryList.ResumeLayout();
    }

    static string LibraryHome()
    {
        try
        {
            // Resolving "." drops the last path segment, so a catalog address ending in a file
            // name becomes its folder; an unparsable address gives the default.
            return new Uri(new Uri(PetLibrary.Url), ".").ToString();
        }
        catch (Exception)
        {
            return PetLibrary.DefaultUrl;
        }
    }

    // Any pet, by luck: clear the filters, scroll it into view, and let it
    // chase its own tail so the find is obvious.
    void SurpriseMe()
    {
        // Needs a loaded, non-empty catalog; otherwise it toasts.
        if (catalog == null || catalog.Count == 0)
        {
            Toast("The shelves are still filling up. Try again in a second.");
            return;
        }
        if (libraryQuery.Length > 0 || libraryFilter != 0)
        {
            // One change, one rebuild: the search is debounced and the filter
            // rebuilds on its own, so clear whichever stands and do it once.
            librarySearch.Box.Text = "";
            searchDelay.Stop();
            libraryQuery = "";
            SetLibraryFilter(0);
        }
        // Any catalog pet can be picked; with filters cleared, every pet should have a tile, and a
        // missing one ends quietly.
        var pick = catalog[dice.Next(catalog.Count)];
        PetTile tile;
        if (!libraryTiles.TryGetValue(pick.Id, out tile))
        {
            return;
        }
        // Focus goes to the tile first, then the list scrolls it into view and the tile wiggles.
        tile.Focus();
        ScrollToTile(tile);
        tile.Wiggle();
    }

    void ScrollToTile(PetTile tile)
    {
        // The tile's bounds are converted into the scroll area's coordinates to see how far it
        // lies outside the view.
        var at = libraryList.RectangleToClient(tile.RectangleToScreen(new Rectangle(0, 0, tile.Width, tile.Height)));
        int view = libraryList.ClientSize.Height;
        int change = 0;
        // Keeps an 8 px margin: in a 500 px view, a tile whose bottom is at 512 needs 20 px of
        // scrolling down.
        if (at.Top < Ui.Px(8)) change = at.Top - Ui.Px(8);
        else if (at.Bottom > view - Ui.Px(8)) change = at.Bottom - (view - Ui.Px(8));
        if (change == 0) return;
        // AutoScrollPosition is 0 at the top: a negative offset scrolls down
        int from = -libraryList.AutoScrollPosition.Y;
        int to = Math.Max(0, from + change);
        // The scroll eases over 320 ms from the current offset to the target, which is never below
        // 0.
        Anim.Run(320, delegate(double t)
        {
            libraryList.AutoScrollPosition = new Point(0, (int)Math.Round(from + (to - from) * t));
        }, null, Anim.EaseInOut, libraryList);
    }

    // Arrow keys read as a grid, not as the order the eye wants to flow.
    bool NavigateTiles(PetTile from, Keys key)
    {
        // Tiles from every shelf are flattened in on-screen order, so Left and Right cross from
        // one shelf into the next.
        var all = libraryList.Controls.OfType<Shelf>().SelectMany(s => s.Tiles).ToList();
        int at = all.IndexOf(from);
        if (at < 0) return false;
        PetTile move = null;
        if (key == Keys.Left) move = at > 0 ? all[at - 1] : null;
        else if (key == Keys.Right) move = at < all.Count - 1 ? all[at + 1] : null;
        else
        {
            // nearest tile above or below, by how far sideways its centre sits
            var center = from.PointToScreen(new Point(from.Width / 2, from.Height / 2));
            bool down = key == Keys.Down;
            double best = double.MaxValue;
            foreach (var tile in all)
            {
                if (tile == from) continue;
                var c = tile.PointToScreen(new Point(tile.Width / 2, tile.Height / 2));
                int rise = c.Y - center.Y;
                // Only tiles more than 20 px above or below count, so tiles in the same row are
                // never picked for Up or Down.
                if (down ? rise <= Ui.Px(20) : rise >= -Ui.Px(20)) continue;
                // vertical distance counts more, so the nearest row wins first
                double penalty = Math.Abs(rise) * 4 + Math.Abs(c.X - center.X);
                if (penalty < best)
                {
                    best = penalty;
                    move = tile;
                }
            }
        }
        // The key counts as handled even when there is no tile to move to.
        if (move == null) return true;
        move.Focus();
        ScrollToTile(move);
        return true;
    }

    void LoadLibrary()
    {
        // Only one fetch runs at a time; the status shows the loading text until it ends.
        if (catalogLoading) return;
        catalogLoading = true;
        libraryStatus.ForeColor = Ui.Subtle;
        libraryStatus.Text = "Waking the pets…";
        new Thread(delegate ()
        {
            List<LibraryPet> result = null;
            string error = null;
            try
            {
                result = PetLibrary.Catalog();
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            BeginInvoke(new Action(delegate ()
            {
                catalogLoading = false;
                // A failure keeps any catalog already shown: without one the shelves show the
                // error, with one only a toast appears.
                if (error != null)
                {
                    libraryStatus.Text = "";
                    if (catalog == null)
                    {
                        ShowLibraryMessage("Couldn't reach the library", "Your pets are fine; the new ones will have to wait. Check your connection and press Refresh. (" + error + ")");
                    }
                    else
                    {
                        Toast("Couldn't reach the library. Your pets are fine; the new ones will have to wait.");
                    }
                    // An install link waiting for this fetch is dropped on failure and has to be
                    // opened again.
                    pendingGet = null;
                    return;
                }
                // On success the shelves are built, previews load in the background, any waiting
                // install starts, and then installed pets update.
                catalog = result;
                BuildLibrary();
                LoadPreviews();
                if (pendingGet != null)
                {
                    string id = pendingGet;
                    pendingGet = null;
                    var pet = catalog.FirstOrDefault(p => p.Id == id);
                    if (pet == null)
                    {
                        Ui.Error(this, string.Format("The pets library has no pet called “{0}”.", id));
                    }
                    else
                    {
                        GetPet(pet);
                    }
                }
                UpdatePets();
            }));
        })
        { IsBackground = true }.Start();
    }

    // Lets the installed library pets update themselves in the background.
    void UpdatePets()
    {
        // Runs at most once at a time; the library is rebuilt first so the tiles show the updating
        // state.
        if (updatingPets) return;
        updatingPets = true;
        BuildLibrary();   // so the tiles say "Updating…"
        new Thread(delegate ()
        {
            try
            {
                PetLibrary.UpdateInstalled();
            }
            catch (Exception e)
            {
                // Update failures are only logged; the forced reload below still runs to show
                // whatever changed.
                Log.Write("Pet updates failed: " + e.Message);
            }
            BeginInvoke(new Action(delegate ()
            {
                updatingPets = false;
                Reload(true);
            }));
        })
        { IsBackground = true }.Start();
    }

    bool LibraryMatches(LibraryPet pet, string section, bool mine)
    {
        // The chip filter applies first; a search then matches a substring of name, description,
        // author or id, ignoring case.
        if (libraryFilter == 1 && !mine) return false;
        if (libraryFilter == 2 && section != "animals") return false;
        if (libraryFilter == 3 && section != "anime") return false;
        if (libraryFilter == 4 && section != "community") return false;
        if (libraryQuery.Length == 0) return true;
        foreach (var word in new[] { pet.Name, pet.Description, pet.Author, pet.Id })
        {
            if (!string.IsNullOrEmpty(word) && word.IndexOf(libraryQuery, StringComparison.CurrentCultureIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    static string KindOf(string section)
    {
        switch (section)
        {
            case "animals": return "animal";
            case "anime": return "anime character";
            case "community": return "community pet";
            default: return "featured pet";
        }
    }

    void BuildLibrary()
    {
        // Does nothing before the first catalog arrives.
        if (catalog == null) return;
        var packages = Packages.List();
        string active = Pets.Resolve(Store.Read("active"));
        // One empty tile list for each shelf key in LibrarySections, in shelf order.
        var groups = LibrarySections.ToDictionary(s => s[0], s => new List<PetTile>());
        libraryTiles.Clear();
        // The old tiles are disposed below; the tooltip must let go of them too.
        tips.RemoveAll();
        int shown = 0;
        foreach (var pet in catalog)
        {
            string state = PetLibrary.State(pet, packages);
            // A pet counts as yours when a package with the same id is in your packages folder.
            var mine = packages.FirstOrDefault(p => p.Id == pet.Id);
            bool enabled = mine != null && Packages.IsEnabled(mine);
            string section = SectionOf(pet);
            if (!LibraryMatches(pet, section, mine != null)) continue;
            // For example, a 2621440-byte pet reads "v1 · 2.5 MB"; a size of zero or less leaves
            // the size part out.
            string detail = "v" + pet.Version
                + (pet.Size > 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, " · {0:0.0} MB", pet.Size / 1048576d) : "")
                + (string.IsNullOrEmpty(pet.Author) ? "" : " · by " + pet.Author);
            Image image;
            previews.TryGetValue(pet.Id, out image);
            var tile = new PetTile(pet.Id, pet.Name, image)
            {
                Description = pet.Description,
                Details = detail,
                KindName = KindOf(section),
                Installed = enabled,
                Navigate = NavigateTiles,
                Ribbon = mine != null ? "Yours" : null,
                StateName = state == "update" ? "update ready"
                    : (enabled && pet.Id == active) ? "on your desktop"
                    : mine != null ? "in your pets" : "not in your pets yet"
            };
            int percent;
            // The action is chosen in order: download in progress, new, updating by itself,
            // update, switched off, not the active pet, active.
            if (downloading.TryGetValue(pet.Id, out percent))
            {
                tile.ActionText = "Get";
                tile.SetProgress(percent);
            }
            else if (state == "new")
            {
                tile.ActionText = "Get";
                tile.Action = () => GetPet(pet);
            }
            else if (state == "update" && updatingPets && SiteAccount.IsLibraryPackage(mine.Sha))
            {
                // Pets update themselves now; no button to press
                tile.ActionText = "Updating…";
                tile.ActionEnabled = false;
            }
            else if (state == "update")
            {
                tile.ActionText = "Update";
                tile.Action = () => GetPet(pet);
            }
            else if (!enabled)
            {
                tile.ActionText = "Switch On";
                tile.ActionPrimary = false;
                tile.Action = delegate
                {
                    // Switch On enables the package inside Act, and uses it only if enabling went
                    // ahead; a declined conflict returns false.
                    Act(delegate { if (EnablePackage(mine)) Use(pet.Id); });
                };
            }
            else if (pet.Id != active)
            {
                tile.ActionText = "Use This Pet";
                tile.ActionPrimary = false;
                tile.Action = delegate { Act(delegate { Use(pet.Id); }); };
            }
            else
            {
                tile.ActionText = "On Your Desktop";
                tile.ActionPrimary = false;
                tile.ActionEnabled = false;
            }
            // The badge follows its own order: update, then on the desktop, then a community pet
            // you don't have.
            if (state == "update")
            {
                tile.BadgeText = "Update";
                tile.BadgeColor = Ui.Accent;
            }
            else if (enabled && pet.Id == active)
            {
                tile.BadgeText = "On desktop";
                tile.BadgeColor = Ui.HC ? SystemColors.Highlight : Color.FromArgb(21, 128, 61);
            }
            else if (!pet.Official && mine == null)
            {
                tile.BadgeText = "Community";
                tile.BadgeColor = Ui.AccentDark;
            }
            tips.SetToolTip(tile, detail);
            // Arrow keys move between tiles; the pin is what Tab holds on to,
            // first tile while nothing has focus, the one you left otherwise.
            tile.TabStop = libraryTiles.Count == 0;
            tile.GotFocus += delegate
            {
                foreach (var tab in libraryTiles.Values)
                {
                    tab.TabStop = tab == tile;
                }
            };
            libraryTiles[pet.Id] = tile;
            // section is always a key of groups, because SectionOf only returns LibrarySections
            // keys.
            groups[section].Add(tile);
            shown++;
        }

        var controls = new List<Control>();
        foreach (var section in LibrarySections)
        {
            var pets = groups[section[0]];
            if (pets.Count > 0)
            {
                controls.Add(new Shelf(section[1], section[2], pets));
            }
        }
        // While searching or filtering, the status shows matches out of the whole catalog, such as
        // "3 of 40 pets".
        bool searching = libraryQuery.Length > 0 || libraryFilter != 0;
        // The reef search reads as one surface (glass), so the status beside
        // it sits on the bar like its neighbours, not in a coral headline.
        libraryStatus.ForeColor = Ui.Text;
        libraryStatus.Text = searching ? string.Format("{0} of {1} pets", shown, catalog.Count)
            : catalog.Count == 1 ? "1 pet so far" : catalog.Count + " pets and counting";
        // With no matching tiles the shelves give way to a message, and the banner is not shown.
        if (controls.Count == 0)
        {
            ShowLibraryMessage(searching ? "Nothing on these shelves matches that" : "The shelves are empty",
                searching ? "Try a shorter search, or pick All." : "No pets have been published yet. Check back soon.");
            return;
        }
        if (Ui.Banner != null) controls.Insert(0, new BannerStrip(Ui.Banner));
        libraryList.SuspendLayout();
        var old = libraryList.Controls.Cast<Control>().ToList();
        libraryList.Controls.Clear();
        foreach (var c in old) c.Dispose();
        libraryList.Controls.AddRange(controls.ToArray());
        FitTiles();
        libraryList.ResumeLayout();
    }

    // Community pets get their own shelf; official ones go by their
    // category, or to Featured when it is not a known shelf.
    static string SectionOf(LibraryPet pet)
    {
        // Unofficial pets always go to the community shelf; an official pet with an unknown
        // category falls to the Featured key "".
        if (!pet.Official)
        {
            return "community";
        }
        return LibrarySections.Any(s => s[0] == pet.Category) ? pet.Category : "";
    }

    void FitTiles()
    {
        // Width excludes padding and a scrollbar and is at least 300 px; shelves arrange their own
        // tiles at that width.
        int width = Math.Max(Ui.Px(300), libraryList.ClientSize.Width - libraryList.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
        foreach (Control c in libraryList.Controls)
        {
            var shelf = c as Shelf;
            if (shelf != null)
            {
                shelf.FitTo(width);
            }
            else
            {
                c.Width = width;
            }
        }
    }

    void LoadPreviews()
    {
        // Only pets with a preview address that is not cached yet are fetched, one after another
        // on one thread.
        var todo = catalog.Where(p => p.Preview != null && !previews.ContainsKey(p.Id)).ToList();
        if (todo.Count == 0) return;
        new Thread(delegate ()
        {
            foreach (var pet in todo)
            {
                Image image = null;
                try
                {
                    // A failed fetch or decode just leaves that tile without an image.
                    image = Ui.FromPng(PetLibrary.Fetch(pet.Preview, null));
                }
                catch (Exception) { }
                if (image != null)
                {
                    BeginInvoke(new Action(delegate
                    {
                        // The image is cached on the UI thread and set on the current tile, if a
                        // rebuild has not disposed it.
                        previews[pet.Id] = image;
                        PetTile tile;
                        if (libraryTiles.TryGetValue(pet.Id, out tile) && !tile.IsDisposed)
                        {
                            tile.SetImage(image);
                        }
                    }));
                }
            }
        })
        { IsBackground = true }.Start();
    }

    void GetPet(LibraryPet pet)
    {
        // A second request for a pet already downloading is ignored.
        if (downloading.ContainsKey(pet.Id))
        {
            return;
        }
        downloading[pet.Id] = 0;
        // Whether this is an update is decided before downloading, since installing changes the
        // state.
        bool wasUpdate = PetLibrary.State(pet, Packages.List()) == "update";
        // The rebuild makes the tile show progress starting at 0.
        BuildLibrary();
        new Thread(delegate ()
        {
            PetPackage made = null;
            string error = null;
            try
            {
                made = PetLibrary.Download(pet, delegate (long done, long total)
                {
                    // Without a known total no progress is shown; 512 KB of 2 MB gives 25.
                    if (total <= 0) return;
                    int percent = (int)(done * 100 / total);
                    BeginInvoke(new Action(delegate
                    {
                        // Progress is applied only if the download is still tracked and the
                        // percent changed, which limits repaints.
                        if (downloading.ContainsKey(pet.Id) && downloading[pet.Id] != percent)
                        {
                            downloading[pet.Id] = percent;
                            PetTile tile;
                            if (libraryTiles.TryGetValue(pet.Id, out tile) && !tile.IsDisposed)
                            {
                                tile.SetProgress(percent);
                            }
                        }
                    }));
                }, false);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            BeginInvoke(new Action(delegate
            {
                // The download entry is removed before anything else, so ReportGetFailures can see
                // when the last one ends.
                downloading.Remove(pet.Id);
                if (error != null)
                {
                    getFailures.Add(new KeyValuePair<string, string>(pet.Name, error));
                    BuildLibrary();
                }
                else
                {
                    // Enabling, using and the toast run inside Act, so failures become a dialog
                    // and the list reloads.
                    Act(delegate
                    {
                        if (!EnablePackage(made))
                        {
                            return;
                        }
                        Use(made.Id);
                        Sprites.Forget(made.Id);
                        Toast(wasUpdate ? "Update ready. " + pet.Name + " learned a new trick."
                            : pet.Name + " is on your desktop. Say hi.");
                    });
                }
                ReportGetFailures();
            }));
        })
        { IsBackground = true }.Start();
    }

    void ReportGetFailures()
    {
        // Waits until every download has finished, then reports all failures together once.
        if (downloading.Count > 0 || getFailures.Count == 0)
        {
            return;
        }
        var failed = getFailures.ToList();
        getFailures.Clear();
        var reasons = failed.Select(f => f.Value).Distinct().ToList();
        // Different reasons are listed per pet; one shared reason gets a single sentence naming
        // all the pets.
        if (reasons.Count > 1)
        {
            Ui.Error(this, "Couldn't get these pets:\n\n" + string.Join("\n", failed.Select(f => f.Key + ": " + f.Value)) + "\n\nTry again in a minute. The pets you have are fine.");
            return;
        }
        var names = failed.Select(f => f.Key).ToList();
        // Names are joined with commas and "and": ["A", "B", "C"] gives "A, B and C".
        string who = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names.Last();
        Ui.Error(this, string.Format("Couldn't get {0}: {1}\n\nTry again in a minute. The pets you have are fine.", who, reasons[0]));
    }

    void OpenLink(string link)
    {
        Uri uri;
        // Only absolute links are handled; the host picks the action.
        if (!Uri.TryCreate(link, UriKind.Absolute, out uri))
        {
            return;
        }
        string host = uri.Host.ToLowerInvariant();
        if (host == "update")
        {
            CheckForUpdates(true);
            return;
        }
        if (host == "whats-new")
        {
            ShowWhatsNew();
            return;
        }
        if (host == "guide")
        {
            ShowGuide();
            return;
        }
        if (host == "edit-pets")
        {
            ShowPage(3);
            return;
        }
        if (host == "speech-bubbles")
        {
            ShowPage(4);
            return;
        }
        // The pet id is the slugged, unescaped path with surrounding slashes removed.
        string id = Pets.Slug(Uri.UnescapeDataString(uri.AbsolutePath.Trim('/')));
        // Open the tab before the pet arrives, not after: that wait is when
        // a launch from the website looks like it has died.
        ShowPage(1);
        // Only install links fetch a pet; any other host, or an empty id, just opens the Library.
        if (host != "install" || id.Length == 0) return;   // the link named no pet, so only the window was for it
        var found = catalog == null ? null : catalog.FirstOrDefault(p => p.Id == id);
        if (found != null)
        {
            GetPet(found);
        }
        else
        {
            // Before the catalog arrives the id waits in pendingGet, and LoadLibrary installs it
            // once the fetch succeeds.
            pendingGet = id;
            if (!catalogLoading)
            {
                LoadLibrary();
            }
        }
    }

    // ---- actions --------------------------------------------------------------

    void Use(string id)
    {
        // Writes the active pet, then tells the running pet to reload so the change shows at once.
        Store.Write(id, "active");
        Pets.Notify("reload");
    }

    void PlayRandom(string id)
    {
        Use(id);
        var pack = PetPack.Load(id);
        // Plays the first of these animations that the pack has, or else its first animation.
        string anim = new[] { "wave", "jump", "irritated", "done" }.FirstOrDefault(a => pack.Animations.ContainsKey(a)) ?? pack.Animations.Keys.First();
        Thread.Sleep(300);
        Cli("play", anim);
    }

    void ChooseFiles()
    {
        using (var dialog = new OpenFileDialog())
        {
            dialog.Title = "Add pet packages";
            // Packages and sprite sheets are both accepted; AddFiles decides what to do with each
            // by its extension.
            dialog.Filter = "Pet packages (*.petpkg)|*.petpkg|Sprite sheets (*.png, *.webp, *.jpg)|*.png;*.webp;*.jpg;*.jpeg|All files|*.*";
            dialog.Multiselect = true;
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                AddFiles(dialog.FileNames.ToList());
            }
        }
    }

    void AddFiles(List<string> paths)
    {
        foreach (string path in paths)
        {
            // Links are passed to OpenLink and are never treated as files.
            if (path.StartsWith("desktoppets:", StringComparison.OrdinalIgnoreCase))
            {
                OpenLink(path);
                continue;
            }
            // The extension is lower-cased, so ".PETPKG" matches as well.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == Packages.Extension)
            {
                Act(delegate { EnablePackage(Packages.Add(path)); });
            }
            else if (ext == ".png" || ext == ".webp" || ext == ".jpg" || ext == ".jpeg")
            {
                NewPetFromSheet(path);
            }
            else if (Directory.Exists(path) && File.Exists(Path.Combine(path, "pet.json")))
            {
                // A pet folder someone sent: package it so it is one file and a
                // package shows in the list.
                Act(delegate
                {
                    // A trailing separator is trimmed so GetFileName returns the folder name
                    // instead of "".
                    string id = Pets.Slug(Path.GetFileName(path.TrimEnd('\\', '/')));
                    Packages.Create(path, Path.Combine(Packages.Dir, id + Packages.Extension), id, null, null, null);
                    EnablePackage(Packages.Read(Path.Combine(Packages.Dir, id + Packages.Extension)));
                });
            }
            else
            {
                // Anything else gets its own error, and the loop moves on to the next path.
                Ui.Error(this, Path.GetFileName(path) + " isn't a pet package (.petpkg), a sprite sheet or a pet folder, so there's nothing to add.");
            }
        }
    }

    // A sprite sheet becomes a new pet under the name the user picks.
    void NewPetFromSheet(string path)
    {
        if (path == null)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose a pet sprite sheet";
                dialog.Filter = "Sprite sheets (*.png, *.webp, *.jpg)|*.png;*.webp;*.jpg;*.jpeg|All files|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                path = dialog.FileName;
            }
        }
        // The suggested name comes from the import target for the file; an empty answer falls back
        // to it and a cancel stops here.
        var suggested = Tools.ImportTarget(path, null, null);
        string name = NamePrompt.Ask("Name your pet", "Shown in the pet's menu and in Desktop Pets.", suggested.Value);
        if (name == null) return;
        if (name.Length == 0) name = suggested.Value;
        PetPack made = null;
        Act(delegate
        {
            try
            {
                made = Tools.ImportPetSheet(path, name, null, null, false);
            }
            catch (PetError e)
            {
                // Only an "already exists" error leads to a replace prompt; any other error goes
                // on to Act's dialog.
                if (!e.Message.Contains("already exists")) throw;
                if (!Ui.Ask(this, string.Format("A pet called “{0}” already exists. Replace its sprite sheet?", name))) return;
                // The retry passes true for the final argument, after the user agreed to replace
                // the sprite sheet.
                made = Tools.ImportPetSheet(path, name, null, null, true);
            }
            Use(made.Id);
        });
        // made stays null if Act caught an error or the user declined, and then the follow-up
        // prompts are skipped.
        if (made != null && Ui.Ask(this, string.Format("{0} is ready ({1} animations).\n\nMake it a package now, so you can share it?", made.Name, made.Animations.Count)))
        {
            MakePackage(made.Id);
        }
        if (made != null && SiteAccount.AutoShare)
        {
            ShareInBackground(false);
        }
    }

    void MakePackage(string id)
    {
        using (var dialog = new PackageDialog(Pets.DisplayName(id)))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            PetPackage made = null;
            Act(delegate
            {
                // Creates the package from the installed pet with the dialog's version, author and
                // description, and remembers the author.
                made = Packages.CreateFromInstalled(id, dialog.Version, dialog.Author, dialog.Description);
                Store.Write(dialog.Author, "package_author");
            });
            if (made != null && Ui.Ask(this, string.Format("Saved {0}.\n\nShare that file: anyone with Desktop Pets can add it. Show it in its folder?", Path.GetFileName(made.FilePath))))
            {
                // On systems with '/' as separator the folder opens; on Windows, Explorer selects
                // the new file.
                if (Path.DirectorySeparatorChar == '/') OpenFolder(Packages.Dir);
                else Process.Start("explorer.exe", "/select,\"" + made.FilePath + "\"");
            }
            if (made != null && SiteAccount.AutoShare)
            {
                ShareInBackground(false);
            }
        }
    }

    static void OpenFolder(string dir)
    {
        // The folder is created first so opening it never fails for a folder that is missing.
        Directory.CreateDirectory(dir);
        // Off Windows the folder opens through xdg-open, like any other path.
        if (Path.DirectorySeparatorChar == '/') { Ui.Open(dir); return; }
        Process.Start("explorer.exe", "\"" + dir + "\"");
    }

    void OnDragEnter(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and they are shown as a copy.
        e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    void OnDragDrop(object sender, DragEventArgs e)
    {
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (files != null)
        {
            // The files are handled after the drop event returns, since handling them may open
            // dialogs.
            BeginInvoke(new Action(() => AddFiles(files.ToList())));
        }
    }

    void AllowDropOn(Control c)
    {
        // Controls that already allow drops are skipped, so repeated calls do not hook the
        // handlers twice; children are always visited.
        if (!c.AllowDrop)
        {
            c.AllowDrop = true;
            c.DragEnter += OnDragEnter;
            c.DragDrop += OnDragDrop;
        }
        foreach (Control child in c.Controls)
        {
            AllowDropOn(child);
        }
    }

    // ---- settings --------------------------------------------------------------

    KeyValuePair<int, string> Cli(params string[] args)
    {
        // The result pairs the exit code with the output; an error shows only for a non-zero exit
        // with some output.
        var result = Setup.RunCli(args);
        if (result.Key != 0 && result.Value.Length > 0)
        {
            Ui.Error(this, result.Value);
        }
        return result;
    }

    void SetPetOn(bool on)
    {
        // Turning on with no pet installed is refused, and the switch goes back off.
        if (on && Pets.InstalledIDs().Count == 0)
        {
            petSwitch.Set(false);
            Ui.Error(this, "No pet to put on the desktop yet. Get one from the Library first.");
            return;
        }
        // The switch is disabled and reloads are blocked while the command runs on a background
        // thread.
        busy = true;
        petSwitch.Enabled = false;
        statusLabel.Text = on ? "Waking the pet…" : "Tucking the pet in…";
        new Thread(delegate ()
        {
            var result = Setup.RunCli(on ? "on" : "off");
            BeginInvoke(new Action(delegate ()
            {
                busy = false;
                petSwitch.Enabled = true;
                if (result.Key != 0) Ui.Error(this, result.Value);
                // Afterwards a forced reload shows the real on/off state, even when the command
                // failed.
                Reload(true);
            }));
        })
        { IsBackground = true }.Start();
    }

    void BuildSettingsPage()
    {
        var inner = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Ui.Card,
            Padding = new Padding(Ui.Px(20), Ui.Px(12), Ui.Px(20), Ui.Px(12))
        };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Px(330)));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        accountBox.Margin = new Padding(0, 0, 0, Ui.Px(8));
        // Each row is placed at the current RowCount, which is then raised; the account box and
        // divider span both columns.
        inner.Controls.Add(accountBox, 0, inner.RowCount);
        inner.SetColumnSpan(accountBox, 2);
        inner.RowCount++;
        var divider = new Panel { Height = 1, BackColor = Ui.Border, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(8)) };
        inner.Controls.Add(divider, 0, inner.RowCount);
        inner.SetColumnSpan(divider, 2);
        inner.RowCount++;

        // Your pet
        var petHeading = Ui.Label("Your pet", Ui.Display(12.5f), Ui.Text);
        petHeading.Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2));
        inner.Controls.Add(petHeading, 0, inner.RowCount);
        inner.SetColumnSpan(petHeading, 2);
        inner.RowCount++;
        sizeBar.Size = new Size(Ui.Px(220), Ui.Px(32));
        // Starts at 1.0× until LoadSettings sets the stored size.
        sizeBar.Value = 10;
        sizeBar.Changed += delegate
        {
            sizeValue.Text = ((double)sizeBar.Value / 10).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "×";
            if (!loadingSettings) { sizeDelay.Stop(); sizeDelay.Start(); }
        };
        var sizeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        sizeValue.Margin = new Padding(Ui.Px(6), Ui.Px(6), 0, 0);
        sizeRow.Controls.AddRange(new Control[] { sizeBar, sizeValue });
        AddSetting(inner, "Size", "How big your pet stands. Bigger is easier to find.", sizeRow);
        // The labels come from sleepLabels; a custom value can be appended later by LoadSettings.
        sleepBox.Items.AddRange(sleepLabels);
        // A bare list with a heading above it looks like the heading labels the
        // combo box instead of the option.
        var sleepField = new ComboField(sleepBox, "Fall asleep after no input for") { Width = Ui.Px(170) };
        sleepBox.SelectedIndexChanged += delegate
        {
            // The custom item has no value of its own, so picking it sends nothing.
            if (!loadingSettings && sleepBox.SelectedIndex >= 0 && sleepBox.SelectedIndex < sleepValues.Length)
            {
                Cli("sleep-after", sleepValues[sleepBox.SelectedIndex]);
            }
        };
        AddSetting(inner, "Fall asleep after no input for", "Naps when you go quiet. Dramatic about it.", sleepField);
        AddSwitch(inner, "Eyes follow the mouse", "look", true, "eyes", "Watching you. Fondly.");
        AddSwitch(inner, "Search when the mouse is on another screen", "search", true, "search", "It looks around for your pointer. It will find it.");
        AddSwitch(inner, "Come over to where you type", "follow_typing", true, "follow-typing", "Sits near your cursor, like a very small coworker.");
        AddSwitch(inner, "Show off its moves when idle", "tricks", true, "tricks", "Tricks, for when nothing is happening.");
        AddSwitch(inner, "Wander around now and then", "wander", false, "wander", "Stretches its legs along your screen.");
        areaBox.Items.AddRange(WanderAreas.All.Select(WanderAreas.Title).Cast<object>().ToArray());
        var areaField = new ComboField(areaBox, "Where it wanders") { Width = Ui.Px(200) };
        areaBox.SelectedIndexChanged += delegate
        {
            if (!loadingSettings && areaBox.SelectedIndex >= 0)
            {
                // Sends the raw form of the chosen area, indexed in the same order as
                // WanderAreas.All.
                Cli("wander", "area", WanderAreas.Raw(WanderAreas.All[areaBox.SelectedIndex]));
            }
        };
        // The leading spaces indent the label as a sub-setting of wandering.
        AddSetting(inner, "    Where it wanders", areaField);
        speedBox.Caption = "How fast";
        speedBox.Width = Ui.Px(260);
        speedBox.Changed += delegate
        {
            if (!loadingSettings)
            {
                // Sends the Name of the chosen speed, such as "wander speed" followed by that
                // name.
                Cli("wander", "speed", WanderOption.Speeds[speedBox.Selected].Name);
            }
        };
        AddSetting(inner, "    How fast", speedBox);
        AddSwitch(inner, "Run away from the mouse", "flee", false, "flee", "Playing hard to get.");

        AddSwitch(inner, "Hide during calls, presentations and videos", "quiet", true, "quiet", "Quiet mode: for meetings, and for when it's being a lot.");
        AddSwitch(inner, "React when an AI agent is working", "agents", true, "agent", "Cheers when your assistant finishes. Judges when it doesn't.");
        AddSwitch(inner, "Show over full-screen apps", "fullscreen", true, "fullscreen", "Yes, even over games and movies. Use with care.");
        AddSwitch(inner, "Paw icon in the taskbar tray", "menubar", true, "tray", "A paw by the clock, with a menu.");

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(14), 0, 0) };
        buttons.Controls.Add(Ui.Button("Move to the Corner", delegate { Cli("reset"); }));
        buttons.Controls.Add(Ui.Button("Preview All Animations", delegate { Cli("preview"); }));
        buttons.Controls.Add(Ui.Button("Open Pet Folder", delegate { OpenFolder(Store.PetDir); }));
        inner.Controls.Add(buttons, 0, inner.RowCount);
        inner.SetColumnSpan(buttons, 2);
        inner.RowCount++;

        // Mono does not widen the table's columns for a spanning row, so there the footer wraps.
        var footer = new FlowLayoutPanel { AutoSize = true, WrapContents = Type.GetType("Mono.Runtime") != null, Margin = new Padding(0, Ui.Px(18), 0, 0) };
        versionLabel.Text = "Desktop Pets 1.4.0";
        versionLabel.Margin = new Padding(0, Ui.Px(9), Ui.Px(16), 0);
        footer.Controls.Add(versionLabel);
        foreach (var f in new[] { Ui.Button("Check for Updates", delegate { CheckForUpdates(true); }), Ui.Button("Take the Tour", delegate { ShowGuide(); }) })
        {
            f.Margin = new Padding(0, 0, Ui.Px(8), 0);
            footer.Controls.Add(f);
        }
        footer.Controls.Add(Ui.Button("Uninstall Desktop Pets…", delegate
        {
            // Starts this program again with --uninstall, then closes the manager.
            var psi = new ProcessStartInfo(Setup.SelfPath, "--uninstall") { UseShellExecute = true };
            Process.Start(psi);
            Close();
        }));
        inner.Controls.Add(footer, 0, inner.RowCount);
        inner.SetColumnSpan(footer, 2);
        inner.RowCount++;

        var card = new Card { AutoSize = true, Location = new Point(Ui.Px(16), Ui.Px(16)), Padding = new Padding(Ui.Px(1)), Radius = Ui.Px(12) };
        card.Controls.Add(inner);
        settingsPage.Controls.Add(card);
    }

    static void AddSetting(TableLayoutPanel table, string label, Control control)
    {
        AddSetting(table, label, null, control);
    }

    /// <summary>
    /// Adds one row: the label and optional help in the 330 px left column, the control on the
    /// right.
    /// </summary>
    static void AddSetting(TableLayoutPanel table, string label, string help, Control control)
    {
        var left = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Ui.Card, Margin = new Padding(0, Ui.Px(8), Ui.Px(10), Ui.Px(6)) };
        left.Controls.Add(Ui.Label(label, Ui.Body, Ui.Text));
        if (help != null)
        {
            var note = Ui.Label(help, Ui.Small, Ui.Subtle);
            // Help text wraps at 310 px, so long notes grow the row downward instead of widening
            // it.
            note.MaximumSize = new Size(Ui.Px(310), 0);
            left.Controls.Add(note);
        }
        control.Margin = new Padding(0, Ui.Px(8), 0, Ui.Px(4));
        table.Controls.Add(left, 0, table.RowCount);
        table.Controls.Add(control, 1, table.RowCount);
        table.RowCount++;
    }

    void AddSwitch(TableLayoutPanel table, string label, string setting, bool fallback, string command, string help)
    {
        var toggle = new ToggleSwitch { AccessibleName = label.Trim() };
        // The default is kept in Tag, and the command gets on or off, for example "follow-typing
        // on".
        toggle.Tag = fallback;
        // Changes made while loading are ignored, so only user changes send commands.
        toggle.CheckedChanged += delegate { if (!loadingSettings) Cli(command, toggle.Checked ? "on" : "off"); };
        switches[setting] = toggle;
        AddSetting(table, label, help, toggle);
    }

    FlowLayoutPanel CheckRow(string label, string setting, bool fallback, params string[] args)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4)), BackColor = Color.Transparent };
        var check = BubbleCheck(setting, fallback, args);
        check.AccessibleName = label;
        check.Margin = new Padding(0, Ui.Px(1), Ui.Px(8), 0);
        var text = Ui.Label(label, Ui.Small, Ui.Text);
        text.Margin = new Padding(0, Ui.Px(1), 0, 0);
        text.Cursor = Cursors.Hand;
        // Clicking the label toggles the check, which raises the check's own Changed handler.
        text.Click += delegate { check.Checked = !check.Checked; };
        row.Controls.Add(check);
        row.Controls.Add(text);
        return row;
    }

    // ---- account --------------------------------------------------------------

    static void OpenSite(string path)
    {
        try
        {
            // Paths are resolved against the account site; a bad address is ignored.
            Ui.Open(new Uri(SiteAccount.Site, path).ToString());
        }
        catch (Exception) { }
    }

    static LinkLabel Link(string text, string path)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, Font = Ui.Small, LinkColor = Ui.Accent, ActiveLinkColor = Ui.Accent, BackColor = Color.Transparent };
        link.LinkClicked += delegate { OpenSite(path); };
        return link;
    }

    static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        row.Controls.AddRange(controls);
        return row;
    }

    void BuildAccount()
    {
        // The box is rebuilt from scratch each time, with the old controls disposed and
        // accountStatus cleared.
        accountBox.SuspendLayout();
        foreach (var old in accountBox.Controls.Cast<Control>().ToList())
        {
            old.Dispose();
        }
        accountStatus = null;
        var title = Ui.Label("ZenneVel account", Ui.Heading, Ui.Text);
        title.Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(2));
        accountBox.Controls.Add(title);
        var user = SiteAccount.Current();
        // Signed out shows the sign-in form; signed in shows the automatic switch, the status and
        // actions.
        if (user == null)
        {
            var intro = Ui.Label(
                "Sign in to send the pets you make to ZenneVel. They stay private until the team reviews them, and the best join the Library with you as the author. Pets from the Library are never sent.",
                Ui.Small, Ui.Subtle);
            intro.MaximumSize = new Size(Ui.Px(600), 0);
            accountBox.Controls.Add(intro);

            var emailField = new FieldBox("Email") { Width = Ui.Px(260) };
            var passwordField = new FieldBox("Password") { Width = Ui.Px(260) };
            var email = emailField.Box;
            var password = passwordField.Box;
            // The last email is filled back in; the password is never stored here.
            email.Text = Store.Read("account_email") ?? "";
            password.UseSystemPasswordChar = true;
            var emailLabel = Ui.Label("Email", Ui.Body, Ui.Text);
            var passwordLabel = Ui.Label("Password", Ui.Body, Ui.Text);
            foreach (var label in new[] { emailLabel, passwordLabel })
            {
                label.AutoSize = false;
                label.Size = new Size(Ui.Px(80), Ui.Px(26));
                label.TextAlign = ContentAlignment.MiddleLeft;
            }
            // Both labels end up 34 px tall, overriding the height set in the loop, to line up
            // with the fields.
            emailLabel.Height = passwordLabel.Height = Ui.Px(34);
            accountBox.Controls.Add(Row(emailLabel, emailField));
            accountBox.Controls.Add(Row(passwordLabel, passwordField));

            var signIn = Ui.Button("Sign In", null);
            signIn.Click += delegate { SignIn(email.Text, password.Text, signIn); };
            password.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                SignIn(email.Text, password.Text, signIn);
            };
            var create = Link("Create a free account", "account/register/");
            var forgot = Link("Forgot your password?", "account/forgot/");
            create.Margin = forgot.Margin = new Padding(Ui.Px(10), Ui.Px(8), 0, 0);
            signIn.Margin = new Padding(Ui.Px(83), 0, 0, 0);
            accountBox.Controls.Add(Row(signIn, create, forgot));
        }
        else
        {
            accountBox.Controls.Add(Ui.Label(string.Format("Signed in as {0} ({1})", user.Name, user.Email), Ui.Body, Ui.Text));
            var auto = new ToggleSwitch { AccessibleName = "Send the pets I make automatically" };
            auto.Set(SiteAccount.AutoShare);
            auto.CheckedChanged += delegate
            {
                // Turning automatic sending on starts a visible share right away.
                SiteAccount.AutoShare = auto.Checked;
                if (auto.Checked)
                {
                    ShareInBackground(true);
                }
            };
            var autoLabel = Ui.Label("Send the pets I make to ZenneVel automatically", Ui.Body, Ui.Text);
            autoLabel.Margin = new Padding(Ui.Px(8), Ui.Px(3), 0, 0);
            accountBox.Controls.Add(Row(auto, autoLabel));
            accountStatus = Ui.Label(Store.Read("share_status") ?? "Nothing sent yet.", Ui.Small, Ui.Subtle);
            accountStatus.MaximumSize = new Size(Ui.Px(600), 0);
            accountBox.Controls.Add(accountStatus);
            accountBox.Controls.Add(Row(
                Ui.Button("Send My Pets Now", delegate { ShareInBackground(true); }),
                Ui.Button("See Them on the Website", delegate { OpenSite("account/"); }),
                Ui.Button("Sign Out", delegate { SiteAccount.SignOut(); Store.Clear("share_status"); BuildAccount(); })));
        }
        accountBox.ResumeLayout();
        AllowDropOn(accountBox);
    }

    void SignIn(string email, string password, PillButton button)
    {
        // A blank email or empty password is refused before any network call.
        if (email.Trim().Length == 0 || password.Length == 0)
        {
            Ui.Error(this, "Enter the email and password of your ZenneVel account.");
            return;
        }
        button.Enabled = false;
        button.Text = "Signing in…";
        // The email is remembered before the attempt, so it is filled in again even if sign-in
        // fails.
        Store.Write(email.Trim(), "account_email");
        new Thread(delegate ()
        {
            string error = null;
            CodeChallenge waiting = null;
            try
            {
                // The sign-in may return a code challenge instead of finishing, and then the code
                // dialog handles it on the UI thread.
                SiteAccount.SignIn(email, password, out waiting);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            BeginInvoke(new Action(delegate ()
            {
                if (IsDisposed) return;
                if (error != null)
                {
                    button.Enabled = true;
                    button.Text = "Sign In";
                    Ui.Error(this, "Couldn't sign in: " + error);
                    return;
                }
                if (waiting != null)
                {
                    using (var dialog = new CodeDialog(waiting))
                    {
                        // Cancelling the code dialog puts the button back and leaves the user
                        // signed out.
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                            button.Enabled = true;
                            button.Text = "Sign In";
                            return;
                        }
                    }
                }
                // Once signed in the box is rebuilt, and a share starts if automatic sending is
                // on.
                BuildAccount();
                if (SiteAccount.AutoShare)
                {
                    ShareInBackground(true);
                }
            }));
        })
        { IsBackground = true }.Start();
    }

    void ShareInBackground(bool show)
    {
        // Nothing is sent while signed out or while another share is running.
        if (sharing || SiteAccount.Current() == null)
        {
            return;
        }
        sharing = true;
        if (show && accountStatus != null)
        {
            accountStatus.Text = "Sending your pets…";
        }
        new Thread(delegate ()
        {
            string text;
            bool signedOut = false;
            try
            {
                // A null refresh means the session has ended, and then nothing is sent.
                signedOut = SiteAccount.Refresh() == null;
                text = signedOut ? null : SiteAccount.ShareOwnPets(false).Summary();
                // The site can revoke a session at any moment (a password change,
                // an earlier failure): publish nothing it might have queued.
                signedOut = signedOut || SiteAccount.Current() == null;
            }
            catch (Exception e)
            {
                // A failure becomes the status text instead of a dialog.
                text = "Couldn't send your pets: " + e.Message;
            }
            BeginInvoke(new Action(delegate ()
            {
                sharing = false;
                if (IsDisposed) return;
                if (text != null)
                {
                    // The status is stored with the local day, month and time, and read back by
                    // BuildAccount.
                    Store.Write(string.Format("Checked {0:d MMM, HH:mm}: {1}.", DateTime.Now, text), "share_status");
                }
                // A lost session rebuilds the box as the sign-in form; otherwise only the status
                // line updates.
                if (signedOut)
                {
                    BuildAccount();
                }
                else if (accountStatus != null)
                {
                    accountStatus.Text = Store.Read("share_status") ?? "";
                }
            }));
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
    }

    void LoadSettings()
    {
        // The account box is rebuilt first, outside the loading flag.
        BuildAccount();
        loadingSettings = true;
        try
        {
            var s = PetSettings.Load();
            // Size is stored as a factor, so 1.5 becomes slider value 15, clamped to 5 through 20.
            sizeBar.Value = Math.Max(sizeBar.Minimum, Math.Min(sizeBar.Maximum, (int)Math.Round(s.Size * 10)));
            sizeValue.Text = s.Size.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "×";
            // A stored sleep time matches a listed option if it is within 0.01 minutes.
            int sleep = Array.FindIndex(sleepMinutes, m => Math.Abs(m - s.SleepMinutes) < 0.01);
            if (sleep < 0)
            {
                // An unlisted value selects an extra custom item, added only once, for example
                // "7.5 minutes (custom)".
                sleep = sleepLabels.Length;
                if (sleepBox.Items.Count == sleepLabels.Length)
                {
                    sleepBox.Items.Add(s.SleepMinutes.ToString("0.##") + " minutes (custom)");
                }
            }
            sleepBox.SelectedIndex = sleep;
            areaBox.SelectedIndex = Array.IndexOf(WanderAreas.All, s.WanderArea);
            // An unknown stored speed falls back to the first speed.
            speedBox.Selected = Math.Max(0, Array.FindIndex(WanderOption.Speeds, o => o.Name == s.WanderSpeed));
            foreach (var entry in switches)
            {
                string v = Store.Read(entry.Key);
                bool fallback = (bool)entry.Value.Tag;
                // The same rule as the bubble checks: default-on switches treat anything but "0"
                // as on, default-off ones only "1".
                entry.Value.Set(v == null ? fallback : (fallback ? v != "0" : v == "1"));
            }
        }
        finally
        {
            loadingSettings = false;
        }
    }

    /// <summary>
    /// The three sleep arrays run in parallel: labels shown, values sent and minutes matched
    /// against stored settings.
    /// </summary>
    static readonly string[] sleepLabels = { "Never", "30 seconds", "1 minute", "5 minutes", "10 minutes", "15 minutes", "30 minutes", "1 hour" };
    static readonly string[] sleepValues = { "never", "30s", "1", "5", "10", "15", "30", "60" };
    static readonly double[] sleepMinutes = { 0, 0.5, 1, 5, 10, 15, 30, 60 };
    /// <summary>
    /// One shared random source for shuffling lines and Surprise me.
    /// </summary>
    static readonly System.Random dice = new System.Random();
    /// <summary>
    /// Each shelf is key, title and subtitle; the empty key is Featured, and array order is shelf
    /// order.
    /// </summary>
    static readonly string[][] LibrarySections = {
        new string[] { "", "Featured", "Made by ZenneVel" },
        new string[] { "animals", "Animals", "Puppies, kittens, a baby cow and more little friends" },
        new string[] { "anime", "Anime", "Chibi fan art of your favourite heroes" },
        new string[] { "community", "Community", "Made by people who use Desktop Pets" }
    };
}
