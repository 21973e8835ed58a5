using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using EvraNex.Launcher.Models;
using EvraNex.Launcher.Services;
using Microsoft.AspNetCore.Builder;
using ServeurLauncher;

namespace Launcher.Tests;

/// <summary>
/// Starts the stand-in server once, with the shipped data, on a free port; the settings point the
/// services at it and this user's trust store holds its certificate until the tests end.
/// </summary>
public sealed class ServeurFixture : IAsyncLifetime
{
    /// <summary>
    /// Both fields are set by InitializeAsync and used by DisposeAsync. The certificate object is
    /// kept so that exactly the one that was added is removed.
    /// </summary>
    private WebApplication? _app;
    private X509Certificate2? _certificat;

    /// <summary>
    /// Url ends with "/", so routes are appended to it directly, as with "test/commandes/...".
    /// </summary>
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var pem = Path.Combine(Directory.CreateTempSubdirectory().FullName, "serveur.pem");
        // The data file is found by a path relative to the test build output, five folders up, so
        // it depends on that folder layout.
        _app = await Serveur.DemarrerAsync(
            0,
            Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/donnees/donnees.json"),
            pem);

        Url = $"https://localhost:{new Uri(_app.Urls.First()).Port}/";
        // Both settings are set here, before xUnit builds any test class instance and its
        // ApiService.
        Environment.SetEnvironmentVariable("LAUNCHER_URL_API", Url + "api-launcher/");
        Environment.SetEnvironmentVariable("LAUNCHER_URL_BOUTIQUE", Url);

        // The PEM the server wrote is read back to get a certificate object that the root store
        // can hold.
        _certificat = X509Certificate2.CreateFromPem(await File.ReadAllTextAsync(pem));
        using var magasin = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        magasin.Open(OpenFlags.ReadWrite);
        magasin.Add(_certificat);
    }

    public async Task DisposeAsync()
    {
        using var magasin = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        magasin.Open(OpenFlags.ReadWrite);
        magasin.Remove(_certificat!);
        await _app!.DisposeAsync();
    }
}

/// <summary>
/// The jobs that talk to the server, through the stand-in.
/// </summary>
public class ServeurTests : IClassFixture<ServeurFixture>, IDisposable
{
    private const string Email = "joueur@example.com";
    private const string MotDePasse = "motdepasse";

    private readonly ServeurFixture _serveur;
    /// <summary>
    /// xUnit makes a new instance of this class for each test, so each test gets its own
    /// ApiService, which Dispose releases.
    /// </summary>
    private readonly ApiService _api = new();

    public ServeurTests(ServeurFixture serveur)
    {
        _serveur = serveur;
    }

    public void Dispose()
    {
        _api.Dispose();
    }

    /// <summary>
    /// Each call creates a new session on the server. Earlier tokens stay valid alongside it.
    /// </summary>
    private async Task<string> ConnecterAsync()
    {
        var connexion = await _api.ConnexionAsync(Email, MotDePasse, await ConfigurationService.ChargerOuCreerAsync());
        return connexion.Data!.Token;
    }

    /// <summary>
    /// Buys the platform through the billing stand-in, marks the order paid as only a test does,
    /// and asks for its download.
    /// </summary>
    private async Task<ReponseApi<AutorisationTelechargement>> AcheterEtDemanderAsync(string token, int plateformeId)
    {
        var achat = await _api.PreparerAchatAsync(token, plateformeId);
        // The order number is the text after "commande=" in the purchase URL. For example,
        // ".../achat.php?commande=3" gives "3".
        var commande = achat.Data!.UrlAchat.Split("commande=")[1];

        // A plain HttpClient is used because ApiService has no call for the test/ route.
        // EnsureSuccessStatusCode fails the test only on an HTTP error status.
        using var client = new HttpClient();
        (await client.PostAsync($"{_serveur.Url}test/commandes/{commande}/payer", null)).EnsureSuccessStatusCode();

        return await _api.DemanderTelechargementAsync(token, plateformeId);
    }

    /// <summary>
    /// Records the byte count from each progress report. The tests use it to see where a download
    /// started and whether any report was made at all.
    /// </summary>
    private sealed class Releve : IProgress<ProgressionTelechargement>
    {
        public List<long> Octets { get; } = new();

        /// <summary>
        /// IProgress is implemented directly, not through Progress&lt;T&gt;, so each report is
        /// recorded during the call itself and in order. Progress&lt;T&gt; would post its reports
        /// to a context, where they could still be pending when the asserts run.
        /// </summary>
        public void Report(ProgressionTelechargement valeur) => Octets.Add(valeur.OctetsTelecharges);
    }

