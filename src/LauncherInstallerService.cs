/*
 * Downloads a launcher installer over HTTPS into a per-user temp folder, checks its SHA-256
 * through IntegrityService, and can then start it. TelechargerEtVerifierAsync validates the URL,
 * file name and hash before any network call. It streams the response body to disk with progress
 * and deletes the downloaded file on every failure path after the download starts.
 * LancerInstallateur starts an existing file through the shell. Each instance owns one HttpClient,
 * which Dispose releases.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvraNex.Launcher.Services;

/// <summary>
/// Every property is init-only. Reussi leaves Message empty, and only Annule sets EstAnnule.
/// </summary>
public sealed class ResultatMiseAJourLauncher
{
    public bool Succes { get; init; }

    public bool EstAnnule { get; init; }

    public string Message { get; init; } = "";

    public string? FichierInstallateur { get; init; }

    public static ResultatMiseAJourLauncher Reussi(string fichierInstallateur) =>
        new()
        {
            Succes = true,
            FichierInstallateur = fichierInstallateur
        };

    public static ResultatMiseAJourLauncher Erreur(string message) =>
        new()
        {
            Succes = false,
            Message = message
        };

    public static ResultatMiseAJourLauncher Annule() =>
        new()
        {
            Succes = false,
            EstAnnule = true,
            Message = "Mise à jour annulée."
        };
}

public sealed class LauncherInstallerService : IDisposable
{
    private readonly HttpClient _httpClient;

    public LauncherInstallerService()
    {
        // A single client with a ten-minute timeout is reused for every call on this instance.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    public async Task<ResultatMiseAJourLauncher>
        TelechargerEtVerifierAsync(
            string urlTelechargement,
            string nomFichier,
            string hashSha256,
            IProgress<double>? progression = null,
            CancellationToken cancellationToken = default)
    {
        // The path is declared outside the try block so that both catch blocks can delete the
        // file.
        string? fichierDestination = null;

        try
        {
            if (string.IsNullOrWhiteSpace(urlTelechargement))
            {
                return ResultatMiseAJourLauncher.Erreur(
                    "L'adresse de téléchargement est absente.");
            }

            // Only absolute URLs with the https scheme are accepted, so an http address is
            // rejected.
            if (!Uri.TryCreate(
                    urlTelechargement,
                    UriKind.Absolute,
                    out var uri)
                || uri.Scheme != Uri.UriSchemeHttps)
            {
                return ResultatMiseAJourLauncher.Erreur(
                    "L'adresse de téléchargement n'est pas valide ou sécurisée.");
            }

            if (string.IsNullOrWhiteSpace(nomFichier))
            {
                return ResultatMiseAJourLauncher.Erreur(
                    "Le nom de l'installateur est absent.");
            }

            // This applies the same length-only rule as IntegrityService, but earlier, so a bad
            // hash never leads to a download.
            if (string.IsNullOrWhiteSpace(hashSha256)
                || hashSha256.Trim().Length != 64)
            {
                return ResultatMiseAJourLauncher.Erreur(
                    "L'empreinte SHA-256 de l'installateur est invalide.");
            }

            // Path.GetFileName removes any directory part, so on Windows "..\..\setup.exe" becomes
            // "setup.exe" and the file stays inside the update folder.
            var nomSecurise = Path.GetFileName(nomFichier);

            if (string.IsNullOrWhiteSpace(nomSecurise)
                || !nomSecurise.EndsWith(
                    ".exe",
                    StringComparison.OrdinalIgnoreCase))
            {
                return ResultatMiseAJourLauncher.Erreur(
                    "Le fichier de mise à jour n'est pas un installateur valide.");
            }

            var dossier = Path.Combine(
                Path.GetTempPath(),
                "LesEvraNex",
                "LauncherUpdates");

            Directory.CreateDirectory(dossier);

            fichierDestination = Path.Combine(
                dossier,
                nomSecurise);

            // A file left from an earlier download with the same name is removed first.
            if (File.Exists(fichierDestination))
            {
                File.Delete(fichierDestination);
            }

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk instead of being buffered in memory.
            using var reponse = await _httpClient.GetAsync(
                uri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            if (!reponse.IsSuccessStatusCode)
            {
                return ResultatMiseAJourLauncher.Erreur(
                    "Le téléchargement a échoué " +
                    $"({(int)reponse.StatusCode}).");
            }

            // ContentLength may be null or zero, and then no progress is reported during the
            // download.
            var tailleTotale = reponse.Content.Headers.ContentLength;

            await using (var source =
                await reponse.Content.ReadAsStreamAsync(
                    cancellationToken))
            {
                await using var destination = new FileStream(
                    fichierDestination,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    useAsync: true);

                var buffer = new byte[81920];
                long totalTelecharge = 0;

                while (true)
                {
                    var lu = await source.ReadAsync(
                        buffer.AsMemory(0, buffer.Length),
                        cancellationToken);

                    if (lu == 0)
                    {
                        break;
                    }

                    await destination.WriteAsync(
                        buffer.AsMemory(0, lu),
                        cancellationToken);

                    totalTelecharge += lu;

                    // For example, 40,960 bytes out of 81,920 reports 50. Clamp keeps the value at
                    // 100 if more bytes arrive than were announced.
                    if (tailleTotale is > 0)
                    {
                        var pourcentage =
                            (double)totalTelecharge /
                            tailleTotale.Value * 100;

                        progression?.Report(
                            Math.Clamp(
                                pourcentage,
                                0,
                                100));
                    }
                }

                // This scope closes the write handle before hashing. IntegrityService opens the
                // file with FileShare.Read, which cannot coexist with an open write handle.
                await destination.FlushAsync(cancellationToken);
            }

            if (!File.Exists(fichierDestination))
            {
                return ResultatMiseAJourLauncher.Erreur(
                    "Le fichier téléchargé est introuvable.");
            }

            var fichier = new FileInfo(fichierDestination);

            if (fichier.Length <= 0)
            {
                SupprimerSiPresent(fichierDestination);

                return ResultatMiseAJourLauncher.Erreur(
                    "Le fichier téléchargé est vide.");
            }

            var verification =
                await IntegrityService.VerifierSha256Async(
                    fichierDestination,
                    hashSha256,
                    cancellationToken);

            if (verification.EstAnnule)
            {
                SupprimerSiPresent(fichierDestination);
                return ResultatMiseAJourLauncher.Annule();
            }

            // Succes false means the check could not run, and EstValide false means the hash did
            // not match. Both delete the file and pass on the integrity message.
            if (!verification.Succes || !verification.EstValide)
            {
                SupprimerSiPresent(fichierDestination);

                return ResultatMiseAJourLauncher.Erreur(
                    string.IsNullOrWhiteSpace(verification.Message)
                        ? "L'intégrité de la mise à jour n'a pas pu être confirmée."
                        : verification.Message);
            }

            // A final 100 is reported even when no progress was sent during the download.
            progression?.Report(100);

            return ResultatMiseAJourLauncher.Reussi(
                fichierDestination);
        }
        // Only the caller's cancel is one; the client's ten-minute timeout is an error below.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            if (!string.IsNullOrWhiteSpace(fichierDestination))
            {
                SupprimerSiPresent(fichierDestination);
            }

            return ResultatMiseAJourLauncher.Annule();
        }
        catch (Exception exception)
        {
            if (!string.IsNullOrWhiteSpace(fichierDestination))
            {
                SupprimerSiPresent(fichierDestination);
            }

            return ResultatMiseAJourLauncher.Erreur(
                "Impossible de préparer la mise à jour du launcher : " +
                exception.Message);
        }
    }

    /// <summary>
    /// Returns true once the process has started and does not wait for it to exit.
    /// </summary>
    public bool LancerInstallateur(string fichierInstallateur)
    {
        if (string.IsNullOrWhiteSpace(fichierInstallateur)
            || !File.Exists(fichierInstallateur))
        {
            return false;
        }

        // UseShellExecute lets the shell start the executable; a null process, a declined
        // elevation or a file that cannot start reports failure.
        try
        {
            var processus = Process.Start(
                new ProcessStartInfo
                {
                    FileName = fichierInstallateur,
                    UseShellExecute = true
                });

            return processus is not null;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Any failure is swallowed, so cleanup cannot hide the result being returned.
    /// </summary>
    private static void SupprimerSiPresent(string chemin)
    {
        try
        {
            if (File.Exists(chemin))
            {
                File.Delete(chemin);
            }
        }
        catch
        {
            // Nettoyage best-effort.
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
