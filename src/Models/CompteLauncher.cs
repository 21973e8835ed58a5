/*
 * The account the server returns with a sign-in or a session check: id, pseudo and email.
 */
using System.Text.Json.Serialization;

namespace EvraNex.Launcher.Models;

public class CompteLauncher
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("pseudo")]
    public string Pseudo { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;
}
