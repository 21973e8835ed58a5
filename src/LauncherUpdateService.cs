/*
 * Fetches the latest launcher version through ApiService and compares two version strings to
 * decide whether an update exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EvraNex.Launcher.Models;

namespace EvraNex.Launcher.Services;

public class LauncherUpdateService
{
    private readonly ApiService _apiService;

    public LauncherUpdateService(
        ApiService apiService)
    {
        _apiService = apiService;
    }

    public async Task<ReponseApi<VersionLauncher>>
        RecupererDerniereVersionAsync(
            CancellationToken cancellationToken = default)
    {
        return await _apiService
            .PostAsync<VersionLauncher>(
                "version-launcher.php",
                cancellationToken: cancellationToken);
    }

    public bool NouvelleVersionDisponible(
        string versionActuelle,
        string versionServeur)
    {
        // If either string fails to parse, the method returns false, so a malformed version never
        // signals an update. Parts are compared as numbers, so "1.10" is newer than "1.9".
        if (!Version.TryParse(
                versionActuelle,
                out var actuelle))
        {
            return false;
        }

        if (!Version.TryParse(
                versionServeur,
                out var dernière))
        {
            return false;
        }

        return dernière > actuelle;
    }
}
