using System.Text.Json.Serialization;

namespace EvraNex.Launcher.Models;

/// <summary>
/// The launcher's latest version and where its installer is.
/// </summary>
public class VersionLauncher
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("url_telechargement")]
    public string UrlTelechargement { get; set; } = string.Empty;

    [JsonPropertyName("nom_fichier")]
    public string NomFichier { get; set; } = string.Empty;

    [JsonPropertyName("hash_sha256")]
    public string HashSha256 { get; set; } = string.Empty;
}
