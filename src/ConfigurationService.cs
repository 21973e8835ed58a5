/*
 * Loads the launcher's local configuration from disk, or creates it when it is missing, unreadable
 * or carries an invalid device identifier. The identifier must be 64 hexadecimal characters; a new
 * one comes from 32 cryptographically random bytes. A regenerated configuration replaces the whole
 * file, including any other stored fields.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using EvraNex.Launcher.Models;

namespace EvraNex.Launcher.Services;

public static class ConfigurationService
{
    private static readonly JsonSerializerOptions OptionsJson = new()
    {
        WriteIndented = true
    };

    public static async Task<ConfigurationLocale> ChargerOuCreerAsync()
    {
        // Creates the launcher folders first, so both the read and the later write have a
        // directory to use.
        LauncherPathsService.InitialiserDossiers();

        var fichier = LauncherPathsService.FichierConfiguration;

        if (File.Exists(fichier))
        {
            try
            {
                var json = await File.ReadAllTextAsync(fichier);

                var configuration =
                    JsonSerializer.Deserialize<ConfigurationLocale>(
                        json,
                        OptionsJson);

                // Anything short of a parsed object with a valid identifier falls through to
                // regeneration, as does any read or parse exception caught below.
                if (
                    configuration != null &&
                    IdentifiantValide(configuration.IdentifiantAppareil)
                )
                {
                    return configuration;
                }
            }
            catch
            {
                // Le fichier sera reconstruit avec une nouvelle identité locale.
            }
        }

        // 32 random bytes give 64 hexadecimal characters, made lowercase; this is exactly the
        // length IdentifiantValide demands.
        var identifiantAppareil = Convert.ToHexString(
            RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        var nouvelleConfiguration = new ConfigurationLocale
        {
            IdentifiantAppareil = identifiantAppareil,
            NomAppareil = Environment.MachineName,
            Systeme = Environment.OSVersion.VersionString,
            DateCreation = DateTime.UtcNow
        };

        var contenu = JsonSerializer.Serialize(nouvelleConfiguration, OptionsJson);

        // Write failures are not caught and propagate to the caller.
        await File.WriteAllTextAsync(fichier, contenu);

        return nouvelleConfiguration;
    }

    /// <summary>
    /// Accepts only strings of exactly 64 hexadecimal digits in either case; a 63-character string
    /// or one containing 'g' returns false.
    /// </summary>
    private static bool IdentifiantValide(string? identifiant)
    {
        if (string.IsNullOrWhiteSpace(identifiant) || identifiant.Length != 64)
        {
            return false;
        }

        foreach (var caractere in identifiant)
        {
            var chiffre = caractere >= '0' && caractere <= '9';
            var minuscule = caractere >= 'a' && caractere <= 'f';
            var majuscule = caractere >= 'A' && caractere <= 'F';

            if (!chiffre && !minuscule && !majuscule)
            {
                return false;
            }
        }

        return true;
    }
}
