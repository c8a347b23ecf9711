// Stand-in for the maker's shared library "LanvedorGemeinsam", which this project can't have:
// a plain borderless start picture with the program's name and a progress bar.
using System.Drawing;
using System.Windows.Forms;

namespace LanvedorGemeinsam;

public sealed class LanvedorStartBild
{
    private readonly Form? bild;
    private readonly int schritte;
    private int stand;

    public LanvedorStartBild(Form besitzer, string titel, Icon? symbol, Color hg, Color akzent, bool englisch, int schritte, bool zeigen)
    {
        this.schritte = Math.Max(1, schritte);
        if (!zeigen) return;
        var schrift = hg.GetBrightness() > 0.55f ? Color.Black : Color.White;
        bild = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false,
            TopMost = true, Size = new Size(440, 170), BackColor = hg, Text = titel,
        };
        bild.Paint += (_, e) =>
        {
            var g = e.Graphics;
            if (symbol != null) g.DrawIcon(symbol, new Rectangle(24, 30, 48, 48));
            using var gross = new Font("Segoe UI", 15f, FontStyle.Bold);
            using var klein = new Font("Segoe UI", 9.5f);
            using var pinsel = new SolidBrush(schrift);
            g.DrawString(titel, gross, pinsel, 86, 32);
            g.DrawString(englisch ? "Starting…" : "Wird gestartet…", klein, pinsel, 88, 66);
            using var bahn = new SolidBrush(Color.FromArgb(50, akzent));
            using var balken = new SolidBrush(akzent);
            g.FillRectangle(bahn, 24, 120, 392, 6);
            g.FillRectangle(balken, 24, 120, 392 * stand / this.schritte, 6);
        };
        besitzer.FormClosed += (_, _) => Fertig();
        bild.Show();
        bild.Update();
    }

    /// Der Balken steht auf n von schritte.
    public void Schritt(int n)
    {
        stand = Math.Clamp(n, 0, schritte);
        if (bild is { IsDisposed: false }) { bild.Invalidate(); bild.Update(); }
    }

    public void Fertig()
    {
        if (bild is { IsDisposed: false }) bild.Close();
    }
}
