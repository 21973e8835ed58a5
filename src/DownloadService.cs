/*
 * Downloads a file by ticket into a temporary ".download" file, resuming from its current length
 * with an HTTP Range request and renaming it to the final name only when it is complete. The
 * response status and headers decide between resuming (206), restarting (200), treating the file
 * as already complete (416 with a matching size) or failing. Each read has its own 60-second
 * inactivity limit, and progress is reported after every block. Failures come back as
 * ResultatTelechargement values and leave the partial file on disk for the next attempt.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace EvraNex.Launcher.Services;

public sealed class DownloadService : IDisposable
{
    /// <summary>
    /// The ticket is appended as an escaped query parameter on this address.
    /// </summary>
    private static string UrlTelechargement => ApiService.UrlBoutique + "telecharger-launcher.php";

    /// <summary>
    /// Délai maximal sans réception d'aucun octet.
    ///
    /// Ce n'est pas un délai total du téléchargement :
    /// un gros jeu peut durer longtemps s'il continue de recevoir des données.
    /// Il protège seulement contre un serveur volontairement lent ou bloqué.
    /// </summary>
    private static readonly TimeSpan DelaiInactivite = TimeSpan.FromSeconds(60);

    private readonly HttpClient _httpClient;

    public DownloadService()
    {
        // No overall timeout, because large files may take hours; stalls are caught by the
        // per-read inactivity limit instead.
        _httpClient = new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public async Task<ResultatTelechargement> TelechargerAsync(
        string ticket,
        string fichierDestination,
        IProgress<ProgressionTelechargement>? progression = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ticket))
        {
            return ResultatTelechargement.Echec("Ticket de téléchargement absent.");
        }

        if (string.IsNullOrWhiteSpace(fichierDestination))
        {
            return ResultatTelechargement.Echec("Destination du téléchargement absente.");
        }

        // All received bytes go to this file; the destination name only appears once the final
        // move succeeds.
        var fichierTemporaire = fichierDestination + ".download";

        try
        {
            var dossier = Path.GetDirectoryName(fichierDestination);

            if (!string.IsNullOrWhiteSpace(dossier))
            {
                Directory.CreateDirectory(dossier);
            }

            long octetsDejaPresents = 0;

            /*
             * Si l'utilisateur a fermé le launcher en plein milieu,
             * le fichier .download encore présent peut être repris.
             */
            if (File.Exists(fichierTemporaire))
            {
                // The size of a leftover partial file becomes the resume offset.
                octetsDejaPresents = new FileInfo(fichierTemporaire).Length;
            }

            var url = UrlTelechargement + "?ticket=" + Uri.EscapeDataString(ticket);

            using var requete = new HttpRequestMessage(HttpMethod.Get, url);

            if (octetsDejaPresents > 0)
            {
                // Open-ended range: asks for everything from this offset to the end of the file.
                requete.Headers.Range = new RangeHeaderValue(octetsDejaPresents, null);
            }

            using var reponse = await _httpClient.SendAsync(
                requete,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            if (reponse.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // A 416 reply can state the full size in Content-Range; with 1,000 bytes on disk
                // and a stated size of 1,000, the local file is already complete.
                var totalExistant = reponse.Content.Headers.ContentRange?.Length;

                if (octetsDejaPresents > 0 && totalExistant.HasValue && octetsDejaPresents == totalExistant.Value)
                {
                    if (File.Exists(fichierDestination))
                    {
                        File.Delete(fichierDestination);
                    }

                    // File.Move without overwrite fails if the target exists, hence the delete
                    // just before.
                    File.Move(fichierTemporaire, fichierDestination);
                    return ResultatTelechargement.Reussite(fichierDestination, octetsDejaPresents);
                }

                return ResultatTelechargement.Echec("Le serveur a refusé la reprise du téléchargement.");
            }

            if (!reponse.IsSuccessStatusCode)
            {
                string message;

                try
                {
                    // The server's error text becomes the user-facing message when it can be read
                    // and is not blank.
                    message = await reponse.Content.ReadAsStringAsync(cancellationToken);
                }
                catch
                {
                    message = "";
                }

                if (string.IsNullOrWhiteSpace(message))
                {
                    message = "Le serveur a refusé le téléchargement.";
                }

                return ResultatTelechargement.Echec(message.Trim());
            }

            // A resume is accepted only on 206; a 200 reply to a Range request means the whole
            // file is coming again.
            bool repriseAcceptee = octetsDejaPresents > 0 && reponse.StatusCode == HttpStatusCode.PartialContent;

            if (octetsDejaPresents > 0 && !repriseAcceptee)
            {
                // Resetting the offset makes the stream open with FileMode.Create, which truncates
                // the stale partial data.
                octetsDejaPresents = 0;
            }

            if (repriseAcceptee)
            {
                /*
                 * Même une réponse 206 doit être vérifiée.
                 *
                 * Si le serveur renvoie une plage différente du fichier local,
                 * continuer en mode Append corromprait silencieusement le jeu.
                 */
                var plageRecue = reponse.Content.Headers.ContentRange;

                // With 400 bytes on disk, the range received must start at byte 400.
                if (plageRecue == null || plageRecue.From != octetsDejaPresents)
                {
                    return ResultatTelechargement.Echec(
                        "Le serveur a retourné une plage de téléchargement incorrecte.");
                }
            }

            /*
             * Content-Range doit avoir la priorité quand il est présent.
             * Pendant une reprise, Content-Length ne représente souvent que
             * la plage envoyée et non la taille finale totale du fichier.
             */
            long? tailleTotale = null;

            // Example: 400 MB on disk and a 206 with Content-Length of 600 MB but no full size in
            // Content-Range gives a total of 1,000 MB.
            var tailleDepuisPlage = reponse.Content.Headers.ContentRange?.Length;

            if (tailleDepuisPlage.HasValue)
            {
                tailleTotale = tailleDepuisPlage.Value;
            }
            else if (reponse.Content.Headers.ContentLength.HasValue)
            {
                var contenuRestant = reponse.Content.Headers.ContentLength.Value;

                tailleTotale = repriseAcceptee
                    ? octetsDejaPresents + contenuRestant
                    : contenuRestant;
            }

            long totalRecu = repriseAcceptee ? octetsDejaPresents : 0;

            /*
             * Si une partie du fichier temporaire est déjà présente,
             * Range commence après ces octets.
             *
             * Si le serveur ne reconnaît pas Range et répond 200 OK,
             * le fichier est repris depuis le début.
             * Il ne faut alors jamais utiliser Append,
             * sinon le jeu serait concaténé deux fois.
             */
            progression?.Report(new ProgressionTelechargement
            {
                OctetsTelecharges = totalRecu,
                OctetsTotaux = tailleTotale
            });

            await using (
                var source = await reponse.Content.ReadAsStreamAsync(cancellationToken)
            )
            await using (
                var destination = new FileStream(
                    fichierTemporaire,
                    repriseAcceptee ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    131072,
                    useAsync: true
                )
            )
            {
                // 128 KiB, the same as the FileStream buffer size.
                var tampon = new byte[131072];

                while (true)
                {
                    // The linked token is cancelled either by the caller or by the 60-second
                    // timer, whichever comes first.
                    using var lectureCancellation =
                        CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                    /*
                     * Un nouveau CancellationTokenSource est créé à chaque
                     * lecture. Un téléchargement de plusieurs gigaoctets
                     * peut donc rester toujours en cours pendant que ses propres
                     * blocs servent d'indicateur d'activité.
                     */
                    lectureCancellation.CancelAfter(DelaiInactivite);

                    int lu;

                    try
                    {
                        lu = await source.ReadAsync(tampon.AsMemory(0, tampon.Length), lectureCancellation.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Flushes what was already written so the next attempt resumes from
                            // the true length; a flush error is ignored because a failure is
                            // returned anyway.
                            await destination.FlushAsync(CancellationToken.None);
                        }
                        catch
                        {
                        }

                        return ResultatTelechargement.Echec(
                            "Le serveur n'envoie plus de données. Le téléchargement partiel a été conservé. Cliquez sur Réessayer pour reprendre.");
                    }

                    // A read of zero bytes marks the end of the response stream.
                    if (lu <= 0)
                    {
                        break;
                    }

                    await destination.WriteAsync(tampon.AsMemory(0, lu), cancellationToken);

                    totalRecu += lu;

                    progression?.Report(new ProgressionTelechargement
                    {
                        OctetsTelecharges = totalRecu,
                        OctetsTotaux = tailleTotale
                    });
                }

                await destination.FlushAsync(cancellationToken);
            }

            // Example: an expected total of 1,000 bytes with only 900 received means a truncated
            // transfer; the partial file stays for a retry.
            if (tailleTotale.HasValue && totalRecu != tailleTotale.Value)
            {
                return ResultatTelechargement.Echec(
                    "Le téléchargement a été interrompu avant la fin. Les données déjà reçues ont été conservées. Cliquez sur Réessayer pour reprendre.");
            }

            if (File.Exists(fichierDestination))
            {
                File.Delete(fichierDestination);
            }

            File.Move(fichierTemporaire, fichierDestination);

            return ResultatTelechargement.Reussite(fichierDestination, totalRecu);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation by the caller's token, during the request or the copy, is reported
            // as cancelled rather than failed.
            return ResultatTelechargement.Annule();
        }
        catch (HttpRequestException)
        {
            return ResultatTelechargement.Echec(
                "La connexion au serveur de téléchargement a été interrompue. Les données déjà téléchargées ont été conservées. Cliquez sur Réessayer pour reprendre.");
        }
        catch (IOException)
        {
            // Covers disk write errors; the partial file is kept as it is.
            return ResultatTelechargement.Echec(
                "Impossible d'écrire correctement le fichier sur le disque. Le téléchargement partiel a été conservé.");
        }
        catch (UnauthorizedAccessException)
        {
            return ResultatTelechargement.Echec(
                "Windows refuse l'accès au dossier de téléchargement.");
        }
        catch (Exception)
        {
            return ResultatTelechargement.Echec(
                "Une erreur inattendue est survenue pendant le téléchargement. Les données déjà téléchargées ont été conservées.");
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}

