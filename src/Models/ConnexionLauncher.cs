/*
 * The sign-in answer: a token, how many days it lasts, and the account it belongs to.
 */
using System.Text.Json.Serialization;

namespace EvraNex.Launcher.Models;

public class ConnexionLauncher
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("expiration_jours")]
    public int ExpirationJours { get; set; }

    [JsonPropertyName("compte")]
    public CompteLauncher Compte { get; set; } = new();
}
