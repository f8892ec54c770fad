/*
 * FolioSpaceServerFixture starts the test server as a child process on a free loopback port, gives
 * it its own copy of the sample data, and waits until a probe with the shared token succeeds.
 * xUnit gives each class that takes the fixture one server for all of its tests.
 * FolioSpaceClientTests then drives FolioSpaceClient against that server: probing capabilities,
 * paging and filtering the catalog, reading manifests and play statistics, and resolving a launch
 * profile from the reported runtimes or falling back to the legacy manifest.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using static VelvoLio.Tests.TestSupport;

namespace VelvoLio.Tests.FolioSpace;

/// <summary>
/// Runs the FolioSpace stand-in (built into the test output with its sample data) on a free port of 127.0.0.1.
/// </summary>
public sealed class FolioSpaceServerFixture : IAsyncLifetime
{
    public const string Token = "velvolio-sample-token";

    private Process? _server;

    public HttpClient Http { get; } = new();

    public Uri Endpoint { get; private set; } = null!;

    /// <summary>The server's own copy of the sample data, which a test may change and must then restore.</summary>
    public string DataFolder { get; } = NewDirectory();

    public async Task InitializeAsync()
    {
        // Binding port 0 lets the system pick a free port. The listener is stopped at once so that
        // the server can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Endpoint = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        listener.Stop();

        // Runs the dotnet host named by DOTNET_HOST_PATH when it is set, otherwise dotnet from the
        // PATH. Output is redirected so that a failed start can report it.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The sample data in the test output is copied, so tests that change server files never
        // touch the built copy.
        var sample = Path.Combine(AppContext.BaseDirectory, "sample-data");
        foreach (var file in Directory.EnumerateFiles(sample, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(DataFolder, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FolioSpaceServer.dll"));
        start.ArgumentList.Add("--data");
        start.ArgumentList.Add(DataFolder);
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(Endpoint.ToString());
        var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        _server = Process.Start(start)!;
        // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine, which start
        // raising the events. The concurrent queue accepts lines from both streams' reader
        // threads.
        _server.OutputDataReceived += (_, line) => output.Enqueue(line.Data ?? string.Empty);
        _server.ErrorDataReceived += (_, line) => output.Enqueue(line.Data ?? string.Empty);
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        var client = new FolioSpaceClient(Http);
        // Polls every 200 ms. The start is given up after 150 failed retries, about 30 seconds
        // plus probe time, or as soon as the process exits, and the collected output goes into the
        // exception.
        for (var attempt = 0; !(await client.ProbeAsync(Endpoint, Token)).IsSuccess; attempt++)
        {
            if (_server.HasExited || attempt == 150)
                throw new InvalidOperationException("The FolioSpace stand-in did not start:\n" + string.Join('\n', output));
            await Task.Delay(200);
        }
    }

    public Task DisposeAsync()
    {
        if (_server is { HasExited: false })
        {
            // Killing the whole tree also ends any process the host started for the server.
            _server.Kill(entireProcessTree: true);
            _server.WaitForExit();
        }

        _server?.Dispose();
        Http.Dispose();
        return Task.CompletedTask;
    }
}

public sealed class FolioSpaceClientTests(FolioSpaceServerFixture server) : IClassFixture<FolioSpaceServerFixture>
{
    private const string Token = FolioSpaceServerFixture.Token;

    private readonly FolioSpaceClient _client = new(server.Http);

    private static readonly FolioSpaceClientIdentity Identity = new("VelvoLio", "1.304", "win32nt", "x64");

    private async Task<FolioSpaceGame> CatalogGame(string title)
        => Assert.Single((await _client.GetGamesAsync(server.Endpoint, Token, 50, 0, title, platform: null)).Items);

    [Fact]
    public async Task Probe_ReportsCapabilities_AndFailsWithAMessageForAWrongTokenOrNoService()
    {
        var probe = await _client.ProbeAsync(server.Endpoint, Token);
        var refused = await _client.ProbeAsync(server.Endpoint, "wrong-token");
        // Port 1 on loopback is expected to have no listener, which exercises the
        // connection-failure path.
        var unreachable = await _client.ProbeAsync(new Uri("http://127.0.0.1:1/"), Token);

        Assert.True(probe.IsSuccess, probe.Message);
        Assert.True(probe.Payload.HasValue);
        Assert.True(probe.SupportsCapability("dosArchiveLaunchV1"));
        Assert.True(probe.SupportsCapability("gameLaunchResolver"));
        Assert.False(probe.SupportsCapability("gameLaunch"));
        Assert.False(refused.IsSuccess);
        // A refused probe is expected to carry the 401 status in its message and to report no
        // capabilities.
        Assert.Contains("401", refused.Message);
        Assert.False(refused.SupportsCapability("gameLaunchResolver"));
        Assert.False(unreachable.IsSuccess);
        Assert.StartsWith("FolioSpace probe failed: ", unreachable.Message);
    }

    [Fact]
    public async Task GetGames_PagesByQuery_AndFiltersByPlatform()
    {
        // Query matching ignores case. With three matches and a limit of two, offset 0 gives two
        // items with more to come. Offset 2 gives one item, and 2 + 1 = 3 is not below the total
        // of 3, so HasMore is false.
        var first = await _client.GetGamesAsync(server.Endpoint, Token, 2, 0, "TINY", platform: null);
        var last = await _client.GetGamesAsync(server.Endpoint, Token, 2, 2, "tiny", platform: null);
        // The query and the platform filter combine, which leaves only the DOS game.
        var filtered = await _client.GetGamesAsync(server.Endpoint, Token, 50, 0, "tiny d", "DOS");

        Assert.Equal((0, 3, 2, true), (first.Offset, first.Total, first.Items.Count, first.HasMore));
        Assert.Equal((2, 3, 1, false), (last.Offset, last.Total, last.Items.Count, last.HasMore));
        Assert.Equal("Tiny DOS Demo", Assert.Single(filtered.Items).Title);
    }

    [Fact]
    public async Task GetGameManifest_OfEveryCatalogGame_IsReady()
    {
        var games = (await _client.GetGamesAsync(server.Endpoint, Token, 50, 0, query: null, platform: null)).Items;

        // The catalog order is expected to be kept, with one game per platform.
        Assert.Equal(["nes", "dos", "ps1"], games.Select(game => game.Platform));
        foreach (var game in games)
        {
            var manifest = await _client.GetGameManifestAsync(server.Endpoint, game.ManifestUrl, Token);
            var evaluation = ManifestCompatibilityAnalyzer.Evaluate(game, manifest);
            Assert.True(evaluation.State == ManifestCompatibilityState.Ready, string.Join("; ", evaluation.Issues.Select(issue => issue.Message)));
        }
        // An absolute manifest URL on another host is expected to be refused with a 401, because
        // the token is not sent there.
        var otherHost = new UriBuilder(server.Endpoint) { Host = "localhost" }.Uri;
        var elsewhere = await Assert.ThrowsAsync<HttpRequestException>(
            () => _client.GetGameManifestAsync(server.Endpoint, new Uri(otherHost, games[0].ManifestUrl).ToString(), Token));
        Assert.Equal(HttpStatusCode.Unauthorized, elsewhere.StatusCode);
    }

    [Fact]
    public async Task Resolve_WithTheLauncherRequest_SelectsTheProfileOfTheMatchingRuntime()
    {
        var game = await CatalogGame("Tiny Cart");
        // A folder holding retroarch.exe and an fceumm core file is enough for the request to
        // report a libretro runtime with that core. The core file's SHA-256 is expected to come
        // back in the chosen profile.
        var retroArch = WriteFile(NewDirectory(), "retroarch.exe");
        WriteFile(Path.GetDirectoryName(retroArch)!, "cores/fceumm_libretro.dll", "fceumm core");
        var request = await RuntimeCapabilityCatalog.CreateResolveRequestAsync(
            game, new RuntimeProfileDocument([new RuntimeProfile(RuntimeKind.Libretro, retroArch, "", [])]), "1.304");

        var selection = await _client.ResolveGameLaunchOrManifestAsync(server.Endpoint, game, Token, request, supportsResolver: true);

        var profile = selection.Profile!;
        Assert.False(selection.UsedLegacyManifest);
        Assert.Equal(("tiny-cart-fceumm", 2, "libretro", "nes-cartridge", "fceumm"),
            (profile.LaunchProfileId, profile.ProfileRevision, profile.RuntimeId, profile.ContentSet, profile.CoreId));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("fceumm core"u8)), profile.CoreSha256);
        Assert.Equal("tiny-cart.nes", selection.Manifest.EntryFile);
    }

    [Fact]
    public async Task Resolve_WithoutTheResolver_ReadsTheLegacyManifest()
    {
        var game = await CatalogGame("Tiny DOS Demo");

        // With the resolver off and no runtimes, the client is expected to read the manifest
        // directly and return no profile. The DOS game's entry is a path inside its archive.
        var selection = await _client.ResolveGameLaunchOrManifestAsync(
            server.Endpoint, game, Token, new FolioSpaceGameResolveRequest(Identity, []), supportsResolver: false);

        Assert.True(selection.UsedLegacyManifest);
        Assert.Null(selection.Profile);
        Assert.Equal("TINY/TINY.BAT", selection.Manifest.EntryFile);
    }

    [Fact]
    public async Task Resolve_WithoutAFittingProfile_ThrowsUnavailableWithTheServiceMessage()
    {
        var game = await CatalogGame("Tiny Cart");
        // The runtime offers the nestopia core, while the Tiny Cart profile needs fceumm, so the
        // service answers 409. Its message lists the requirement, using 'any version' for a
        // profile that names no version.
        var request = new FolioSpaceGameResolveRequest(Identity, [new FolioSpaceRuntimeCapability("libretro", "1.19", "nes", "nestopia", "")]);

        var exception = await Assert.ThrowsAsync<FolioSpaceLaunchProfileUnavailableException>(
            () => _client.ResolveGameLaunchOrManifestAsync(server.Endpoint, game, Token, request, supportsResolver: true));

        Assert.Equal(HttpStatusCode.Conflict, exception.StatusCode);
        Assert.Contains("libretro any version/fceumm", exception.Message);
    }

    [Fact]
    public async Task GetGamePlayStats_ReadsTheRecord_AndAMissingRecordIsNotFound()
    {
        var stats = await _client.GetGamePlayStatsAsync(server.Endpoint, "101", Token);
        // Game 103 has no play statistics, and the client is expected to surface that as a 404.
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetGamePlayStatsAsync(server.Endpoint, "103", Token));

        Assert.Equal((3, 4210L, new DateTimeOffset(2026, 11, 28, 19, 30, 0, TimeSpan.Zero)),
            (stats.LaunchCount, stats.TotalPlaySeconds, stats.LastPlayedAt));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }
}
