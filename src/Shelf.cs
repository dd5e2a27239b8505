/*
 * Builds three WinForms pieces: a shelf control that lays pet tiles out in rows, and two modal
 * dialogs. Shelf adds its tiles as child controls. FitTo sets the column count, each tile's bounds
 * and the shelf's own size, and OnPaint reuses that column count to draw one plank per row, so
 * FitTo must run again when the width changes. CodeDialog hands the typed code, or a resend
 * request, to SiteAccount on a background thread and shows the outcome back on the UI thread.
 * PackageDialog only gathers three trimmed strings for its caller to read after it closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

// A titled shelf of pet tiles, laid out in rows.
sealed class Shelf : Control
{
    private readonly string title;
    private readonly string hint;
    /// <summary>
    /// Only the tiles in this list at construction time are added as child controls; FitTo
    /// positions them by their index.
    /// </summary>
    public readonly List<PetTile> Tiles;

    private int tileHeight;
    /// <summary>
    /// Starts at 1, so a paint before the first FitTo draws one plank per tile.
    /// </summary>
    private int columns = 1;

    public Shelf(string title, string hint, List<PetTile> tiles)
    {
        this.title = title;
        this.hint = hint;
        Tiles = tiles;
        // ResizeRedraw matters because the planks span the full width and must repaint whenever it
        // changes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Ui.Background;

        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = title + " shelf";
        Margin = new Padding(0, 0, 0, Ui.Px(8));
        tileHeight = Ui.Px(286);

        foreach (PetTile tile in tiles) Controls.Add(tile);
    }

    /// <summary>
    /// Space above the first row for the title pill, which is drawn from y 8 to 38 before scaling.
    /// </summary>
    private int HeadHeight { get { return Ui.Px(46); } }
    /// <summary>
    /// Vertical distance from one row's top to the next: a tile plus a 16-unit strip that holds the
    /// 8-unit plank and its shadow.
    /// </summary>
    private int Stride { get { return tileHeight + Ui.Px(16); } }

    /// <summary>One row while they all fit, wrapping before a card gets silly wide.</summary>
    public void FitTo(int width)
    {
        int gap = Ui.Px(2);
        int minCard = Ui.Px(214);
        int maxCard = Ui.Px(262);
        // With Ui.Px(n) taken as n for the example, width 900 gives (902 / 216) = 4 columns and
        // card width min(262, max(180, 894 / 4 = 223)) = 223.
        columns = Math.Max(1, (width + gap) / (minCard + gap));
        // Card width is clamped to 180..262, so on wide shelves cards stop at 262 and the unused
        // space stays on the right.
        int cardWidth = Math.Min(maxCard, Math.Max(Ui.Px(180), (width - gap * (columns - 1)) / columns));

        // Tile i goes to column i % columns and row i / columns, so tiles fill each row left to
        // right before starting the next.
        for (int i = 0; i < Tiles.Count; i++)
            Tiles[i].Bounds = new Rectangle(
                (i % columns) * (cardWidth + gap),
                HeadHeight + (i / columns) * Stride,
                cardWidth, tileHeight);

        // Ceiling division, kept at least 1 so an empty shelf still reserves one row. For example,
        // 5 tiles in 4 columns give 2 rows and a height of 46 + 2 * 302 + 6 = 656.
        int rows = Math.Max(1, (Tiles.Count + columns - 1) / columns);
        Size = new Size(width, HeadHeight + rows * Stride + Ui.Px(6));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Ui.Quality(g);
        g.Clear(Ui.Background);

        // The pill is sized from the measured title plus 28 units of padding, so long titles widen
        // it instead of clipping.
        Size size = TextRenderer.MeasureText(title, Ui.Heading);
        var pill = new Rectangle(Ui.Px(2), Ui.Px(8), size.Width + Ui.Px(28), Ui.Px(30));
        Ui.FillRound(g, Ui.Accent, pill, Ui.Px(10));
        TextRenderer.DrawText(g, title, Ui.Heading, pill, Ui.OnAccent,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

        string count = Tiles.Count == 1 ? "1 pet" : Tiles.Count + " pets";
        int x = pill.Right + Ui.Px(12);
        TextRenderer.DrawText(g, count, Ui.SmallBold,
            new Rectangle(x, pill.Y, Ui.Px(70), pill.Height), Ui.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        // x advances by the count's measured width, not by its fixed 70-unit box, so the hint
        // starts right after the text.
        x += TextRenderer.MeasureText(count, Ui.SmallBold).Width + Ui.Px(12);
        // The hint gets whatever width remains, never negative, and is cut with an ellipsis when
        // it does not fit.
        TextRenderer.DrawText(g, hint, Ui.Small, new Rectangle(x, pill.Y, Math.Max(0, Width - x), pill.Height),
            Ui.Subtle, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // Every row is a shelving strip under its cards.
        int rows = Math.Max(1, (Tiles.Count + columns - 1) / columns);
        for (int row = 0; row < rows; row++)
        {
            // Must use the same row formula as FitTo, so each plank starts exactly at the bottom
            // edge of its row's cards.
            int cardBottom = HeadHeight + row * Stride + tileHeight;
            var plank = new Rectangle(0, cardBottom, Width, Ui.Px(8));
            using (GraphicsPath path = Ui.Round(plank, Ui.Px(4)))
            {
                // When Ui.HC is true, the plank is filled with SystemColors.WindowText, and the
                // outline and shadow below are skipped.
                using (var line = new SolidBrush(Ui.HC ? SystemColors.WindowText : Color.FromArgb(226, 213, 186)))
                    g.FillPath(line, path);
                if (!Ui.HC) using (var shade = new Pen(Color.FromArgb(205, 190, 158)))
                    g.DrawPath(shade, path);
            }
            // A translucent strip, 3 units tall and inset 4 units on each side, drawn just below
            // the plank.
            if (!Ui.HC) using (var shadow = new SolidBrush(Color.FromArgb(22, 60, 44, 20)))
                g.FillRectangle(shadow, Ui.Px(4), plank.Bottom, Width - Ui.Px(8), Ui.Px(3));
        }
    }
}

// Type the code from your email here.
sealed class CodeDialog : Form
{
    /// <summary>
    /// The same challenge is passed to both EnterCode and ResendCode, and its SentTo is shown in
    /// the prompt.
    /// </summary>
    private readonly CodeChallenge waiting;
    private readonly TextBox code;
    private readonly Label status;
    private readonly PillButton verify;
    private readonly PillButton again;
    private readonly FieldBox codeField;

    public CodeDialog(CodeChallenge waiting)
    {
        this.waiting = waiting;
        Text = "Verify it's you";
        Font = Ui.Body;
        BackColor = Ui.Background;
        ForeColor = Ui.Text;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Ui.Px(420), Ui.Px(210));

        Label prompt = Ui.Label(
            string.Format("We sent a 6-digit code to {0}.\nIt works for 10 minutes.", waiting.SentTo),
            Ui.Body, Ui.Text);
        prompt.Location = new Point(Ui.Px(18), Ui.Px(16));

        codeField = new FieldBox("Code") { Location = new Point(Ui.Px(18), Ui.Px(66)), Width = Ui.Px(384) };
        codeField.SetFont(new Font(Ui.Body.FontFamily, 18f));
        code = codeField.Box;
        // Verify then requires exactly six characters after trimming before anything is sent.
        code.MaxLength = 6;
        code.TextAlign = HorizontalAlignment.Center;

        status = Ui.Label("", Ui.Small, Ui.Red);
        // A zero height leaves the height unbounded while the width is capped, so long error
        // messages take more lines instead of widening the label.
        status.MaximumSize = new Size(Ui.Px(384), 0);
        status.Location = new Point(Ui.Px(18), Ui.Px(116));

        verify = Ui.Primary("Verify", delegate { Verify(); });
        again = Ui.Button("Send a New Code", delegate { SendAgain(); });
        PillButton cancel = Ui.Button("Cancel", null);
        // Cancel has no handler; its DialogResult alone closes the modal dialog.
        cancel.DialogResult = DialogResult.Cancel;
        AcceptButton = verify;
        CancelButton = cancel;

        Controls.AddRange(new Control[] { prompt, codeField, status, verify, again, cancel });
        // Buttons are placed in Load, once their sizes are final: Verify in the bottom-right
        // corner, Cancel to its left, and resend at the left margin.
        Load += delegate
        {
            verify.Location = new Point(ClientSize.Width - Ui.Px(18) - verify.Width, ClientSize.Height - Ui.Px(18) - verify.Height);
            cancel.Location = new Point(verify.Left - Ui.Px(10) - cancel.Width, verify.Top);
            again.Location = new Point(Ui.Px(18), verify.Top);
        };
        Shown += delegate { code.Focus(); };
    }

    private void Verify()
    {
        string value = code.Text.Trim();
        if (value.Length != 6)
        {
            status.Text = "Enter the 6 digits from the email.";
            return;
        }

        // Disabling the button blocks a second concurrent request until the callback enables it
        // again.
        verify.Enabled = false;
        status.Text = "";
        // A null error means EnterCode returned without throwing; setting DialogResult to OK then
        // closes the dialog.
        OnWorker(delegate { SiteAccount.EnterCode(waiting, value); }, delegate(string error)
        {
            verify.Enabled = true;
            if (error == null) { DialogResult = DialogResult.OK; return; }
            status.Text = error;
            // On failure the code is selected so the user can type over it at once.
            code.Focus();
            code.SelectAll();
        });
    }

    private void SendAgain()
    {
        again.Enabled = false;
        status.Text = "";
        OnWorker(delegate { SiteAccount.ResendCode(waiting); }, delegate(string error)
        {
            again.Enabled = true;
            // A null error means the resend succeeded, so the status label shows a confirmation in
            // place of an error.
            status.Text = error ?? "New code sent. Check your email.";
        });
    }

    /// <summary>
    /// Runs work on a background thread, which does not keep the process alive. Any exception is
    /// turned into its message, and done is queued to the UI thread with that message, or null on
    /// success.
    /// </summary>
    private void OnWorker(Action work, Action<string> done)
    {
        new Thread(delegate ()
        {
            string error = null;
            try { work(); }
            catch (Exception exception) { error = exception.Message; }
            try
            {
                BeginInvoke((Action)(delegate
                {
                    // The form may have been closed while the work ran, so done is skipped once it
                    // is disposed.
                    if (!IsDisposed) done(error);
                }));
            }
            catch (InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }
}

// Collects a package's version, author and description.
sealed class PackageDialog : Form
{
    private readonly TextBox version;
    private readonly TextBox author;
    private readonly TextBox description;

    /// <summary>
    /// Read by the caller after ShowDialog returns; each value is trimmed on every read.
    /// </summary>
    public string Version { get { return version.Text.Trim(); } }
    public string Author { get { return author.Text.Trim(); } }
    public string Description { get { return description.Text.Trim(); } }

    public PackageDialog(string petName)
    {
        Text = "Make a Package";
        Font = Ui.Body;
        BackColor = Ui.Background;
        ForeColor = Ui.Text;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Ui.Px(440), Ui.Px(300));

        Label intro = Ui.Label(
            petName + " becomes one .petpkg file in your packages folder.",
            Ui.Body, Ui.Text);
        intro.Location = new Point(Ui.Px(18), Ui.Px(16));

        var fields = new List<FieldBox>();
        // Fields sit at x 120, and their tops (48, 88, 128) are 7 units above the caption offsets
        // below, which lines the captions up with each box.
        fields.Add(new FieldBox("Version") { Bounds = new Rectangle(Ui.Px(120), Ui.Px(48), Ui.Px(120), Ui.Px(32)) });
        fields.Add(new FieldBox("Author") { Bounds = new Rectangle(Ui.Px(120), Ui.Px(88), Ui.Px(300), Ui.Px(32)) });
        fields.Add(new FieldBox("Description") { Bounds = new Rectangle(Ui.Px(120), Ui.Px(128), Ui.Px(300), Ui.Px(96)), Multiline = true });
        version = fields[0].Box;
        author = fields[1].Box;
        description = fields[2].Box;

        version.Text = "1.0";
        // Falls back to the Windows user name when nothing is stored under package_author.
        author.Text = Store.Read("package_author") ?? Environment.UserName;
        description.ScrollBars = ScrollBars.Vertical;

        var captions = new List<Control>();
        foreach (Tuple<string, int> caption in new[]
        {
            Tuple.Create("Version", 55),
            Tuple.Create("Author", 95),
            Tuple.Create("Description", 135)
        })
        {
            Label label = Ui.Label(caption.Item1, Ui.Body, Ui.Subtle);
            label.Location = new Point(Ui.Px(18), Ui.Px(caption.Item2));
            captions.Add(label);
        }

        PillButton ok = Ui.Button("Make Package", null);
        // No handler and no checks: OK just closes the dialog, and the caller validates the
        // values.
        ok.DialogResult = DialogResult.OK;
        PillButton cancel = Ui.Button("Cancel", null);
        cancel.DialogResult = DialogResult.Cancel;
        AcceptButton = ok;
        CancelButton = cancel;

        Controls.AddRange(new Control[] { intro });
        Controls.AddRange(fields.ToArray());
        Controls.AddRange(new Control[] { ok, cancel });
        Controls.AddRange(captions.ToArray());
        Load += delegate
        {
            ok.Location = new Point(ClientSize.Width - Ui.Px(18) - ok.Width, ClientSize.Height - Ui.Px(18) - ok.Height);
            cancel.Location = new Point(ok.Left - Ui.Px(10) - cancel.Width, ok.Top);
        };
    }
}
