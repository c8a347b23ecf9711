namespace AlroVan.Kern;

/// Die Schnittstelle zum Betriebssystem beim Netzlaufwerk.
public interface ILaufwerkSystem
{
    /// Das verbundene Ziel des Buchstabens, oder null.
    string Verbunden(string buchstabe);

    /// Ob ein Ziel innerhalb der Wartezeit zu erreichen ist.
    bool Erreichbar(string pfad, int ms);

    /// <summary>
    /// The password is passed as plain text, so the caller holds it in memory until this returns.
    /// </summary>
    int Verbinden(string buchstabe, string pfad, string benutzer, string passwort, bool dauerhaft);

    int Trennen(string name, bool erzwingen);

    /// Schreibt die Anmeldung fuer das Ziel.
    bool AnmeldungSchreiben(string ziel, string benutzer, string passwort);

    /// Alle verbundenen Laufwerke mit ihrem Ziel.
    List<(string Buchstabe, string Pfad)> AlleVerbundenen();
}
