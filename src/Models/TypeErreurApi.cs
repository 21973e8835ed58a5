namespace EvraNex.Launcher.Models;

/// <summary>
/// Why an API call failed; Aucune when it succeeded.
/// </summary>
public enum TypeErreurApi
{
    Aucune,
    Serveur,
    Session,
    Timeout,
    Reseau
}
