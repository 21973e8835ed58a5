/*
 * The session that SessionService writes as indented JSON. The sign-in test reads Token, CompteId
 * and Email back from it.
 */
namespace EvraNex.Launcher.Models;

/// <summary>
/// The signed-in session kept in Data/session.json.
/// </summary>
public class SessionLocale
{
    public string Token { get; set; } = string.Empty;

    public int ExpirationJours { get; set; }

    public DateTime DateEnregistrement { get; set; }

    public int CompteId { get; set; }

    public string Pseudo { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;
}