    [Fact]
    public async Task ConnexionAsync_enregistre_la_session()
    {
        // The folders are created before deleting the file: File.Delete ignores a missing file but
        // not a missing folder.
        LauncherPathsService.InitialiserDossiers();
        File.Delete(LauncherPathsService.FichierSession);

        var connexion = await _api.ConnexionAsync(" Joueur@example.com ", MotDePasse, await ConfigurationService.ChargerOuCreerAsync());
        var session = JsonSerializer.Deserialize<SessionLocale>(await File.ReadAllTextAsync(LauncherPathsService.FichierSession))!;

        Assert.True(connexion.Success);
        Assert.Equal(connexion.Data!.Token, session.Token);
        // Account 1 and its email come from the shipped data file.
        Assert.Equal(1, session.CompteId);
        Assert.Equal(Email, session.Email);
    }

    [Fact]
    public async Task ConnexionAsync_refuse_sans_ecrire_de_session()
    {
        LauncherPathsService.InitialiserDossiers();
        File.Delete(LauncherPathsService.FichierSession);
        var configuration = await ConfigurationService.ChargerOuCreerAsync();

        // Three refusals are tried: a wrong password, a blank email, and a configuration with no
        // device identity.
        var mauvais = await _api.ConnexionAsync(Email, "faux", configuration);
        var vide = await _api.ConnexionAsync(" ", MotDePasse, configuration);
        var sansAppareil = await _api.ConnexionAsync(Email, MotDePasse, new ConfigurationLocale());

        // A wrong password is expected to be reported as a server-side refusal, not as a session
        // or network error.
        Assert.Equal(TypeErreurApi.Serveur, mauvais.TypeErreur);
        Assert.NotEmpty(mauvais.Message);
        Assert.Equal("L'adresse e-mail est obligatoire.", vide.Message);
        Assert.Equal("L'identité de l'appareil est indisponible.", sansAppareil.Message);
        // The session file was deleted at the start, so a write by any of the three refused calls
        // would show up here.
        Assert.False(File.Exists(LauncherPathsService.FichierSession));
    }

    [Fact]
    public async Task VerifierSessionAsync_accepte_le_jeton_et_refuse_un_autre()
    {
        var valide = await _api.VerifierSessionAsync(await ConnecterAsync());
        // An unknown token is expected to give the Session error type, which is distinct from the
        // Serveur type a wrong password gives.
        var autre = await _api.VerifierSessionAsync("jeton-inconnu");

        Assert.True(valide.Success);
        Assert.Equal(Email, valide.Data!.Compte.Email);
        Assert.Equal(TypeErreurApi.Session, autre.TypeErreur);
    }

    [Fact]
    public async Task Une_plateforme_ne_se_telecharge_qu_une_fois_payee()
    {
        var token = await ConnecterAsync();

        var bibliotheque = await _api.RecupererBibliothequeAsync(token);
        // Single throws unless the library has exactly one platform with the slug "donjon", so
        // this test depends on the data file.
        var donjon = bibliotheque.Data!.Plateformes.Single(plateforme => plateforme.Slug == "donjon");
        // Preparing a purchase only creates an unpaid order. The download request right after it
        // must therefore still be refused.
        var achat = await _api.PreparerAchatAsync(token, donjon.Id);
        var avantPaiement = await _api.DemanderTelechargementAsync(token, donjon.Id);

        // The count of 2 is the number of platforms in the shipped data file.
        Assert.Equal(2, bibliotheque.Data.Plateformes.Count);
        Assert.False(donjon.Possedee);
        Assert.StartsWith(_serveur.Url, achat.Data!.UrlAchat);
        Assert.False(avantPaiement.Success);

        // Paying the order makes the platform owned, so the download request that follows is
        // authorised.
        var autorisation = await AcheterEtDemanderAsync(token, donjon.Id);
        var apres = await _api.RecupererBibliothequeAsync(token);

        Assert.NotEmpty(autorisation.Data!.Ticket);
        Assert.Equal("donjon-0.9.1.zip", autorisation.Data.NomFichier);
        // A SHA-256 hash written in hex is 64 characters long.
        Assert.Equal(64, autorisation.Data.HashSha256.Length);
        Assert.Equal(donjon.Version, autorisation.Data.Version);
        Assert.True(apres.Data!.Plateformes.Single(plateforme => plateforme.Id == donjon.Id).Possedee);
    }

