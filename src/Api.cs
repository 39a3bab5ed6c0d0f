/*
 * Wraps the site's HTTP API in one HttpClient, and every call uses a path relative to its base
 * address. The handler accepts a server certificate when the normal chain check passes or when its
 * SHA-256 hash matches the pinned constant. The client has no overall timeout, so each call makes
 * its own CancellationTokenSource. Status and news give up after 5 seconds and fall back to null
 * or an empty list. Login waits 30 seconds and throws LauncherException on failure. Disposing the
 * Api disposes the client.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace AAEmuLauncher;

/// <summary>
/// Небольшая обертка над сайтовым API.
/// </summary>
internal sealed class Api : IDisposable
{
    // SHA-256 сертификата сайта: ему доверяем, даже если цепочка не проверилась.
    private const string OriginCertSha256 =
        "AAEE00878835DC5CDCA9353C3F0F6DAD30245439482B998161F50A01B609F29F";

    public HttpClient Http { get; }

    public Api()
    {
        // The hash is compared ignoring case, so upper- and lower-case hex both match the
        // constant.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = static (_, cert, _, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None
                || (cert is not null && string.Equals(
                        cert.GetCertHashString(HashAlgorithmName.SHA256), OriginCertSha256,
                        StringComparison.OrdinalIgnoreCase)),
        };

        Http = new HttpClient(handler)
        {
            BaseAddress = new Uri("https://www.brarenex.com"),
            Timeout = Timeout.InfiniteTimeSpan, // каждый запрос ограничен своим CancellationToken
        };
    }

    public async Task<ServerStatus?> StatusAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            return await Http.GetFromJsonAsync<ServerStatus>("/api/status", cts.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException)
        {
            return null; // статус узнать не удалось
        }
    }

    public async Task<LoginReply> LoginAsync(string username, string password)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var resp = await Http.PostAsJsonAsync(
            "/api/launcher/login", new { username, password }, cts.Token);

        LoginReply? reply = null;
        // If the body is not valid JSON, reply stays null, and an error page still gets the
        // status-based message below.
        try { reply = await resp.Content.ReadFromJsonAsync<LoginReply>(cts.Token); }
        catch (JsonException) { }

        // Even a 200 reply counts as a failure unless Token, Username and Host are all present;
        // that case falls through to AuthError with 200.
        if (!resp.IsSuccessStatusCode || reply?.Token is null || reply.Username is null || reply.Host is null)
        {
            var message = resp.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized  => L.T("BadLogin"),
                System.Net.HttpStatusCode.Forbidden     => L.T("Banned"),
                System.Net.HttpStatusCode.TooManyRequests => L.T("TooMany"),
                _ => L.T("AuthError", (int)resp.StatusCode),
            };
            // Only a 401 marks the exception as an authentication failure; bans, throttling and
            // other errors do not.
            throw new LauncherException(message, authFailed: resp.StatusCode == System.Net.HttpStatusCode.Unauthorized);
        }
        return reply;
    }

    public async Task<List<NewsItem>> NewsAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            // A JSON null body becomes an empty list, so this method never returns null.
            return await Http.GetFromJsonAsync<List<NewsItem>>("/api/news", cts.Token) ?? [];
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException)
        {
            return []; // новости недоступны — возвращаем пустой список
        }
    }

    public void Dispose() => Http.Dispose();
}