/// <summary>
/// Progress snapshot sent after the request starts and after each block; OctetsTotaux stays null
/// when no size header was given.
/// </summary>
public class ProgressionTelechargement
{
    public long OctetsTelecharges { get; set; }
    public long? OctetsTotaux { get; set; }

    public double? Pourcentage
    {
        get
        {
            if (!OctetsTotaux.HasValue || OctetsTotaux.Value <= 0)
            {
                return null;
            }

            // Example: 50 of 200 bytes gives 25.0; an unknown or non-positive total gives null.
            return (double)OctetsTelecharges / OctetsTotaux.Value * 100.0;
        }
    }

    /// <summary>
    /// Binary megabytes: 5,242,880 bytes gives 5.0.
    /// </summary>
    public double MegaOctetsTelecharges => OctetsTelecharges / 1024.0 / 1024.0;

    public double? MegaOctetsTotaux
    {
        get
        {
            if (!OctetsTotaux.HasValue)
            {
                return null;
            }

            return OctetsTotaux.Value / 1024.0 / 1024.0;
        }
    }
}

/// <summary>
/// Outcome of a download; only Reussite sets Fichier and OctetsTelecharges.
/// </summary>
public class ResultatTelechargement
{
    public bool Succes { get; private set; }
    public bool EstAnnule { get; private set; }
    public string Message { get; private set; } = string.Empty;
    public string? Fichier { get; private set; }
    public long OctetsTelecharges { get; private set; }

    public static ResultatTelechargement Reussite(string fichier, long octets)
    {
        return new ResultatTelechargement
        {
            Succes = true,
            EstAnnule = false,
            Message = "Téléchargement terminé.",
            Fichier = fichier,
            OctetsTelecharges = octets
        };
    }

    public static ResultatTelechargement Echec(string message)
    {
        return new ResultatTelechargement
        {
            Succes = false,
            EstAnnule = false,
            Message = message
        };
    }

    /// <summary>
    /// Distinguished from Echec by EstAnnule, so a cancellation can be told apart from a failure.
    /// </summary>
    public static ResultatTelechargement Annule()
    {
        return new ResultatTelechargement
        {
            Succes = false,
            EstAnnule = true,
            Message = "Téléchargement interrompu. Les données déjà reçues ont été conservées."
        };
    }
}
