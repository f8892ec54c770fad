/*
 * Talks to the FolioSpace HTTP API. Every public call goes through SendAsync, which resolves the
 * path against the endpoint and attaches the token only for the endpoint's own server. It sends an
 * optional JSON body with web defaults and reads a JSON answer. A non-success status becomes an
 * HttpRequestException that carries the status code and the service's own message. ProbeAsync
 * turns such failures into a failed result, while ResolveGameLaunchOrManifestAsync uses a resolver
 * flag from the caller to choose between the launch endpoint and the legacy manifest.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelvoLio.FolioSpace;

public sealed record FolioSpaceGamePage(IReadOnlyList<FolioSpaceGame> Items, int Offset, int Total, bool HasMore);

public sealed record FolioSpaceGamePlayStats(int LaunchCount, long TotalPlaySeconds, DateTimeOffset? LastPlayedAt);

/// <summary>
/// The answer of the service's capability probe; a failed probe carries the reason in <see cref="Message"/>.
/// </summary>
public sealed record CapabilityProbeResult(bool IsSuccess, string Message, JsonElement? Payload)
{
    /// <summary>True when the probe payload's <c>capabilities</c> array names the capability.</summary>
    public bool SupportsCapability(string name)
        => Payload is { ValueKind: JsonValueKind.Object } payload
            && payload.TryGetProperty("capabilities", out var capabilities)
            && capabilities.ValueKind == JsonValueKind.Array
            && capabilities.EnumerateArray().Any(item =>
                item.ValueKind == JsonValueKind.String && string.Equals(item.GetString(), name, StringComparison.Ordinal));
}

/// <summary>
/// The FolioSpace service's HTTP API (paths in the README). Every request to the endpoint's own scheme, host and port
/// carries the token as a bearer token; relative URLs from the service resolve against the endpoint.
/// </summary>
public sealed class FolioSpaceClient(HttpClient httpClient)
{
    /// <summary>
    /// Web defaults mean camel-case property names, case-insensitive matching and numbers readable
    /// from strings, for request bodies and answers alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<CapabilityProbeResult> ProbeAsync(Uri endpoint, string? token, CancellationToken cancellationToken = default)
    {
        // HttpRequestException covers error statuses and a non-HTTP endpoint, and JsonException
        // covers an unreadable or null answer. A TaskCanceledException without caller cancellation
        // is a client timeout; the caller's own cancellation still propagates.
        try
        {
            var payload = await SendAsync<JsonElement>(HttpMethod.Get, endpoint, "/api/capabilities", token, null, cancellationToken);
            // Authority is the host plus any non-default port.
            return new CapabilityProbeResult(true, $"Connected to FolioSpace at {endpoint.Authority}.", payload);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException
            || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new CapabilityProbeResult(false, "FolioSpace probe failed: " + exception.Message, null);
        }
    }

    public Task<FolioSpaceGamePage> GetGamesAsync(
        Uri endpoint,
        string? token,
        int limit,
        int offset,
        string? query,
        string? platform,
        CancellationToken cancellationToken = default)
    {
        // For limit 50, offset 100, query " doom " and platform "dos" this yields
        // /api/games?limit=50&offset=100&query=doom&platform=dos; blank filters are left out.
        var url = $"/api/games?limit={limit}&offset={offset}";
        if (!string.IsNullOrWhiteSpace(query)) url += "&query=" + Uri.EscapeDataString(query.Trim());
        if (!string.IsNullOrWhiteSpace(platform)) url += "&platform=" + Uri.EscapeDataString(platform.Trim());
        return SendAsync<FolioSpaceGamePage>(HttpMethod.Get, endpoint, url, token, null, cancellationToken);
    }

    public Task<FolioSpaceGameManifest> GetGameManifestAsync(
        Uri endpoint, string? manifestUrl, string? token, CancellationToken cancellationToken = default)
    {
        // The manifest URL may be relative or absolute, and an absolute one on another server is
        // fetched without the token.
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestUrl);
        return SendAsync<FolioSpaceGameManifest>(HttpMethod.Get, endpoint, manifestUrl, token, null, cancellationToken);
    }

    /// <summary>
    /// With the resolver, asks the service for the launch profile that fits one of the request's runtimes;
    /// without it, reads the game's legacy manifest.
    /// </summary>
    /// <exception cref="FolioSpaceLaunchProfileUnavailableException">The service has no profile for these runtimes.</exception>
    public async Task<FolioSpaceGameLaunchSelection> ResolveGameLaunchOrManifestAsync(
        Uri endpoint,
        FolioSpaceGame game,
        string? token,
        FolioSpaceGameResolveRequest resolveRequest,
        bool supportsResolver,
        CancellationToken cancellationToken = default)
    {
        if (!supportsResolver)
        {
            return FolioSpaceGameLaunchSelection.Legacy(
                await GetGameManifestAsync(endpoint, game.ManifestUrl, token, cancellationToken));
        }

        FolioSpaceResolvedGameLaunch launch;
        try
        {
            launch = await SendAsync<FolioSpaceResolvedGameLaunch>(
                HttpMethod.Post, endpoint, GamePath(game.Id, "launch"), token, resolveRequest, cancellationToken);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Conflict)
        {
            // A 409 Conflict means the service has no profile for the offered runtimes; other
            // error statuses propagate unchanged.
            throw new FolioSpaceLaunchProfileUnavailableException(HttpStatusCode.Conflict, exception.Message);
        }

        // The service's choice must be one of the offered runtimes. Ids match ignoring case, and
        // the core id is compared only when the service names one, so a service core "x" does not
        // match an offered runtime whose core id is null.
        var matched = resolveRequest.Runtimes.FirstOrDefault(runtime =>
                string.Equals(runtime.Id, launch.Runtime.Id, StringComparison.OrdinalIgnoreCase)
                && (launch.Runtime.CoreId is null || string.Equals(runtime.CoreId, launch.Runtime.CoreId, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidDataException(
                $"FolioSpace selected runtime '{launch.Runtime.Id}' for profile '{launch.LaunchProfileId}', which this client did not offer.");
        return FolioSpaceGameLaunchSelection.Resolved(launch, matched);
    }

    /// <exception cref="HttpRequestException">With status NotFound when the service has no statistics for the game.</exception>
    public Task<FolioSpaceGamePlayStats> GetGamePlayStatsAsync(
        Uri endpoint, string? gameId, string? token, CancellationToken cancellationToken = default)
        => SendAsync<FolioSpaceGamePlayStats>(HttpMethod.Get, endpoint, GamePath(gameId, "play-stats"), token, null, cancellationToken);

    /// <summary>Adds the token as a bearer token when the request goes to the endpoint's scheme, host and port: only there does the token go.</summary>
    internal static void AddServiceToken(HttpRequestMessage request, Uri endpoint, string? token)
    {
        if (Uri.Compare(endpoint, request.RequestUri, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    private static string GamePath(string? gameId, string resource)
    {
        // Blank ids are rejected, and the id is escaped as a single segment, so "a b/c" becomes
        // /api/games/a%20b%2Fc/launch.
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);
        return $"/api/games/{Uri.EscapeDataString(gameId)}/{resource}";
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method, Uri endpoint, string url, string? token, object? body, CancellationToken cancellationToken)
    {
        // This is thrown as an HttpRequestException so that ProbeAsync reports it as a failed
        // probe.
        if (endpoint.Scheme is not ("http" or "https"))
            throw new HttpRequestException($"The FolioSpace endpoint '{endpoint}' is not an HTTP address.");
        // A rooted path such as /api/games replaces the endpoint's own path, while an absolute URL
        // replaces the endpoint entirely.
        using var request = new HttpRequestMessage(method, new Uri(endpoint, url));
        // Without a token, no Authorization header is sent at all.
        if (!string.IsNullOrEmpty(token))
            AddServiceToken(request, endpoint, token);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: JsonOptions);

        using var response = await httpClient.SendAsync(request, cancellationToken);
        // The status code travels on the exception so that callers can filter on it, as the
        // resolver does for Conflict.
        if (!response.IsSuccessStatusCode)
        {
            var message = await ReadServiceMessageAsync(response, cancellationToken);
            throw new HttpRequestException(
                $"FolioSpace answered {(int)response.StatusCode} {response.ReasonPhrase}" + (message is null ? "." : ": " + message),
                inner: null,
                response.StatusCode);
        }

        // A JSON null document deserializes to null and is reported as empty rather than returned.
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
            ?? throw new JsonException($"FolioSpace answered {url} with an empty document.");
    }

    private static async Task<string?> ReadServiceMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The message is read on a best-effort basis, and only a string "message" on a root object
        // is used. So {"message":"Game not found"} with a 404 gives FolioSpace answered 404 Not
        // Found: Game not found, while an empty or HTML body leaves the sentence ending after the
        // reason phrase.
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                    ? message.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
