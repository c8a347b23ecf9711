namespace AlroVan;

/// <summary>Die Farben der Seite, mit denen die eigenen kleinen Fenster zeichnen; Hauptfenster setzt sie.</summary>
internal sealed class Farben
{
    public Color Hg { get; set; } = Color.FromArgb(7, 13, 22);
    public Color Akzent { get; set; } = Color.FromArgb(24, 200, 255);

    /// Schrift hell auf dunklem Grund, dunkel auf hellem.
    public static Color Schrift(Color hg) => hg.GetBrightness() > 0.55f ? Color.FromArgb(20, 24, 32) : Color.FromArgb(235, 240, 248);
}
