/*
 * Tests the services that need no server: the device configuration, the launcher's folders,
 * SHA-256 checks, ZIP installation, the installations list, the platform manifest, version
 * comparison, and the launcher installer. Every test shares the XDG_DATA_HOME folder that
 * Environnement creates for the run, so tests that rely on a file being absent delete it first.
 * CreerZip makes a fresh archive in its own temporary folder for each installation test.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using EvraNex.Launcher.Models;
using EvraNex.Launcher.Services;

namespace Launcher.Tests;

/// <summary>
/// The jobs that need no server.
/// </summary>
public class ServicesLocauxTests
{
    /// <summary>
    /// Each call uses a new temporary folder, so archives never overwrite one another. Calling it
    /// with no entries gives an empty archive.
    /// </summary>
    private static string CreerZip(params string[] entrees)
    {
        var fichier = Path.Combine(Directory.CreateTempSubdirectory().FullName, "jeu.zip");

        // The archive is closed before the path is returned, so the ZIP is fully written by the
        // time it is read.
        using (var archive = ZipFile.Open(fichier, ZipArchiveMode.Create))
        {
            foreach (var entree in entrees)
            {
                // Each entry holds its own name as text. For example, "sous/b.txt" creates an
                // entry in the folder "sous" containing "sous/b.txt".
                using var flux = new StreamWriter(archive.CreateEntry(entree).Open());
                flux.Write(entree);
            }
        }

        return fichier;
    }

    [Fact]
    public async Task ChargerOuCreer_garde_l_identite_et_remplace_une_identite_invalide()
    {
        LauncherPathsService.InitialiserDossiers();
        // Other tests share this folder and may have created the configuration already, so it is
        // deleted to start from none.
        File.Delete(LauncherPathsService.FichierConfiguration);

        var premiere = await ConfigurationService.ChargerOuCreerAsync();
        Assert.True(File.Exists(LauncherPathsService.FichierConfiguration));
        var seconde = await ConfigurationService.ChargerOuCreerAsync();

        // The identifier is expected to be 64 lowercase hex characters, and a second load is
        // expected to read the same one back.
        Assert.Matches("^[0-9a-f]{64}$", premiere.IdentifiantAppareil);
        Assert.Equal(premiere.IdentifiantAppareil, seconde.IdentifiantAppareil);

        // An identifier such as "abc" does not have that form, so it is expected to be replaced by
        // a new valid one.
        await File.WriteAllTextAsync(LauncherPathsService.FichierConfiguration, "{\"IdentifiantAppareil\":\"abc\"}");
        var nouvelle = await ConfigurationService.ChargerOuCreerAsync();

        Assert.Matches("^[0-9a-f]{64}$", nouvelle.IdentifiantAppareil);
        Assert.NotEqual(premiere.IdentifiantAppareil, nouvelle.IdentifiantAppareil);
    }

    [Fact]
    public void Les_dossiers_sont_crees_et_un_slug_donne_un_dossier_de_jeux()
    {
        LauncherPathsService.InitialiserDossiers();

        // The data folder is expected to lie under the XDG_DATA_HOME folder set for the run.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, LauncherPathsService.DossierData);
        Assert.True(Directory.Exists(LauncherPathsService.DossierJeux));
        Assert.True(Directory.Exists(LauncherPathsService.DossierCache));
        Assert.Equal(Path.Combine(LauncherPathsService.DossierJeux, "arene"), LauncherPathsService.ObtenirDossierPlateforme("arene"));
        Assert.Equal(Path.Combine(LauncherPathsService.DossierCache, "a.zip"), LauncherPathsService.ObtenirZipTemporaire("a.zip"));
    }

    /// <summary>
    /// A blank slug, "..", and a slug containing a slash would each not name a single folder
    /// directly under the games folder.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("..")]
    [InlineData("a/b")]
    public void Un_slug_qui_sort_des_jeux_est_refuse(string slug)
    {
        Assert.Throws<ArgumentException>(() => LauncherPathsService.ObtenirDossierPlateforme(slug));
    }

    [Fact]
    public void Un_nom_de_zip_avec_un_dossier_est_refuse()
    {
        Assert.Throws<ArgumentException>(() => LauncherPathsService.ObtenirZipTemporaire("dossier/a.zip"));
    }

    [Fact]
    public async Task VerifierSha256_valide_refuse_ou_echoue()
    {
        var fichier = Path.GetTempFileName();
        await File.WriteAllTextAsync(fichier, "contenu");
        // Convert.ToHexString gives uppercase hex, so the check is tried with both uppercase and
        // lowercase hashes.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("contenu")));

        var majuscules = await IntegrityService.VerifierSha256Async(fichier, hash);
        var minuscules = await IntegrityService.VerifierSha256Async(fichier, hash.ToLowerInvariant());
        // A well-formed hash that differs is expected to give Succes true and EstValide false: the
        // check ran, and the file did not match.
        var autre = await IntegrityService.VerifierSha256Async(fichier, new string('0', 64));
        // "abc" is not a 64-character hex hash, so the check itself is expected to fail.
        var court = await IntegrityService.VerifierSha256Async(fichier, "abc");

        Assert.True(majuscules.Succes && majuscules.EstValide);
        Assert.True(minuscules.EstValide);
        Assert.True(autre.Succes);
        Assert.False(autre.EstValide);
        Assert.False(court.Succes);
    }

    [Fact]
    public async Task InstallerAsync_installe_puis_remplace()
    {
        var dossier = Path.Combine(Directory.CreateTempSubdirectory().FullName, "jeu");

        var premiere = await InstallationService.InstallerAsync(CreerZip("a.txt", "sous/b.txt"), dossier);
        // Installing into the same folder again is expected to replace its contents entirely:
        // a.txt from the first archive must be gone.
        var seconde = await InstallationService.InstallerAsync(CreerZip("c.txt"), dossier);

        Assert.True(premiere.Succes);
        Assert.True(seconde.Succes);
        Assert.True(File.Exists(Path.Combine(dossier, "c.txt")));
        Assert.False(File.Exists(Path.Combine(dossier, "a.txt")));
    }

    /// <summary>
    /// "../x" would be written outside the target folder, and no entries gives an empty archive.
    /// Both are expected to be refused, to keep the earlier installation, and to leave no
    /// ".installation" folder beside it.
    /// </summary>
    [Theory]
    [InlineData("../x")]
    [InlineData]
    public async Task Un_zip_qui_sort_ou_vide_est_refuse_et_garde_l_installation(params string[] entrees)
    {
        var dossier = Path.Combine(Directory.CreateTempSubdirectory().FullName, "jeu");
        await InstallationService.InstallerAsync(CreerZip("a.txt"), dossier);

        var resultat = await InstallationService.InstallerAsync(CreerZip(entrees), dossier);

        Assert.False(resultat.Succes);
        Assert.True(File.Exists(Path.Combine(dossier, "a.txt")));
        Assert.False(Directory.Exists(dossier + ".installation"));
    }

    [Fact]
    public async Task Les_installations_gardent_une_entree_par_plateforme()
    {
        // The same entry is saved twice, and the list is expected to keep only one entry for
        // platform 7.
        var installation = new InstallationLocale { PlateformeId = 7, Slug = "arene", Dossier = "/jeux/arene" };

        await InstallationsService.EnregistrerAsync(installation);
        await InstallationsService.EnregistrerAsync(installation);

        Assert.Single(await InstallationsService.ChargerAsync(), element => element.PlateformeId == 7);
        Assert.Equal("arene", (await InstallationsService.TrouverAsync(7))?.Slug);

        await InstallationsService.SupprimerAsync(7);
        Assert.Null(await InstallationsService.TrouverAsync(7));

        // Unreadable JSON is expected to give an empty list rather than an exception.
        await File.WriteAllTextAsync(LauncherPathsService.FichierInstallations, "{corrompu");
        Assert.Empty(await InstallationsService.ChargerAsync());
    }

    [Fact]
    public async Task Le_manifeste_ecrit_se_relit()
    {
        var dossier = Directory.CreateTempSubdirectory().FullName;

        // Slug is left unset here. Only the id and version are compared after reading back, and a
        // folder with no manifest is expected to give null.
        await PlatformManifestService.EcrireAsync(dossier, new PlatformManifest { PlateformeId = 3, Version = "1.2.0" });
        var manifeste = await PlatformManifestService.LireAsync(dossier);

        Assert.Equal(3, manifeste?.PlateformeId);
        Assert.Equal("1.2.0", manifeste?.Version);
        Assert.Null(await PlatformManifestService.LireAsync(Directory.CreateTempSubdirectory().FullName));
    }

    [Fact]
    public void NouvelleVersionDisponible_compare_les_nombres()
    {
        var service = new LauncherUpdateService(new ApiService());

        // Versions are compared as numbers, part by part, so "1.10" ranks above "1.9". A version
        // that is not a number, such as "nouvelle", is expected never to count as newer.
        Assert.True(service.NouvelleVersionDisponible("1.9", "1.10"));
        Assert.False(service.NouvelleVersionDisponible("1.10", "1.9"));
        Assert.False(service.NouvelleVersionDisponible("1.0", "nouvelle"));
    }

    /// <summary>
    /// Each case is expected to be refused before any download: a plain http URL, a name that does
    /// not end in ".exe", and a hash that is not 64 characters long. A message without "Impossible"
    /// is taken as the sign that no download was attempted.
    /// </summary>
    [Theory]
    [InlineData("http://localhost/setup.exe", "setup.exe", 64)]
    [InlineData("https://localhost/setup.zip", "setup.zip", 64)]
    [InlineData("https://localhost/setup.exe", "setup.exe", 10)]
    public async Task L_installateur_refuse_avant_tout_telechargement(string url, string nom, int longueurHash)
    {
        using var service = new LauncherInstallerService();

        var resultat = await service.TelechargerEtVerifierAsync(url, nom, new string('a', longueurHash));

        Assert.False(resultat.Succes);
        Assert.DoesNotContain("Impossible", resultat.Message);
    }

    [Fact]
    public async Task LancerInstallateur_demarre_un_executable()
    {
        var dossier = Directory.CreateTempSubdirectory().FullName;
        var installateur = Path.Combine(dossier, "setup.exe");
        var temoin = Path.Combine(dossier, "lance");
        // A shell script named setup.exe is made executable so it can be launched on Unix. It
        // creates the witness file when it runs.
        await File.WriteAllTextAsync(installateur, $"#!/bin/sh\ntouch '{temoin}'\n");
        File.SetUnixFileMode(installateur, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var service = new LauncherInstallerService();

        // A missing installer is expected to give false.
        Assert.False(service.LancerInstallateur(Path.Combine(dossier, "absent.exe")));
        Assert.True(service.LancerInstallateur(installateur));

        // The launch is expected to return without waiting for the script. The test therefore
        // checks for the witness file up to 50 times, 100 ms apart, which is about 5 seconds in
        // all.
        for (var essai = 0; essai < 50 && !File.Exists(temoin); essai++)
        {
            await Task.Delay(100);
        }

        Assert.True(File.Exists(temoin));
    }
}
