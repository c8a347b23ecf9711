namespace AlroVan;

/// <summary>
/// Eine Anmeldung aus mehreren wählen: Enter oder Doppelklick gibt ihre id, Esc oder das
/// Verlassen des Fensters gibt null.
/// </summary>
internal sealed class Auswahl : Form
{
    private readonly Action<string?> fertig;
    private bool gemeldet;

    public Auswahl(Farben farben, string titel, List<(string id, string name, string benutzer)> liste, Action<string?> fertig)
    {
        this.fertig = fertig;
        Text = titel;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = farben.Akzent;
        Padding = new Padding(1);
        Font = new Font("Segoe UI", 10f);
        Size = new Size(360, Math.Min(60 + liste.Count * 24, 420));

        var kopf = new Label { Text = titel, Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 6, 8, 0), BackColor = farben.Hg, ForeColor = Farben.Schrift(farben.Hg), Font = new Font(Font, FontStyle.Bold) };
        var box = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, BackColor = farben.Hg, ForeColor = Farben.Schrift(farben.Hg) };
        foreach (var (_, name, benutzer) in liste) box.Items.Add(benutzer == "" ? name : name + "  ·  " + benutzer);
        if (liste.Count > 0) box.SelectedIndex = 0;
        Controls.Add(box);
        Controls.Add(kopf);

        void Nehmen() { if (box.SelectedIndex >= 0) Melden(liste[box.SelectedIndex].id); }
        box.DoubleClick += (_, _) => Nehmen();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = true; Nehmen(); }
            else if (e.KeyCode == Keys.Escape) { e.Handled = true; Melden(null); }
        };
        Deactivate += (_, _) => Melden(null);
        FormClosed += (_, _) => Melden(null);

        var flaeche = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(Math.Clamp(Cursor.Position.X, flaeche.Left, flaeche.Right - Width), Math.Clamp(Cursor.Position.Y, flaeche.Top, flaeche.Bottom - Height));
        Shown += (_, _) => { Activate(); box.Focus(); };
    }

    /// Meldet genau einmal und schließt.
    private void Melden(string? id)
    {
        if (gemeldet) return;
        gemeldet = true;
        try { BeginInvoke(Close); } catch { }
        fertig(id);
    }
}
