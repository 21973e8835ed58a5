using System.Text.Json.Serialization;

namespace EvraNex.Launcher.Models;

public class PlateformeLauncher
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nom")]
    public string Nom { get; set; } = string.Empty;

    /// <summary>
    /// Names the platform's folder under the games folder, so it may not be blank, ".." or hold a
    /// slash.
    /// </summary>
    [JsonPropertyName("slug")]
    public string Slug { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("possedee")]
    public bool Possedee { get; set; }
}
