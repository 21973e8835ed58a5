/*
 * Reads and writes a JSON manifest in an installation folder that records the installed platform's
 * slug, versions and executable. LireAsync returns null when the folder, the file or its content
 * is missing or unreadable. EcrireAsync stamps the current UTC date, then writes through a
 * temporary file that is moved over the manifest.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvraNex.Launcher.Services;

public sealed class PlatformManifest
{
    public int Schema { get; set; } = 1;

    public int PlateformeId { get; set; }

    public string Slug { get; set; } = "";

    public string Version { get; set; } = "";

    public string VersionBase { get; set; } = "";

    public string Executable { get; set; } = "";

    public DateTime DateMiseAJour { get; set; } =
        DateTime.UtcNow;
}

public static class PlatformManifestService
{
    public const string NomFichier =
        "telberia-platform.json";

    /// <summary>
    /// Indented output keeps the file readable, and case-insensitive names let properties written
    /// in another casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static string ObtenirChemin(
        string dossierInstallation)
    {
        return Path.Combine(
            dossierInstallation,
            NomFichier);
    }

    public static async Task<PlatformManifest?> LireAsync(
        string dossierInstallation)
    {
        if (string.IsNullOrWhiteSpace(dossierInstallation))
        {
            return null;
        }

        var chemin = ObtenirChemin(dossierInstallation);

        if (!File.Exists(chemin))
        {
            return null;
        }

        // Any read or parse error returns null, so a corrupt manifest is treated the same as a
        // missing one.
        try
        {
            var json = await File.ReadAllTextAsync(chemin);

            return string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<PlatformManifest>(
                    json,
                    Options);
        }
        catch
        {
            return null;
        }
    }

    public static async Task EcrireAsync(
        string dossierInstallation,
        PlatformManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(dossierInstallation))
        {
            throw new ArgumentException(
                "Dossier d'installation absent.",
                nameof(dossierInstallation));
        }

        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        Directory.CreateDirectory(dossierInstallation);

        var chemin = ObtenirChemin(dossierInstallation);
        // The JSON goes to a .tmp file first and is then moved over the manifest with overwrite.
        // Readers therefore see the old or the new content, not a partly written file.
        var temporaire = chemin + ".tmp";

        // The date is set on the object passed in, so the caller's instance also carries the new
        // timestamp.
        manifest.DateMiseAJour = DateTime.UtcNow;

        var json = JsonSerializer.Serialize(
            manifest,
            Options);

        await File.WriteAllTextAsync(
            temporaire,
            json);

        File.Move(
            temporaire,
            chemin,
            overwrite: true);
    }
}
