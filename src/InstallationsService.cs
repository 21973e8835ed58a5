/*
 * Keeps the list of locally installed platforms in one JSON file, with at most one entry per
 * PlateformeId, because EnregistrerAsync removes any existing entry before adding the new one. A
 * process-wide semaphore serializes every read and write. Writes go to a ".tmp" file that then
 * replaces the real file, so a failed write leaves the previous contents in place. Unreadable data
 * is treated as an empty list when loading.
 */
using System.Text.Json;
using EvraNex.Launcher.Models;

namespace EvraNex.Launcher.Services;

public static class InstallationsService
{
    /// <summary>
    /// One permit, not reentrant: a method holding it must not call another method of this class
    /// that waits on it, or it would deadlock.
    /// </summary>
    private static readonly SemaphoreSlim Verrou = new(1, 1);

    private static readonly JsonSerializerOptions OptionsJson = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Missing, empty, "null" or corrupt contents all give an empty list; no exception reaches the
    /// caller.
    /// </summary>
    public static async Task<List<InstallationLocale>> ChargerAsync()
    {
        await Verrou.WaitAsync();

        try
        {
            LauncherPathsService.InitialiserDossiers();

            var fichier = LauncherPathsService.FichierInstallations;

            if (!File.Exists(fichier))
            {
                return new List<InstallationLocale>();
            }

            var json = await File.ReadAllTextAsync(fichier);

            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<InstallationLocale>();
            }

            return JsonSerializer.Deserialize<List<InstallationLocale>>(json, OptionsJson)
                ?? new List<InstallationLocale>();
        }
        catch
        {
            // Fichier local invalide : on repart proprement.
            return new List<InstallationLocale>();
        }
        finally
        {
            Verrou.Release();
        }
    }

    public static async Task<InstallationLocale?> TrouverAsync(int plateformeId)
    {
        var installations = await ChargerAsync();

        // Returns null when the platform has no entry.
        return installations.FirstOrDefault(installation => installation.PlateformeId == plateformeId);
    }

    /// <summary>
    /// Validation throws before taking the lock, so invalid input never touches the file.
    /// </summary>
    public static async Task EnregistrerAsync(InstallationLocale installation)
    {
        if (installation == null)
        {
            throw new ArgumentNullException(nameof(installation));
        }

        if (installation.PlateformeId <= 0)
        {
            throw new ArgumentException("L'identifiant de plateforme est invalide.", nameof(installation));
        }

        if (string.IsNullOrWhiteSpace(installation.Slug))
        {
            throw new ArgumentException("Le slug de la plateforme est obligatoire.", nameof(installation));
        }

        if (string.IsNullOrWhiteSpace(installation.Dossier))
        {
            throw new ArgumentException("Le dossier d'installation est obligatoire.", nameof(installation));
        }

        await Verrou.WaitAsync();

        try
        {
            LauncherPathsService.InitialiserDossiers();

            var fichier = LauncherPathsService.FichierInstallations;

            var installations = new List<InstallationLocale>();

            if (File.Exists(fichier))
            {
                try
                {
                    var json = await File.ReadAllTextAsync(fichier);

                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        installations = JsonSerializer.Deserialize<List<InstallationLocale>>(json, OptionsJson)
                            ?? new List<InstallationLocale>();
                    }
                }
                catch
                {
                    // A corrupt file counts as empty, so this save rewrites the file with only the
                    // new entry and drops all earlier ones.
                    installations = new List<InstallationLocale>();
                }
            }

            // Replace rather than append: an entry with the same PlateformeId is removed first.
            installations.RemoveAll(element => element.PlateformeId == installation.PlateformeId);
            installations.Add(installation);

            var temporaire = fichier + ".tmp";
            var contenu = JsonSerializer.Serialize(installations, OptionsJson);

            await File.WriteAllTextAsync(temporaire, contenu);

            // Overwrite is needed because the real file usually already exists.
            File.Move(temporaire, fichier, overwrite: true);
        }
        finally
        {
            Verrou.Release();
        }
    }

    /// <summary>
    /// A missing or unreadable file is left untouched, and nothing is written.
    /// </summary>
    public static async Task SupprimerAsync(int plateformeId)
    {
        await Verrou.WaitAsync();

        try
        {
            var fichier = LauncherPathsService.FichierInstallations;

            if (!File.Exists(fichier))
            {
                return;
            }

            List<InstallationLocale> installations;

            try
            {
                var json = await File.ReadAllTextAsync(fichier);
                installations = JsonSerializer.Deserialize<List<InstallationLocale>>(json, OptionsJson)
                    ?? new List<InstallationLocale>();
            }
            catch
            {
                return;
            }

            installations.RemoveAll(installation => installation.PlateformeId == plateformeId);

            var temporaire = fichier + ".tmp";
            var contenu = JsonSerializer.Serialize(installations, OptionsJson);

            await File.WriteAllTextAsync(temporaire, contenu);

            File.Move(temporaire, fichier, overwrite: true);
        }
        finally
        {
            Verrou.Release();
        }
    }
}
