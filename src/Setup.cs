/*
 * Defines a custom-painted rounded button and the setup dialog that uses it. PillButton implements
 * IButtonControl, so a form can make it its AcceptButton or CancelButton. It animates a pressed
 * inset when the mouse, the Space key or an accessibility client presses it. SetupForm shows the
 * install options. On Install it disables its controls and runs Setup.Install on a background
 * thread. Progress messages and the final outcome come back to the UI thread through BeginInvoke.
 * Finish then either reports the error and re-enables the form, or starts the manager program and
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

sealed class PillButton : Control, IButtonControl {
    private readonly bool primary;
    private bool hover, down, isDefault;
    /// <summary>
    /// Press amount from 0 (released) to 1 (pressed), animated by Press. OnPaint shrinks the pill
    /// by it on every side.
    /// </summary>
    private double squish;
    /// <summary>
    /// Quiet takes precedence over primary in OnPaint: there is no fill unless the pointer is over
    /// the button, no outline, and the corners are small instead of pill-shaped.
    /// </summary>
    public bool Quiet;
    /// <summary>
    /// While the pointer is over the button, Selectable is switched off so a click does not give it
    /// focus; leaving switches it back on.
    /// </summary>
    public bool KeepFocus;
    private Action<Graphics, Rectangle, Color> glyph;

    public PillButton(string text, bool primary, EventHandler click) {
        this.primary = primary;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.StandardClick | ControlStyles.Selectable |
            ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand; TabStop = true;
        Font = primary ? Ui.ButtonFont : Ui.Body;
        Text = text; Fit();
        if (click != null) Click += click;
    }

    public bool IsPrimary { get { return primary; } }
    public Action<Graphics, Rectangle, Color> Glyph {
        get { return glyph; }
        set { glyph = value; Fit(); Invalidate(); }
    }
    public DialogResult DialogResult { get; set; }
    public void NotifyDefault(bool value) { isDefault = value; Invalidate(); }
    /// <summary>
    /// Keyboard Space, the accessibility default action and the form's Accept/Cancel handling all
    /// go through here, so a hidden or disabled button never fires.
    /// </summary>
    public void PerformClick() { if (Enabled && Visible) OnClick(EventArgs.Empty); }
    protected override void OnClick(EventArgs e) {
        // The form's DialogResult is set before Click handlers run. With the default None it is
        // left alone.
        Form f = FindForm(); if (f != null && DialogResult != DialogResult.None) f.DialogResult = DialogResult;
        base.OnClick(e);
    }
    /// <summary>
    /// Space is claimed as an input key so that OnKeyDown and OnKeyUp receive it.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) { return keyData == Keys.Space || base.IsInputKey(keyData); }
    /// <summary>
    /// A repeated call with the same state does nothing. The animation starts from the current
    /// squish, so releasing halfway through a press reverses smoothly. The press uses the shorter
    /// duration, 70, and the release uses 140.
    /// </summary>
    private void Press(bool pressed) {
        if (down == pressed) return;
        down = pressed; double from = squish, to = pressed ? 1 : 0;
        Anim.Run(pressed ? 70 : 140, delegate(double t) {
            squish = from + (to - from) * t; Invalidate();
        }, null, Anim.EaseOut, this);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Space) { Press(true); e.Handled = true; }
        base.OnKeyDown(e);
    }
    protected override void OnKeyUp(KeyEventArgs e) {
        // A click fires only if Space was pressed on this button, so a key-up without a matching
        // key-down does not click.
        if (e.KeyCode == Keys.Space && down) { Press(false); PerformClick(); e.Handled = true; }
        base.OnKeyUp(e);
    }
    protected override AccessibleObject CreateAccessibilityInstance() { return new PressAccessible(this); }
    /// <summary>
    /// Exposes the control as a push button whose default action is PerformClick. Its name falls
    /// back to Text, and it reports the Default state after NotifyDefault(true).
    /// </summary>
    sealed class PressAccessible : ControlAccessibleObject {
        private readonly PillButton owner;
        public PressAccessible(PillButton owner) : base(owner) { this.owner = owner; }
        public override AccessibleRole Role { get { return AccessibleRole.PushButton; } }
        public override string Name { get { return owner.AccessibleName ?? owner.Text; } set { owner.AccessibleName = value; } }
        public override string DefaultAction { get { return "Press"; } }
        public override void DoDefaultAction() { owner.PerformClick(); }
        public override AccessibleStates State {
            get { AccessibleStates s = base.State | AccessibleStates.Focusable; if (owner.isDefault) s |= AccessibleStates.Default; return s; }
        }
    }
    /// <summary>
    /// Width is the measured text plus padding, plus room for a glyph. For example, text 50 wide
    /// with a glyph gives 50 + Ui.Px(30) + Ui.Px(22). It is never less than MinimumSize or the
    /// floor width: Ui.Px(40) for text of up to three characters, otherwise Ui.Px(76).
    /// </summary>
    private void Fit() {
        Size measured = TextRenderer.MeasureText(Text ?? "", Font);
        int natural = measured.Width + Ui.Px(30) + (glyph != null ? Ui.Px(22) : 0);
        Size = new Size(Math.Max(natural, Math.Max(MinimumSize.Width, Ui.Px(Text != null && Text.Length <= 3 ? 40 : 76))), Math.Max(Ui.Px(34), MinimumSize.Height));
    }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; if (KeepFocus) SetStyle(ControlStyles.Selectable, false); Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Releasing the press here stops a drag off the button from leaving it drawn pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = false; if (KeepFocus) SetStyle(ControlStyles.Selectable, true); Press(false); Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { Press(true); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { Press(false); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Ui.Quality(g);
        float press = (float)(squish * Ui.Px(1.5));
        // The inset of 1, and the width and height reduced by 3, keep the outline pen inside the
        // control's bounds.
        RectangleF rf = new RectangleF(1 + press, 1 + press, Width - 3 - press * 2, Height - 3 - press * 2);
        Color fill, edge, shade;
        if (Quiet) {
            fill = hover && Enabled ? Color.FromArgb(40, Ui.Coral) : Color.Transparent;
            edge = !Enabled ? Ui.Subtle : hover ? Ui.CoralText : Ui.Subtle;
            shade = Color.Transparent;
        } else if (primary) {
            fill = !Enabled ? Ui.AccentFaded : down ? Ui.AccentDeep : hover ? Ui.AccentDark : Ui.Accent;
            edge = Ui.OnAccent; shade = fill;
        } else {
            // Non-primary buttons use fixed light fills for disabled, pressed and hovered states,
            // and Ui.Card at rest.
            fill = !Enabled ? Color.FromArgb(250, 247, 240) : down ? Color.FromArgb(236, 230, 216) : hover ? Color.FromArgb(244, 239, 228) : Ui.Card;
            edge = Enabled ? Ui.Text : Color.FromArgb(150, 146, 138);
            shade = hover && Enabled ? Color.FromArgb(208, 198, 178) : Ui.Border;
        }
        // When both colours are fully transparent, as for a quiet button without hover, only the
        // focus cue, glyph and text are drawn.
        if (fill.A > 0 || shade.A > 0) {
            // A radius of half the height makes the ends fully round; quiet buttons use a fixed
            // Ui.Px(8).
            using (GraphicsPath path = Ui.Round(rf, Quiet ? Ui.Px(8) : rf.Height / 2f)) {
                using (SolidBrush brush = new SolidBrush(fill)) g.FillPath(brush, path);
                if (shade.A > 0) using (Pen pen = new Pen(shade)) g.DrawPath(pen, path);
            }
        }
        if (Focused && ShowFocusCues) Ui.DrawFocus(g, new Rectangle(1, 1, Width - 3, Height - 3), Quiet ? Ui.Px(8) : Height / 2);
        Rectangle content = Rectangle.Round(rf);
        if (glyph != null) {
            int icon = Ui.Px(16);
            // The glyph is drawn in the text colour as a 16-unit square, centred vertically, and
            // the text area then moves right by Ui.Px(22) to make room for it.
            glyph(g, new Rectangle(content.X + Ui.Px(12), content.Y + (content.Height - icon) / 2, icon, icon), edge);
            content = new Rectangle(content.X + Ui.Px(22), content.Y, content.Width - Ui.Px(22), content.Height);
        }
        // Text that is wider than the content area is cut off with an ellipsis on a single line.
        TextRenderer.DrawText(g, Text, Font, content, edge, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}

sealed class SetupForm : Form
{
    readonly AccentCheck startBox, pathBox;
    readonly PillButton installButton, cancelButton;
    readonly Label status;
    bool installing;

    public SetupForm()
    {
        // Null means no installed copy. Comparing this value with AppVersion.Value chooses between
        // the install, repair and update wording below.
        string installed = Setup.InstalledVersion;
        Text = "Desktop Pets Setup";
        Icon = Ui.AppIcon;
        Font = Ui.Body;
        BackColor = Ui.Background;
        ForeColor = Ui.Text;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Automatic scaling is off, so the Ui.Px coordinates below are used exactly as given.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Ui.Px(560), Ui.Px(390));

        Panel hero = new Panel { Bounds = new Rectangle(0, 0, ClientSize.Width, Ui.Px(150)) };
        // DoubleBuffered is protected on Panel, so it is set through reflection to keep the custom
        // hero painting from flickering.
        typeof(Panel).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(hero, true, null);
        hero.Paint += delegate(object s, PaintEventArgs e)
        {
            Ui.PaintNight(e.Graphics, hero.ClientRectangle);
            Ui.Quality(e.Graphics);
            e.Graphics.DrawImage(Ui.Logo, new Rectangle(Ui.Px(30), Ui.Px(36), Ui.Px(78), Ui.Px(78)));
            TextRenderer.DrawText(e.Graphics, "Desktop Pets", Ui.Big, new Point(Ui.Px(124), Ui.Px(40)), Ui.OnNight);
            TextRenderer.DrawText(e.Graphics, "Small animated friends that live above your windows.", Ui.Body, new Point(Ui.Px(127), Ui.Px(80)), Ui.HC ? Ui.OnNight : Color.FromArgb(188, 226, 222));
        };

        string folderNote = "Version 1.4.0 · free · installs just for you, no administrator needed";
        if (installed != null)
            folderNote = installed == AppVersion.Value
                ? "Version " + installed + " is installed. Install it again to repair it."
                : "Version " + installed + " is installed · this updates it to 1.4.0. Your pets stay.";
        Label folder = Ui.Label(folderNote, Ui.Small, Ui.Subtle);
        folder.Location = new Point(Ui.Px(30), Ui.Px(166));

        startBox = new AccentCheck { Checked = true, Location = new Point(Ui.Px(30), Ui.Px(200)), AccessibleName = "Start my pet now, and whenever I sign in" };
        pathBox = new AccentCheck { Checked = true, Location = new Point(Ui.Px(30), Ui.Px(230)), AccessibleName = "Add the pet_wp command for terminals" };
        Label startText = Ui.Label("Start my pet now, and whenever I sign in", Ui.Body, Ui.Text);
        Label pathText = Ui.Label("Add the pet_wp command for terminals", Ui.Body, Ui.Text);
        startText.Location = new Point(Ui.Px(56), Ui.Px(198));
        pathText.Location = new Point(Ui.Px(56), Ui.Px(228));
        startText.Cursor = pathText.Cursor = Cursors.Hand;
        // Clicking the label toggles its check box and focuses it, but only while the box is
        // enabled, so the labels do nothing during an install.
        startText.Click += delegate { if (startBox.Enabled) { startBox.Focus(); startBox.Checked = !startBox.Checked; } };
        pathText.Click += delegate { if (pathBox.Enabled) { pathBox.Focus(); pathBox.Checked = !pathBox.Checked; } };
        Label where = Ui.Label("Installs to " + Setup.InstallDir, Ui.Small, Ui.Subtle);
        where.Location = new Point(Ui.Px(30), Ui.Px(266));

        status = Ui.Label("", Ui.Body, Ui.Accent);
        status.Location = new Point(Ui.Px(30), Ui.Px(288));
        // A height of 0 leaves the height unlimited while the width is capped, so long messages
        // can grow downward.
        status.MaximumSize = new Size(Ui.Px(500), 0);

        string installText = installed == null ? "Install Desktop Pets" : (installed == AppVersion.Value ? "Reinstall" : "Update to 1.4.0");
        installButton = Ui.Primary(installText, delegate { StartInstall(); });
        cancelButton = Ui.Button("Cancel", delegate { Close(); });
        installButton.MinimumSize = cancelButton.MinimumSize = new Size(Ui.Px(96), Ui.Px(36));
        // With these set, Enter presses Install and Escape presses Cancel through PerformClick.
        AcceptButton = installButton; CancelButton = cancelButton;
        // Placed in Load, after both buttons have their final sizes, with Install in the
        // bottom-right corner and Cancel to its left.
        Load += delegate { installButton.Location = new Point(ClientSize.Width - Ui.Px(28) - installButton.Width, ClientSize.Height - Ui.Px(24) - installButton.Height); cancelButton.Location = new Point(installButton.Left - Ui.Px(10) - cancelButton.Width, installButton.Top); };

        Controls.AddRange(new Control[] { hero, folder, startBox, startText, pathBox, pathText, where, status, installButton, cancelButton });
        // Like the disabled Cancel, the close box does nothing while the install runs, so the install
        // is never cut off midway.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (installing) e.Cancel = true; };
    }

    /// <summary>
    /// Every input is disabled first, and the check box values are read here on the UI thread, so
    /// the worker never touches controls.
    /// </summary>
    void StartInstall()
    {
        installButton.Enabled = cancelButton.Enabled = startBox.Enabled = pathBox.Enabled = false;
        installing = true;
        bool start = startBox.Checked, path = pathBox.Checked;
        Thread worker = new Thread(delegate()
        {
            Exception failure = null;
            try
            {
                Setup.Install(start, path, delegate(string message)
                {
                    // Progress text is posted to the UI thread without blocking the install.
                    BeginInvoke(new Action(delegate { status.Text = message; }));
                });
            }
            catch (Exception ex) { failure = ex; }
            // Finish always runs on the UI thread, with the caught exception or with null on
            // success.
            BeginInvoke(new Action(delegate { Finish(failure); }));
        });
        // As a background thread, it does not keep the process alive; the window stays open until
        // it is done.
        worker.IsBackground = true;
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    /// <summary>
    /// The installing flag is cleared first so that Close is no longer cancelled. On failure, the
    /// message turns red and every control is enabled again so the user can retry. On success,
    /// Setup.ManagerExe is started through the shell from the install folder before the dialog
    /// closes.
    /// </summary>
    void Finish(Exception failure)
    {
        installing = false;
        if (failure != null)
        {
            status.ForeColor = Ui.Red;
            status.Text = "Couldn't install: " + failure.Message + " Close anything using Desktop Pets and try again.";
            installButton.Enabled = cancelButton.Enabled = startBox.Enabled = pathBox.Enabled = true;
            return;
        }
        Process.Start(new ProcessStartInfo(Setup.ManagerExe) { UseShellExecute = true, WorkingDirectory = Setup.InstallDir });
        Close();
    }
}
