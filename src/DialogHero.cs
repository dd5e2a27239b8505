/*
 * Draws a header band that is docked to the top of a dialog, showing a night-style background with
 * the logo, a title and a subtitle, all painted in OnPaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

sealed class DialogHero : Panel
{
    private readonly string title, subtitle;
    public DialogHero(string title, string subtitle)
    {
        this.title = title;
        this.subtitle = subtitle;
        // Double buffering lets the full repaint in OnPaint happen without visible flicker.
        DoubleBuffered = true;
        Dock = DockStyle.Top;
        Height = Ui.Px(112);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Ui.PaintNight(g, ClientRectangle);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        Ui.Quality(g);
        g.DrawImage(Ui.Logo, new Rectangle(Ui.Px(24), Ui.Px(26), Ui.Px(60), Ui.Px(60)));
        TextRenderer.DrawText(g, title, Ui.Title, new Point(Ui.Px(98), Ui.Px(28)), Ui.OnNight);
        // When Ui.HC is set, the subtitle uses the title's colour; otherwise it uses a fixed
        // lighter tint.
        TextRenderer.DrawText(g, subtitle, Ui.Body, new Point(Ui.Px(100), Ui.Px(64)), Ui.HC ? Ui.OnNight : Color.FromArgb(188, 226, 222));
    }
}
