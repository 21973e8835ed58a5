using System.Text.Json.Serialization;

namespace EvraNex.Launcher.Models;

/// <summary>
/// A one-time ticket for the shop's download, with what the downloaded ZIP must match.
/// </summary>
public class AutorisationTelechargement
{
    [JsonPropertyName("ticket")]
    public string Ticket { get; set; } = string.Empty;

    [JsonPropertyName("nom_fichier")]
    public string NomFichier { get; set; } = string.Empty;

    [JsonPropertyName("hash_sha256")]
    public string HashSha256 { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;
}
