/*
 * Shows one release's notes in a fixed-layout dialog, either as an update offer or as a what's-new
 * notice, depending on the update flag given to the constructor. In update mode the primary button
 * starts a background download through AppUpdates.Download, whose progress callback is marshalled
 * back to the UI thread with BeginInvoke. Finish then either shows the error and turns the primary
 * button into a retry, or starts the downloaded file and closes. After the dialog closes, callers
 * can read Installing and Skipped to tell an install or a skipped version from a plain dismissal.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

internal sealed class ReleaseDialog : Form {
    private readonly AppRelease release;
    private readonly bool update;
    private readonly PillButton primary, secondary;
    private readonly LinkLabel link;
    private readonly Label status;
    private readonly ReefProgress progress;
    /// <summary>
    /// Set only in Finish, and only after the downloaded file was started without an exception.
    /// </summary>
    public bool Installing { get; private set; }
    /// <summary>
    /// Set by the skip link right after AppUpdates.Skip records the release, just before the dialog
    /// closes.
    /// </summary>
    public bool Skipped { get; private set; }

    public ReleaseDialog(AppRelease release, bool update) {
        this.release = release; this.update = update;
        Text = update ? "Update Desktop Pets" : "What's New in Desktop Pets";
        Icon = Ui.AppIcon;
        Font = Ui.Body; BackColor = Ui.Background; ForeColor = Ui.Text;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        // Every position below is scaled by hand through Ui.Px, so automatic scaling is turned off
        // to keep Windows Forms from scaling them a second time.
        ClientSize = new System.Drawing.Size(Ui.Px(540), Ui.Px(470));

        DialogHero hero = update
            ? new DialogHero("Update ready", "Desktop Pets " + release.Version + " is waiting · you have " + AppUpdates.Current)
            : new DialogHero("What's new", "You're on Desktop Pets " + release.Version + ". The pets learned a few tricks.");
        var heading = Ui.Label(update ? "What's new in " + release.Version : "In this version", Ui.Heading, Ui.Text);
        heading.Location = new System.Drawing.Point(Ui.Px(26), Ui.Px(130));

        var notes = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Ui.Background,
            Bounds = new System.Drawing.Rectangle(Ui.Px(24), Ui.Px(162), Ui.Px(492), Ui.Px(update ? 170 : 210)) };
        // An empty notes list falls back to one generic line, so the panel is never blank.
        var lines = release.Notes.Count > 0 ? release.Notes : new System.Collections.Generic.List<string> {
            "Small fixes and polish. Nothing dramatic."
        };
        foreach (string line in lines) {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0,0,0,Ui.Px(8)), BackColor = Ui.Background };
            var bullet = new Label { Text = "•", Font = Ui.Body, ForeColor = Ui.Accent, AutoSize = false, Size = new System.Drawing.Size(Ui.Px(16), Ui.Px(20)), Margin = Padding.Empty };
            // A maximum height of 0 caps only the width at 450 px, so long notes wrap onto more
            // lines beside the bullet.
            var text = new Label { Text = line, Font = Ui.Body, ForeColor = Ui.Text, AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(450), 0), Margin = Padding.Empty };
            row.Controls.AddRange(new Control[] { bullet, text });
            notes.Controls.Add(row);
        }

        var facts = new System.Collections.Generic.List<string>();
        DateTime published;
        // A date without a zone is read as UTC and then shown in local time; a null or unparseable
        // date simply leaves this fact out.
        if (release.Date != null && DateTime.TryParse(release.Date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out published))
            facts.Add("Released " + published.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
        // Size is in bytes, so for example 5,767,168 / 1,048,576 gives "5.5 MB download"; a size
        // of zero or less omits it.
        if (update && release.Size > 0) facts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} MB download", release.Size / 1048576.0));
        if (update) facts.Add("your pets and settings stay put");
        var footnote = Ui.Label(string.Join(" · ", facts), Ui.Small, Ui.Subtle);
        footnote.Location = new System.Drawing.Point(Ui.Px(26), Ui.Px(update ? 342 : 382));

        // The critical warning appears only in update mode, because the status label is hidden
        // otherwise.
        status = Ui.Label(release.Critical && update ? "This update fixes a problem. Please install it." : "", Ui.Body, release.Critical ? Ui.Red : Ui.Accent);
        status.Location = new System.Drawing.Point(Ui.Px(26), Ui.Px(366));
        status.Visible = update;
        progress = new ReefProgress { Bounds = new System.Drawing.Rectangle(Ui.Px(26), Ui.Px(392), Ui.Px(488), Ui.Px(6)), Visible = false, AccessibleName = "Download progress" };

        primary = Ui.Primary(update ? "Update Now" : "Got It");
        primary.Click += delegate { if (update) StartUpdate(); else Close(); };
        secondary = Ui.Button(update ? "Later" : "Every Version…");
        secondary.Click += delegate { if (update) Close(); else Ui.Open("https://changelog.example/pets/changelog/"); };
        // The link text is empty for critical updates and in what's-new mode, so there is nothing
        // to click in those cases.
        link = new LinkLabel { Text = update ? (release.Critical ? "" : "Skip this version") : "", AutoSize = true, Font = Ui.Small, LinkColor = Ui.Subtle, ActiveLinkColor = Ui.Accent, LinkBehavior = LinkBehavior.HoverUnderline };
        link.LinkClicked += delegate { AppUpdates.Skip(release); Skipped = true; Close(); };

        AcceptButton = primary; if (update) CancelButton = secondary;
        Controls.AddRange(new Control[] { heading, notes, footnote, status, progress, primary, secondary, link, hero });
        // Button positions depend on the buttons' final sizes, so they are set at load time:
        // bottom-right, 22 px above the bottom edge, with the link vertically centred on the
        // primary button.
        Load += delegate {
            int y = ClientSize.Height - Ui.Px(22);
            primary.Location = new System.Drawing.Point(ClientSize.Width - Ui.Px(24) - primary.Width, y - primary.Height);
            secondary.Location = new System.Drawing.Point(primary.Left - Ui.Px(10) - secondary.Width, primary.Top);
            link.Location = new System.Drawing.Point(Ui.Px(24), primary.Top + (primary.Height - link.Height) / 2);
        };
    }

    private void StartUpdate() {
        // Disabling both buttons stops a second download or a Later click while the thread runs.
        primary.Enabled = secondary.Enabled = false; link.Visible = false;
        progress.Visible = status.Visible = true; progress.Marquee = true;
        status.ForeColor = Ui.Accent;
        status.Text = "Downloading Desktop Pets " + release.Version + "…";
        new Thread(delegate () {
            string file = null; string error = null;
            try {
                file = AppUpdates.Download(release, delegate (long done, long total) {
                    // An unknown total skips the update, so the marquee keeps running instead of
                    // showing a percentage.
                    if (total <= 0) return;
                    // Multiplying before dividing in long arithmetic keeps the precision, e.g.
                    // 3,000,000 * 100 / 12,000,000 = 25.
                    int percent = (int)(done * 100 / total);
                    // The callback runs on the download thread, so UI changes are queued to the
                    // dialog's thread; the bar value is capped at 100 in case done exceeds total.
                    BeginInvoke(new Action(delegate { progress.Value = Math.Min(100, percent); status.Text = string.Format("Downloading Desktop Pets {0}… {1}%", release.Version, percent); }));
                });
            } catch (Exception ex) { error = ex.Message; }
            // Runs whether the download succeeded or threw, so the buttons are always re-enabled
            // or the dialog closes. BeginInvoke throws when the dialog was closed meanwhile,
            // which is swallowed.
            try { BeginInvoke(new Action(delegate { Finish(file, error); })); }
            catch (InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }

    private void Finish(string file, string error) {
        // The queued call can arrive after the dialog has already been closed and disposed.
        if (IsDisposed) return;
        if (error != null) {
            status.ForeColor = Ui.Red;
            status.Text = "Couldn't update: " + error + " Check your connection and try again.";
            progress.Visible = false;
            // Because update is still true, the same Click handler calls StartUpdate again when
            // the user clicks Try Again.
            primary.Text = "Try Again"; primary.Enabled = secondary.Enabled = true;
            return;
        }
        progress.Value = 100; status.Text = "Installing. Desktop Pets reopens in a moment.";
        try {
            // The downloaded file runs with its own folder as the working directory and receives
            // the current process id after --wait.
            var info = new ProcessStartInfo(file, "--apply-update --wait " + Process.GetCurrentProcess().Id) {
                UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(file)
            };
            Process.Start(info);
        } catch (Exception ex) { Finish(null, ex.Message); return; }
        Installing = true;
        Close();
    }
}
