/*
 * Computes the SHA-256 of a file and compares it with an expected hex string, ignoring case.
 * Missing input, read errors and cancellation become a ResultatIntegrite failure instead of an
 * exception. A hash mismatch counts as a completed check that reports the file as not valid.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace EvraNex.Launcher.Services;

public static class IntegrityService
{
    public static async Task<ResultatIntegrite> VerifierSha256Async(
        string cheminFichier,
        string hashAttendu,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(cheminFichier))
        {
            return ResultatIntegrite.Echec(
                "Le fichier à vérifier n'est pas défini.");
        }

        if (!File.Exists(cheminFichier))
        {
            return ResultatIntegrite.Echec(
                "Le fichier téléchargé est introuvable.");
        }

        // 64 characters, spaces around aside, is the hex length of a 32-byte SHA-256 digest;
        // content is not checked as hex here.
        if (string.IsNullOrWhiteSpace(hashAttendu)
            || hashAttendu.Trim().Length != 64)
        {
            return ResultatIntegrite.Echec(
                "L'empreinte SHA-256 fournie par le serveur est invalide.");
        }

        try
        {
            // The file is read through a 1 MiB asynchronous buffer. FileShare.Read lets other
            // readers open the file, but not writers.
            await using var fichier = new FileStream(
                cheminFichier,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 1024 * 1024,
                useAsync: true);

            using var sha256 = SHA256.Create();
            var hashBytes = await sha256.ComputeHashAsync(
                fichier,
                cancellationToken);

            // Convert.ToHexString gives uppercase hex and the comparison ignores case, so a
            // lowercase expected hash such as "ab…" matches a computed "AB…".
            var hashCalcule = Convert.ToHexString(hashBytes);

            if (!string.Equals(
                    hashCalcule,
                    hashAttendu.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                // The expected hash is stored as it was received, without trimming.
                return ResultatIntegrite.Invalide(
                    hashCalcule,
                    hashAttendu);
            }

            return ResultatIntegrite.Valide(hashCalcule);
        }
        catch (OperationCanceledException)
        {
            return ResultatIntegrite.Annule();
        }
        catch (IOException)
        {
            return ResultatIntegrite.Echec(
                "Impossible de lire le fichier téléchargé.");
        }
        catch (UnauthorizedAccessException)
        {
            return ResultatIntegrite.Echec(
                "Windows refuse l'accès au fichier téléchargé.");
        }
    }
}

/// <summary>
/// Succes means the hash was computed, and EstValide means it matched, so a caller must test both.
/// Valide stores the computed hash in both fields because the two hashes are equal apart from case.
/// </summary>
public class ResultatIntegrite
{
    public bool Succes { get; private set; }

    public bool EstValide { get; private set; }

    public bool EstAnnule { get; private set; }

    public string Message { get; private set; } = string.Empty;

    public string? HashCalcule { get; private set; }

    public string? HashAttendu { get; private set; }

    public static ResultatIntegrite Valide(string hashCalcule)
    {
        return new ResultatIntegrite
        {
            Succes = true,
            EstValide = true,
            EstAnnule = false,
            Message = "L'intégrité du fichier est confirmée.",
            HashCalcule = hashCalcule,
            HashAttendu = hashCalcule
        };
    }

    public static ResultatIntegrite Invalide(
        string hashCalcule,
        string hashAttendu)
    {
        return new ResultatIntegrite
        {
            Succes = true,
            EstValide = false,
            EstAnnule = false,
            Message =
                "Le fichier téléchargé est corrompu ou ne correspond pas à la version attendue.",
            HashCalcule = hashCalcule,
            HashAttendu = hashAttendu
        };
    }

    public static ResultatIntegrite Echec(string message)
    {
        return new ResultatIntegrite
        {
            Succes = false,
            EstValide = false,
            EstAnnule = false,
            Message = message
        };
    }

    public static ResultatIntegrite Annule()
    {
        return new ResultatIntegrite
        {
            Succes = false,
            EstValide = false,
            EstAnnule = true,
            Message = "Vérification annulée."
        };
    }
}
