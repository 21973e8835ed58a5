using System.Text.Json.Serialization;

namespace EvraNex.Launcher.Models;

/// <summary>
/// The account that a valid token belongs to.
/// </summary>
public class SessionServeur
{
    [JsonPropertyName("compte")]
    public CompteLauncher Compte { get; set; } = new();
}
