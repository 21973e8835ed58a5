/*
 * Installs a ZIP archive by extracting it into a sibling staging folder and then swapping that
 * folder in place of the target, which is kept as a backup until the swap succeeds. InstallerAsync
 * checks its inputs, extracts each entry after a path check, and reports progress after every
 * entry. Cancellation and I/O failures become a ResultatInstallation instead of an exception, and
 * the staging folder is removed through SupprimerDossier. ProgressionInstallation carries the
 * entry counts and derives a percentage, while ResultatInstallation is filled only through its
 * three factory methods.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace EvraNex.Launcher.Services;

public static class InstallationService
{
    public static async Task<ResultatInstallation> InstallerAsync(
        string fichierZip,
        string dossierFinal,
        IProgress<ProgressionInstallation>? progression = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(fichierZip))
        {
            return ResultatInstallation.Echec(
                "Le fichier d'installation est introuvable.");
        }

        if (string.IsNullOrWhiteSpace(dossierFinal))
        {
            return ResultatInstallation.Echec(
                "Le dossier d'installation est invalide.");
        }

        // The staging folder is the target path plus a suffix, so C:\X\Jeux\abc becomes
        // C:\X\Jeux\abc.installation. It shares the target's parent, so it is on the same volume
        // that Directory.Move needs.
        var dossierTemporaire =
            dossierFinal + ".installation";

        var dossierSauvegarde =
            dossierFinal + ".ancienne";

        try
        {
            // Any leftover staging folder is wiped so that extraction starts from an empty folder.
            if (Directory.Exists(dossierTemporaire))
            {
                Directory.Delete(
                    dossierTemporaire,
                    recursive: true);
            }

            Directory.CreateDirectory(dossierTemporaire);

            using var archive = ZipFile.OpenRead(fichierZip);
            // The total counts every entry, including directory entries, so progress reaches the
            // total only after the last entry is handled.
            var total = archive.Entries.Count;
            var termine = 0;

            foreach (var entry in archive.Entries)
            {
                // Cancellation is checked once per entry, and CopyToAsync also observes the token
                // while a file is being copied.
                cancellationToken.ThrowIfCancellationRequested();

                var destination = Path.GetFullPath(
                    Path.Combine(
                        dossierTemporaire,
                        entry.FullName));

                // The root ends with a separator, so a sibling such as abc.installation2 cannot
                // pass the prefix test. An entry such as ../x resolves outside the root and throws
                // InvalidDataException, which the handler below turns into the invalid-ZIP
                // failure.
                var racine = Path.GetFullPath(
                    dossierTemporaire + Path.DirectorySeparatorChar);

                if (!destination.StartsWith(
                        racine,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "Le ZIP contient un chemin interdit.");
                }

                // An entry with an empty Name has a FullName that ends in a separator, so it
                // stands for a folder.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destination);
                }
                else
                {
                    var parent = Path.GetDirectoryName(destination);

                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    await using var source = entry.Open();
                    // FileMode.Create overwrites an existing file, so when two entries share a
                    // path, the later one wins.
                    await using var target = new FileStream(
                        destination,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 128 * 1024,
                        useAsync: true);

                    await source.CopyToAsync(
                        target,
                        bufferSize: 128 * 1024,
                        cancellationToken);
                }

                termine++;

                progression?.Report(new ProgressionInstallation
                {
                    ElementsTermines = termine,
                    ElementsTotaux = total
                });
            }

            // An archive with no entries leaves the staging folder empty and is reported as a
            // failure.
            if (!Directory.Exists(dossierTemporaire)
                || Directory.GetFileSystemEntries(dossierTemporaire).Length == 0)
            {
                SupprimerDossier(dossierTemporaire);
                return ResultatInstallation.Echec(
                    "L'installation extraite est vide.");
            }

            // A stale backup is removed first, because Directory.Move fails when its destination
            // already exists.
            if (Directory.Exists(dossierSauvegarde))
            {
                Directory.Delete(
                    dossierSauvegarde,
                    recursive: true);
            }

            // On a first install there is no target folder yet, so nothing is moved to the backup.
            if (Directory.Exists(dossierFinal))
            {
                Directory.Move(
                    dossierFinal,
                    dossierSauvegarde);
            }

            try
            {
                Directory.Move(
                    dossierTemporaire,
                    dossierFinal);
            }
            catch
            {
                // The backup is restored only if the new folder did not take the target's place.
                // The exception is then rethrown to the outer handlers, and types they do not
                // catch reach the caller.
                if (!Directory.Exists(dossierFinal)
                    && Directory.Exists(dossierSauvegarde))
                {
                    Directory.Move(
                        dossierSauvegarde,
                        dossierFinal);
                }

                throw;
            }

            // The backup is deleted only after the new folder is in place.
            if (Directory.Exists(dossierSauvegarde))
            {
                Directory.Delete(
                    dossierSauvegarde,
                    recursive: true);
            }

            return ResultatInstallation.Reussite(dossierFinal);
        }
        catch (OperationCanceledException)
        {
            SupprimerDossier(dossierTemporaire);
            return ResultatInstallation.Annule();
        }
        catch (InvalidDataException)
        {
            SupprimerDossier(dossierTemporaire);
            return ResultatInstallation.Echec(
                "Le fichier ZIP est invalide ou contient une structure interdite.");
        }
        catch (UnauthorizedAccessException)
        {
            SupprimerDossier(dossierTemporaire);
            return ResultatInstallation.Echec(
                "Windows refuse l'accès au dossier d'installation.");
        }
        catch (IOException exception)
        {
            SupprimerDossier(dossierTemporaire);
            return ResultatInstallation.Echec(
                "Impossible de terminer l'installation : " + exception.Message);
        }
    }

    /// <summary>
    /// Any failure during cleanup is swallowed, so cleanup never replaces the result that is being
    /// returned.
    /// </summary>
    private static void SupprimerDossier(string dossier)
    {
        try
        {
            if (Directory.Exists(dossier))
            {
                Directory.Delete(dossier, recursive: true);
            }
        }
        catch
        {
            // Le nettoyage est best-effort.
        }
    }
}

/// <summary>
/// Reports progress as a count of finished entries out of the archive's total entry count.
/// </summary>
public class ProgressionInstallation
{
    public int ElementsTermines { get; set; }

    public int ElementsTotaux { get; set; }

    /// <summary>
    /// For example, 3 entries finished out of 12 gives 25.0. A total of 0 or less gives 0 instead
    /// of dividing by zero.
    /// </summary>
    public double Pourcentage =>
        ElementsTotaux <= 0
            ? 0
            : ElementsTermines * 100d / ElementsTotaux;
}

/// <summary>
/// The setters are private, so only Reussite, Echec and Annule build a result. Succes and EstAnnule
/// tell the three outcomes apart, and DossierInstallation is set only on success.
/// </summary>
public class ResultatInstallation
{
    public bool Succes { get; private set; }

    public bool EstAnnule { get; private set; }

    public string Message { get; private set; } = string.Empty;

    public string? DossierInstallation { get; private set; }

    public static ResultatInstallation Reussite(string dossier)
    {
        return new ResultatInstallation
        {
            Succes = true,
            EstAnnule = false,
            Message = "Installation terminée.",
            DossierInstallation = dossier
        };
    }

    public static ResultatInstallation Echec(string message)
    {
        return new ResultatInstallation
        {
            Succes = false,
            EstAnnule = false,
            Message = message
        };
    }

    public static ResultatInstallation Annule()
    {
        return new ResultatInstallation
        {
            Succes = false,
            EstAnnule = true,
            Message = "Installation annulée."
        };
    }
}