    [Fact]
    public async Task TelechargerAsync_telecharge_reprend_et_complete()
    {
        // Platform 1 is bought again on each run. Each purchase only adds another paid order for
        // the same account and platform.
        var autorisation = (await AcheterEtDemanderAsync(await ConnecterAsync(), 1)).Data!;
        // A fresh folder keeps the file and its ".download" partial copy apart from other tests.
        var fichier = Path.Combine(Directory.CreateTempSubdirectory().FullName, autorisation.NomFichier);
        using var service = new DownloadService();

        var complet = await service.TelechargerAsync(autorisation.Ticket, fichier, new Releve());
        var octets = await File.ReadAllBytesAsync(fichier);
        Assert.True(complet.Succes);
        Assert.Equal(autorisation.HashSha256, Convert.ToHexStringLower(SHA256.HashData(octets)));

        // This mimics an interrupted download: only the first 100 bytes are left in the partial
        // file. The resume is expected to report 100 bytes first, which the server allows because
        // it serves byte ranges, and to rebuild the same file.
        await File.WriteAllBytesAsync(fichier + ".download", octets[..100]);
        var reprise = new Releve();
        Assert.True((await service.TelechargerAsync(autorisation.Ticket, fichier, reprise)).Succes);
        Assert.Equal(100, reprise.Octets[0]);
        Assert.Equal(octets, await File.ReadAllBytesAsync(fichier));

        // A partial file that is already complete is expected to need no request and give no
        // progress report. It is expected to end up as the final file, with the ".download" copy
        // gone.
        await File.WriteAllBytesAsync(fichier + ".download", octets);
        var termine = new Releve();
        Assert.True((await service.TelechargerAsync(autorisation.Ticket, fichier, termine)).Succes);
        Assert.Empty(termine.Octets);
        Assert.False(File.Exists(fichier + ".download"));
        Assert.Equal(octets, await File.ReadAllBytesAsync(fichier));
    }

    [Fact]
    public async Task TelechargerAsync_montre_le_refus_du_serveur()
    {
        using var service = new DownloadService();

        var resultat = await service.TelechargerAsync("inconnu", Path.Combine(Path.GetTempPath(), "inconnu.zip"));

        Assert.False(resultat.Succes);
        Assert.Equal("Ce ticket de téléchargement est invalide ou expiré.", resultat.Message);
    }

    [Fact]
    public async Task La_mise_a_jour_du_launcher_se_telecharge_et_se_verifie()
    {
        var miseAJour = new LauncherUpdateService(_api);
        using var installateur = new LauncherInstallerService();

        var version = (await miseAJour.RecupererDerniereVersionAsync()).Data!;
        // The installer URL is built from the request's host, so it points back at this same
        // server.
        var resultat = await installateur.TelechargerEtVerifierAsync(version.UrlTelechargement, version.NomFichier, version.HashSha256);

        // "1.0.0" stands for the running launcher. The version in the data file is expected to
        // rank above it.
        Assert.True(miseAJour.NouvelleVersionDisponible("1.0.0", version.Version));
        Assert.True(resultat.Succes);
        Assert.True(File.Exists(resultat.FichierInstallateur));

        // The same file name is downloaded again, this time with a hash the file does not match.
        // The check is expected to fail and to leave no installer file behind, not even the one
        // from the first call.
        var corrompu = await installateur.TelechargerEtVerifierAsync(version.UrlTelechargement, version.NomFichier, new string('0', 64));

        Assert.False(corrompu.Succes);
        Assert.False(File.Exists(resultat.FichierInstallateur));
    }

    [Fact]
    public async Task PostAsync_classe_les_erreurs()
    {
        var absent = await _api.PostAsync<object>("absent.php");

        // A listener bound to port 0 gets a free port and is then stopped, so nothing is listening
        // there when the request is made.
        var ecoute = new TcpListener(System.Net.IPAddress.Loopback, 0);
        ecoute.Start();
        var portLibre = ((System.Net.IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        // An absolute URL is used as it is. A refused connection is expected to be reported as
        // Reseau.
        var injoignable = await _api.PostAsync<object>($"https://localhost:{portLibre}/connexion.php");

        Assert.Equal(TypeErreurApi.Serveur, absent.TypeErreur);
        Assert.Contains("404", absent.Message);
        Assert.Equal(TypeErreurApi.Reseau, injoignable.TypeErreur);
    }
}
