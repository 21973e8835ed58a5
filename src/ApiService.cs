/*
 * Wraps the launcher's JSON web API: each public method checks its arguments locally, then sends a
 * POST through PostAsync and returns a ReponseApi envelope instead of throwing for server, network
 * or timeout failures. PostAsync serializes the body, adds the session token header when one is
 * given, and tags every result with a TypeErreurApi so callers can tell the kinds of failure
 * apart. ConnexionAsync also hands a returned token to SessionService so the session is stored
 * locally. One HttpClient is shared by all calls of an instance and is released by Dispose.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvraNex.Launcher.Models;

namespace EvraNex.Launcher.Services;

public sealed class ApiService : IDisposable
{
    /// <summary>
    /// Read once per instance, in the constructor, to become BaseAddress; the environment variable
    /// replaces the built-in value when it is set.
    /// </summary>
    private static string UrlApi =>
        Environment.GetEnvironmentVariable("LAUNCHER_URL_API") ?? "https://api-jeux.example/api-launcher/";

    /// <summary>
    /// Read again on every access, so a changed environment variable affects later calls;
    /// DownloadService builds its download address from this value too.
    /// </summary>
    internal static string UrlBoutique =>
        Environment.GetEnvironmentVariable("LAUNCHER_URL_BOUTIQUE") ?? "https://boutique-jeux.example/";

    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _optionsJson;

    public ApiService()
    {
        // With ResponseHeadersRead in PostAsync, this 30-second limit bounds the wait for the
        // response headers; when it expires, PostAsync turns the TaskCanceledException into a
        // Timeout error.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(UrlApi),
            Timeout = TimeSpan.FromSeconds(30)
        };

        _httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));

        // Case-insensitivity only matters when reading responses; outgoing property names are
        // exactly the member names of the anonymous objects, such as mot_de_passe.
        _optionsJson = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// A blank email, blank password or missing device identifier returns an error tagged Serveur
    /// without sending any request.
    /// </summary>
    public async Task<ReponseApi<ConnexionLauncher>> ConnexionAsync(
        string email,
        string motDePasse,
        ConfigurationLocale configuration,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return ReponseApi<ConnexionLauncher>.Erreur(
                "L'adresse e-mail est obligatoire.",
                TypeErreurApi.Serveur);
        }

        if (string.IsNullOrWhiteSpace(motDePasse))
        {
            return ReponseApi<ConnexionLauncher>.Erreur(
                "Le mot de passe est obligatoire.",
                TypeErreurApi.Serveur);
        }

        if (configuration == null || string.IsNullOrWhiteSpace(configuration.IdentifiantAppareil))
        {
            return ReponseApi<ConnexionLauncher>.Erreur(
                "L'identité de l'appareil est indisponible.",
                TypeErreurApi.Serveur);
        }

        // Only the email is trimmed; the password is sent exactly as typed.
        var donnees = new
        {
            email = email.Trim(),
            mot_de_passe = motDePasse,
            appareil_id = configuration.IdentifiantAppareil,
            appareil_nom = configuration.NomAppareil,
            systeme = configuration.Systeme
        };

        // No token is passed, so the login request carries no X-Launcher-Token header.
        var reponse = await PostAsync<ConnexionLauncher>(
            "connexion.php",
            donnees,
            null,
            cancellationToken);

        // The session is persisted only on success with a non-blank token; any other response is
        // returned unchanged and nothing is stored. The stored date is UTC, next to the server's
        // day count.
        if (reponse.Success && reponse.Data != null && !string.IsNullOrWhiteSpace(reponse.Data.Token))
        {
            await SessionService.EnregistrerAsync(new SessionLocale
            {
                Token = reponse.Data.Token,
                ExpirationJours = reponse.Data.ExpirationJours,
                DateEnregistrement = DateTime.UtcNow,

                CompteId = reponse.Data.Compte.Id,
                Pseudo = reponse.Data.Compte.Pseudo,
                Email = reponse.Data.Compte.Email
            });
        }

        return reponse;
    }

    public async Task<ReponseApi<SessionServeur>> VerifierSessionAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return ReponseApi<SessionServeur>.Erreur(
                "Session absente.",
                TypeErreurApi.Session);
        }

        // The body is an empty JSON object; the token header alone identifies the session being
        // checked.
        var reponse = await PostAsync<SessionServeur>(
            "session.php",
            new { },
            token,
            cancellationToken);

        // Every failure PostAsync tags as Serveur (HTTP error status, success false, unreadable
        // body) is reported as a Session failure, while Timeout and Reseau pass through, so a
        // network outage is not read as an expired session.
        if (!reponse.Success && reponse.TypeErreur == TypeErreurApi.Serveur)
        {
            reponse.TypeErreur = TypeErreurApi.Session;
        }

        return reponse;
    }

    public async Task<ReponseApi<BibliothequeLauncher>> RecupererBibliothequeAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        // A blank token short-circuits with a Session error and no request is sent.
        if (string.IsNullOrWhiteSpace(token))
        {
            return ReponseApi<BibliothequeLauncher>.Erreur(
                "Session absente.",
                TypeErreurApi.Session);
        }

        return await PostAsync<BibliothequeLauncher>(
            "bibliotheque.php",
            new { },
            token,
            cancellationToken);
    }

    public async Task<ReponseApi<AutorisationTelechargement>> DemanderTelechargementAsync(
        string token,
        int plateformeId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return ReponseApi<AutorisationTelechargement>.Erreur(
                "Session absente.",
                TypeErreurApi.Session);
        }

        // Identifiers of zero or below, for example 0 or -3, are refused locally before any
        // request.
        if (plateformeId <= 0)
        {
            return ReponseApi<AutorisationTelechargement>.Erreur(
                "Plateforme invalide.",
                TypeErreurApi.Serveur);
        }

        var donnees = new
        {
            plateforme_id = plateformeId
        };

        return await PostAsync<AutorisationTelechargement>(
            "demander-telechargement.php",
            donnees,
            token,
            cancellationToken);
    }

    /// <summary>
    /// Demande au backend principal de créer une commande légère et d'obtenir
    /// l'URL publique de validation de paiement.
    /// </summary>
    public async Task<ReponseApi<PreparationAchat>> PreparerAchatAsync(
        string token,
        int plateformeId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return ReponseApi<PreparationAchat>.Erreur(
                "Session absente.",
                TypeErreurApi.Session);
        }

        if (plateformeId <= 0)
        {
            return ReponseApi<PreparationAchat>.Erreur(
                "Plateforme invalide.",
                TypeErreurApi.Serveur);
        }

        var donnees = new
        {
            plateforme_id = plateformeId
        };

        // An absolute URL overrides BaseAddress, so this request goes to the shop's base rather
        // than the API's.
        return await PostAsync<PreparationAchat>(
            UrlBoutique + "preparer-achat.php",
            donnees,
            token,
            cancellationToken);
    }

    /// <summary>
    /// Pipeline shared by all calls: build the request, send it, check the status, deserialize the
    /// envelope, then set TypeErreur. A blank endpoint is the only input that throws; a cancelled
    /// caller token also escapes as an exception.
    /// </summary>
    public async Task<ReponseApi<T>> PostAsync<T>(
        string endpoint,
        object donnees = null,
        string token = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new ArgumentException("L'endpoint API est obligatoire.", nameof(endpoint));
        }

        // A relative endpoint resolves against BaseAddress, so the base needs a trailing slash for
        // the name to be appended rather than replace its last segment.
        using var requete = new HttpRequestMessage(HttpMethod.Post, endpoint);

        if (!string.IsNullOrWhiteSpace(token))
        {
            requete.Headers.TryAddWithoutValidation("X-Launcher-Token", token);
        }

        // A null payload is sent as an empty JSON object, so the body is never empty.
        var json = JsonSerializer.Serialize(
            donnees ?? new { },
            _optionsJson);

        requete.Content = new StringContent(
            json,
            Encoding.UTF8,
            "application/json");

        try
        {
            using var reponse = await _httpClient.SendAsync(
                requete,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            // The body of an error status is not read; the message only carries the numeric code,
            // for example 503.
            if (!reponse.IsSuccessStatusCode)
            {
                return ReponseApi<T>.Erreur(
                    $"Le serveur a retourné une erreur ({(int)reponse.StatusCode}).",
                    TypeErreurApi.Serveur);
            }

            var contenu = await reponse.Content.ReadAsStringAsync(cancellationToken);

            // The body must be an envelope with success, message and data; the JSON literal null
            // yields a null result and the error below.
            var result = JsonSerializer.Deserialize<ReponseApi<T>>(contenu, _optionsJson);

            if (result == null)
            {
                return ReponseApi<T>.Erreur(
                    "Réponse invalide du serveur.",
                    TypeErreurApi.Serveur);
            }

            // TypeErreur is excluded from JSON, so it is always set here: Aucune on success,
            // Serveur when the server reported success false.
            result.TypeErreur = result.Success
                ? TypeErreurApi.Aucune
                : TypeErreurApi.Serveur;

            return result;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the client Timeout cancels the request; if the caller's own token was
            // cancelled, the filter fails and the exception propagates to the caller.
            return ReponseApi<T>.Erreur(
                "Le serveur met trop de temps à répondre.",
                TypeErreurApi.Timeout);
        }
        catch (HttpRequestException)
        {
            // Connection-level failures such as an unreachable host are reported as Reseau.
            return ReponseApi<T>.Erreur(
                "Impossible de communiquer avec le serveur.",
                TypeErreurApi.Reseau);
        }
        catch (JsonException)
        {
            // Malformed JSON, or data whose shape does not match T, ends up here.
            return ReponseApi<T>.Erreur(
                "La réponse du serveur est illisible.",
                TypeErreurApi.Serveur);
        }
    }

    /// <summary>
    /// Releases the shared HttpClient; no further request can be sent through this instance
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
    }
}

/// <summary>
/// Envelope shared by the server's replies and by locally built errors; the three JSON names must
/// match the server's fields.
/// </summary>
public class ReponseApi<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("data")]
    public T? Data { get; set; }

    /// <summary>
    /// Never read from or written to JSON; only PostAsync and Erreur assign it.
    /// </summary>
    [JsonIgnore]
    public TypeErreurApi TypeErreur { get; set; }

    /// <summary>
    /// Builds a failure with Data left at default, so callers must check Success before using Data.
    /// </summary>
    public static ReponseApi<T> Erreur(
        string message,
        TypeErreurApi typeErreur = TypeErreurApi.Serveur)
    {
        return new ReponseApi<T>
        {
            Success = false,
            Message = message,
            Data = default,
            TypeErreur = typeErreur
        };
    }
}

/// <summary>
/// Réponse retournée par le backend principal.
/// </summary>
public class PreparationAchat
{
    [JsonPropertyName("url_achat")]
    public string UrlAchat { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a reply without this field leaves it null rather than 0.
    /// </summary>
    [JsonPropertyName("expiration_secondes")]
    public int? ExpirationSecondes { get; set; }
}
