namespace AlroVan;

/// <summary>Das Menü am Tray-Symbol in den Farben der Seite; die Farben werden beim Zeichnen gelesen.</summary>
internal sealed class Menue
{
    public Color Hg { get; set; } = Color.FromArgb(7, 13, 22);
    public Color Akzent { get; set; } = Color.FromArgb(24, 200, 255);

    public static ContextMenuStrip Neu(Menue farben) => new() { Renderer = new Maler(farben), ShowImageMargin = false };

    public static ToolStripItem Eintrag(string text, EventHandler klick, bool fett)
    {
        var eintrag = new ToolStripMenuItem(text, null, klick);
        if (fett) eintrag.Font = new Font(eintrag.Font, FontStyle.Bold);
        return eintrag;
    }

    private sealed class Maler(Menue f) : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var b = new SolidBrush(f.Hg);
            e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var p = new Pen(f.Akzent);
            e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Der gewählte Eintrag bekommt einen Hauch der Akzentfarbe.
            using var b = new SolidBrush(e.Item.Selected ? Color.FromArgb(70, f.Akzent) : f.Hg);
            e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = Farben.Schrift(f.Hg);
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var p = new Pen(Color.FromArgb(90, f.Akzent));
            int y = e.Item.Height / 2;
            e.Graphics.DrawLine(p, 4, y, e.Item.Width - 4, y);
        }
    }
}
