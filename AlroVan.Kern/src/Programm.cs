/*
 * Holds fixed version, display name and product identifier strings.
 */
namespace AlroVan.Kern;

public static class Programm
{
    public const string Version = "0.2.6";
    public const string Name = "LANVEDOR Passwortmanager";
    public const string Produkt = "lanvedor-passwort-windows";
}
