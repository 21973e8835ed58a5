// Runs the launcher's services one after the other, as a launcher does, against the server that
// LAUNCHER_URL_API and LAUNCHER_URL_BOUTIQUE point at. Arguments: an email and a password.
using EvraNex.Launcher.Models;
using EvraNex.Launcher.Services;

// VersionExemple is the version this example claims to run. It is compared with the server's
// latest version at the end, and the installer is fetched only when NouvelleVersionDisponible
// ranks the server's version above it.
const string VersionExemple = "1.0.0";

// Prints one line per step. The message is printed as it is given, so an empty message leaves only
// the step name and its outcome.
void Afficher(string etape, bool succes, string message)
{
    Console.WriteLine($"{etape} : {(succes ? "réussi" : "échec")}. {message}");
}

// The device identity is loaded before signing in because ConnexionAsync takes it. The tests
// expect a sign-in with an empty ConfigurationLocale to be refused.
var configuration = await ConfigurationService.ChargerOuCreerAsync();
Console.WriteLine($"Appareil : {configuration.IdentifiantAppareil}");

using var api = new ApiService();
var connexion = await api.ConnexionAsync(args[0], args[1], configuration);
Afficher("Connexion", connexion.Success, connexion.Message);

// Every later request needs the token, so a failed sign-in ends the run here.
if (!connexion.Success)
{
    return;
}

// Data is taken as non-null once Success is true. The token it carries is reused for every later
// call in this run.
var token = connexion.Data!.Token;
var session = await api.VerifierSessionAsync(token);
Afficher("Session", session.Success, session.Message);

var bibliotheque = await api.RecupererBibliothequeAsync(token);
Afficher("Bibliothèque", bibliotheque.Success, bibliotheque.Message);
// A failed library request leaves Data null. The list then falls back to empty, so both loops
// below do nothing, but the purchase and update steps still run.
var plateformes = bibliotheque.Data?.Plateformes ?? new List<PlateformeLauncher>();

foreach (var plateforme in plateformes)
{
    Console.WriteLine($"- {plateforme.Nom} {plateforme.Version} : {(plateforme.Possedee ? "possédée" : "non possédée")}");
}

using var telechargements = new DownloadService();

// Only owned platforms are downloaded. The server refuses to authorise a download for a platform
// the account has not paid for.
foreach (var plateforme in plateformes.Where(plateforme => plateforme.Possedee))
{
    var autorisation = await api.DemanderTelechargementAsync(token, plateforme.Id);
    Afficher($"Autorisation de {plateforme.Nom}", autorisation.Success, autorisation.Message);

    // A refused authorisation has no ticket, file name or hash, so nothing can be downloaded or
    // checked for that platform.
    if (autorisation.Data == null)
    {
        continue;
    }

    // The tests expect the temporary ZIP to land in the cache folder, and a name that contains a
    // folder to throw ArgumentException.
    var zip = LauncherPathsService.ObtenirZipTemporaire(autorisation.Data.NomFichier);
    var telechargement = await telechargements.TelechargerAsync(
        autorisation.Data.Ticket,
        zip,
        new Progress<ProgressionTelechargement>(progression =>
            Console.WriteLine($"  {progression.OctetsTelecharges} / {progression.OctetsTotaux} octets")));
    Afficher("Téléchargement", telechargement.Succes, telechargement.Message);

    // The hash is checked even after a failed download, and both results are printed. Either
    // failure then skips the installation.
    var integrite = await IntegrityService.VerifierSha256Async(zip, autorisation.Data.HashSha256);
    Afficher("Intégrité", integrite.EstValide, integrite.Message);

    if (!telechargement.Succes || !integrite.EstValide)
    {
        continue;
    }

    // The slug names the platform's folder under the games folder. The tests expect a slug such as
    // "..", "a/b" or a blank one to be rejected.
    var dossier = LauncherPathsService.ObtenirDossierPlateforme(plateforme.Slug);
    var installation = await InstallationService.InstallerAsync(zip, dossier);
    Afficher("Installation", installation.Succes, installation.Message + " " + dossier);

    // The manifest and the installations list are written only after a successful installation, so
    // a failed one leaves no record of the platform.
    if (installation.Succes)
    {
        // The version is taken from the authorisation, which describes the ZIP just installed, not
        // from the library listing.
        await PlatformManifestService.EcrireAsync(dossier, new PlatformManifest
        {
            PlateformeId = plateforme.Id,
            Slug = plateforme.Slug,
            Version = autorisation.Data.Version
        });

        await InstallationsService.EnregistrerAsync(new InstallationLocale
        {
            PlateformeId = plateforme.Id,
            Slug = plateforme.Slug,
            Dossier = dossier
        });
    }
}

// Only the first platform that is not owned gets a purchase prepared. Its URL is printed, not
// opened.
var aAcheter = plateformes.FirstOrDefault(plateforme => !plateforme.Possedee);

if (aAcheter != null)
{
    var achat = await api.PreparerAchatAsync(token, aAcheter.Id);
    Afficher($"Achat de {aAcheter.Nom}", achat.Success, achat.Message + " " + achat.Data?.UrlAchat);
}

var miseAJour = new LauncherUpdateService(api);
var version = await miseAJour.RecupererDerniereVersionAsync();
Afficher("Version du launcher", version.Success, version.Message + " " + version.Data?.Version);

// With no version data the update check is skipped entirely.
if (version.Data != null && miseAJour.NouvelleVersionDisponible(VersionExemple, version.Data.Version))
{
    // The installer is downloaded and its hash checked, but it is not started here.
    using var installateur = new LauncherInstallerService();
    var resultat = await installateur.TelechargerEtVerifierAsync(
        version.Data.UrlTelechargement,
        version.Data.NomFichier,
        version.Data.HashSha256);
    Afficher("Installateur", resultat.Succes, resultat.Message + " " + resultat.FichierInstallateur);
}
