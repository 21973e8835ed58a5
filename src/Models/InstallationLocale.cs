namespace EvraNex.Launcher.Models;

/// <summary>
/// One installed platform in Data/installations.json.
/// </summary>
public class InstallationLocale
{
    public int PlateformeId { get; set; }

    public string Slug { get; set; } = string.Empty;

    public string Dossier { get; set; } = string.Empty;
}
