/*
 * Saves the session as indented JSON. The launcher's folders are created first so the file has a
 * folder to go into, and each call replaces the whole file.
 */
using System.Text.Json;
using EvraNex.Launcher.Models;

namespace EvraNex.Launcher.Services;

/// <summary>
/// Writes the signed-in session to Data/session.json.
/// </summary>
public static class SessionService
{
    private static readonly JsonSerializerOptions OptionsJson = new()
    {
        WriteIndented = true
    };

    public static async Task EnregistrerAsync(SessionLocale session)
    {
        LauncherPathsService.InitialiserDossiers();

        var contenu = JsonSerializer.Serialize(session, OptionsJson);

        await File.WriteAllTextAsync(LauncherPathsService.FichierSession, contenu);
    }
}
