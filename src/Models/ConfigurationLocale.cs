namespace EvraNex.Launcher.Models;

/// <summary>
/// The device identity kept in Data/config.json.
/// </summary>
public class ConfigurationLocale
{
    public string IdentifiantAppareil { get; set; } = string.Empty;

    public string NomAppareil { get; set; } = string.Empty;

    public string Systeme { get; set; } = string.Empty;

    public DateTime DateCreation { get; set; }
}
