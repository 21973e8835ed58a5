/*
 * Builds the launcher's folder layout under the user's local application data and checks names
 * before they become paths. Each property is recomputed on every read. InitialiserDossiers creates
 * the four folders, and CreateDirectory does nothing for a folder that already exists.
 */
using System;
using System.IO;

namespace EvraNex.Launcher.Services;

public static class LauncherPathsService
{
    public static string DossierPrincipal =>
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "EvraNex");

    public static string DossierJeux =>
        Path.Combine(DossierPrincipal, "Jeux");

    public static string DossierCache =>
        Path.Combine(DossierPrincipal, "Cache");

    public static string DossierData =>
        Path.Combine(DossierPrincipal, "Data");

    public static string FichierConfiguration =>
        Path.Combine(DossierData, "config.json");

    public static string FichierSession =>
        Path.Combine(DossierData, "session.json");

    public static string FichierInstallations =>
        Path.Combine(DossierData, "installations.json");

    public static void InitialiserDossiers()
    {
        Directory.CreateDirectory(
            DossierPrincipal);

        Directory.CreateDirectory(
            DossierJeux);

        Directory.CreateDirectory(
            DossierCache);

        Directory.CreateDirectory(
            DossierData);
    }

    /// <summary>
    /// The slug is rejected if it is empty, contains any invalid file-name character, contains
    /// "..", or contains a separator. The result is therefore always a direct child of Jeux; for
    /// example "abc" gives …\EvraNex\Jeux\abc.
    /// </summary>
    public static string ObtenirDossierPlateforme(
        string slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            throw new ArgumentException(
                "Le slug de la plateforme est obligatoire.",
                nameof(slug));
        }

        var caracteresInterdits =
            Path.GetInvalidFileNameChars();

        foreach (var caractere in caracteresInterdits)
        {
            if (slug.Contains(caractere))
            {
                throw new ArgumentException(
                    "Le slug contient un caractère interdit.",
                    nameof(slug));
            }
        }

        if (slug.Contains("..")
            || slug.Contains('/')
            || slug.Contains('\\'))
        {
            throw new ArgumentException(
                "Le slug de la plateforme est invalide.",
                nameof(slug));
        }

        return Path.Combine(
            DossierJeux,
            slug);
    }

    public static string ObtenirZipTemporaire(
        string nomFichier)
    {
        // The name must equal its own GetFileName, so "a/b.zip" is rejected. Any "..", even inside
        // a name such as "v1..2.zip", is also refused.
        if (string.IsNullOrWhiteSpace(nomFichier)
            || Path.GetFileName(nomFichier) != nomFichier
            || nomFichier.Contains(".."))
        {
            throw new ArgumentException(
                "Nom de fichier invalide.",
                nameof(nomFichier));
        }

        return Path.Combine(
            DossierCache,
            nomFichier);
    }
}
