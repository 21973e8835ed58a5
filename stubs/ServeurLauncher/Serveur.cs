// Stand-in of the launcher's web server (sign-in, library, shop, downloads), for tests and tries.
// It keeps sessions, tickets and orders in memory; its billing answers unpaid, and only the route
// under test/, which a test calls itself, marks an order paid.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ServeurLauncher;

public record Compte(int Id, string Pseudo, string Email, string MotDePasse);

public record Plateforme(int Id, string Nom, string Slug, string Version, string Dossier);

public record Launcher(string Version, string Fichier);

public record Donnees(List<Compte> Comptes, List<Plateforme> Plateformes, Launcher Launcher);

public record Commande(int CompteId, int PlateformeId)
{
    public bool Payee { get; set; }
}

/// <summary>
/// Serves the API under api-launcher/ and the shop at the root, over HTTPS on the loopback address.
/// </summary>
public static class Serveur
{
    private const int ExpirationJours = 30;

    private static readonly JsonSerializerOptions OptionsDonnees = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Port 0 takes a free port; app.Urls then gives it.
    /// </summary>
    public static async Task<WebApplication> DemarrerAsync(int port, string fichierDonnees, string fichierCertificat)
    {
        var dossierDonnees = Path.GetDirectoryName(Path.GetFullPath(fichierDonnees))!;
        var donnees = JsonSerializer.Deserialize<Donnees>(await File.ReadAllTextAsync(fichierDonnees), OptionsDonnees)!;

        var zips = donnees.Plateformes.ToDictionary(
            plateforme => plateforme.Id,
            plateforme => Zipper(Path.Combine(dossierDonnees, plateforme.Dossier)));
        var hashes = zips.ToDictionary(zip => zip.Key, zip => Convert.ToHexStringLower(SHA256.HashData(zip.Value)));
        var installateur = await File.ReadAllBytesAsync(Path.Combine(dossierDonnees, donnees.Launcher.Fichier));
        var hashInstallateur = Convert.ToHexStringLower(SHA256.HashData(installateur));
        var nomInstallateur = Path.GetFileName(donnees.Launcher.Fichier);

        var certificat = CreerCertificat();
        await File.WriteAllTextAsync(fichierCertificat, certificat.ExportCertificatePem());

        var sessions = new ConcurrentDictionary<string, (Compte Compte, DateTime Date)>();
        var tickets = new ConcurrentDictionary<string, int>();
        var commandes = new ConcurrentDictionary<int, Commande>();
        var derniereCommande = 0;

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, ecoute => ecoute.UseHttps(certificat)));
        var app = builder.Build();

        Compte? CompteSession(HttpRequest requete)
        {
            var token = requete.Headers["X-Launcher-Token"].ToString();

            return sessions.TryGetValue(token, out var session)
                && DateTime.UtcNow - session.Date < TimeSpan.FromDays(ExpirationJours)
                    ? session.Compte
                    : null;
        }

        bool Possede(int compteId, int plateformeId) =>
            commandes.Values.Any(commande =>
                commande.CompteId == compteId && commande.PlateformeId == plateformeId && commande.Payee);

        app.MapPost("/api-launcher/connexion.php", (JsonElement corps) =>
        {
            var email = Texte(corps, "email").Trim();
            var compte = donnees.Comptes.FirstOrDefault(compte =>
                string.Equals(compte.Email, email, StringComparison.OrdinalIgnoreCase)
                && compte.MotDePasse == Texte(corps, "mot_de_passe"));

            if (compte == null)
            {
                return Refus("Adresse e-mail ou mot de passe incorrect.");
            }

            var token = NouveauJeton();
            sessions[token] = (compte, DateTime.UtcNow);

            return Reussite(new { token, expiration_jours = ExpirationJours, compte = Public(compte) });
        });

        app.MapPost("/api-launcher/session.php", (HttpRequest requete) =>
            CompteSession(requete) is { } compte
                ? Reussite(new { compte = Public(compte) })
                : Refus("Session invalide ou expirée."));

        app.MapPost("/api-launcher/bibliotheque.php", (HttpRequest requete) =>
            CompteSession(requete) is { } compte
                ? Reussite(new
                {
                    plateformes = donnees.Plateformes.Select(plateforme => new
                    {
                        id = plateforme.Id,
                        nom = plateforme.Nom,
                        slug = plateforme.Slug,
                        version = plateforme.Version,
                        possedee = Possede(compte.Id, plateforme.Id)
                    })
                })
                : Refus("Session invalide ou expirée."));

        app.MapPost("/api-launcher/demander-telechargement.php", (HttpRequest requete, JsonElement corps) =>
        {
            if (CompteSession(requete) is not { } compte)
            {
                return Refus("Session invalide ou expirée.");
            }

            var plateforme = donnees.Plateformes.FirstOrDefault(plateforme =>
                plateforme.Id == Entier(corps, "plateforme_id"));

            if (plateforme == null || !Possede(compte.Id, plateforme.Id))
            {
                return Refus("Cette plateforme ne fait pas partie de votre bibliothèque.");
            }

            var ticket = NouveauJeton();
            tickets[ticket] = plateforme.Id;

            return Reussite(new
            {
                ticket,
                nom_fichier = $"{plateforme.Slug}-{plateforme.Version}.zip",
                hash_sha256 = hashes[plateforme.Id],
                version = plateforme.Version
            });
        });

        app.MapPost("/api-launcher/version-launcher.php", (HttpRequest requete) =>
            Reussite(new
            {
                version = donnees.Launcher.Version,
                url_telechargement = $"https://{requete.Host}/launcher/{nomInstallateur}",
                nom_fichier = nomInstallateur,
                hash_sha256 = hashInstallateur
            }));

        app.MapPost("/preparer-achat.php", (HttpRequest requete, JsonElement corps) =>
        {
            if (CompteSession(requete) is not { } compte)
            {
                return Refus("Session invalide ou expirée.");
            }

            var plateformeId = Entier(corps, "plateforme_id");

            if (donnees.Plateformes.All(plateforme => plateforme.Id != plateformeId))
            {
                return Refus("Plateforme introuvable.");
            }

            var numero = Interlocked.Increment(ref derniereCommande);
            commandes[numero] = new Commande(compte.Id, plateformeId);

            return Reussite(new
            {
                url_achat = $"https://{requete.Host}/achat.php?commande={numero}",
                expiration_secondes = 900
            });
        });

        app.MapGet("/achat.php", (int commande) =>
            Results.Text($"Commande {commande} : le paiement n'est pas disponible sur ce serveur de remplacement."));

        app.MapGet("/telecharger-launcher.php", (string? ticket) =>
            ticket != null && tickets.TryGetValue(ticket, out var plateformeId)
                ? Results.File(zips[plateformeId], "application/zip", enableRangeProcessing: true)
                : Results.Text("Ce ticket de téléchargement est invalide ou expiré.", statusCode: 403));

        app.MapGet("/launcher/{nom}", (string nom) =>
            nom == nomInstallateur
                ? Results.File(installateur, "application/octet-stream")
                : Results.NotFound());

        app.MapPost("/test/commandes/{numero}/payer", (int numero) =>
        {
            if (!commandes.TryGetValue(numero, out var commande))
            {
                return Refus("Commande introuvable.");
            }

            commande.Payee = true;
            return Reussite(new { });
        });

        await app.StartAsync();
        return app;
    }

    private static IResult Reussite(object data) =>
        Results.Json(new { success = true, message = "", data });

    private static IResult Refus(string message) =>
        Results.Json(new { success = false, message, data = (object?)null });

    private static object Public(Compte compte) =>
        new { id = compte.Id, pseudo = compte.Pseudo, email = compte.Email };

    private static string Texte(JsonElement corps, string nom) =>
        corps.TryGetProperty(nom, out var valeur) && valeur.ValueKind == JsonValueKind.String
            ? valeur.GetString()!
            : "";

    private static int Entier(JsonElement corps, string nom) =>
        corps.TryGetProperty(nom, out var valeur) && valeur.TryGetInt32(out var entier) ? entier : 0;

    private static string NouveauJeton() =>
        Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    private static byte[] Zipper(string dossier)
    {
        using var flux = new MemoryStream();
        ZipFile.CreateFromDirectory(dossier, flux);
        return flux.ToArray();
    }

    /// <summary>
    /// A self-signed certificate for localhost and 127.0.0.1, made anew at each start.
    /// </summary>
    private static X509Certificate2 CreerCertificat()
    {
        using var cle = RSA.Create(2048);
        // Not CN=localhost: a system's own self-signed certificate of that name (Debian's snakeoil)
        // keeps a trusted one of the same name from being found.
        var demande = new CertificateRequest("CN=ServeurLauncher", cle, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var noms = new SubjectAlternativeNameBuilder();
        noms.AddDnsName("localhost");
        noms.AddIpAddress(IPAddress.Loopback);
        demande.CertificateExtensions.Add(noms.Build());

        return demande.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}
