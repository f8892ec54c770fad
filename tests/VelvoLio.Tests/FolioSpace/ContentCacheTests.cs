/*
 * Tests the game content cache, the cache inventory scanner and the cover cache over HTTP against
 * the server that FolioSpaceServerFixture starts, each test in a fresh directory from
 * NewDirectory. A test first looks a game up by title and reads its manifest, then caches the game
 * under a fixed launch profile. Several tests edit the server's data folder through
 * WithServerFileChanged to cause checksum, revision or missing-file failures, and they rely on
 * that helper to put the bytes back.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using VelvoLio.FolioSpace;
using static VelvoLio.Tests.TestSupport;

namespace VelvoLio.Tests.FolioSpace;

/// <summary>
/// GameContentCache, CacheInventoryScanner and GameCoverCache against the FolioSpace stand-in.
/// </summary>
public sealed class ContentCacheTests(FolioSpaceServerFixture server) : IClassFixture<FolioSpaceServerFixture>
{
    private const string Token = FolioSpaceServerFixture.Token;
    /// <summary>
    /// Cache ties each copy to this profile identity unless a test passes none; the first test
    /// expects TryRestoreAsync to refuse such a copy when it is called without a profile.
    /// </summary>
    private static readonly FolioSpaceLaunchProfileIdentity Profile = new("tiny-cart-fceumm", 2, "libretro", "unknown", "nes-cartridge", "fceumm");

    private readonly FolioSpaceClient _client = new(server.Http);
    private readonly GameContentCache _cache = new(server.Http);
    private readonly GameCoverCache _covers = new(server.Http);

    /// <summary>
    /// The title query must match exactly one catalog game; that game's manifest is then fetched
    /// through its ManifestUrl.
    /// </summary>
    private async Task<(FolioSpaceGame Game, FolioSpaceGameManifest Manifest)> Load(string title)
    {
        var game = Assert.Single((await _client.GetGamesAsync(server.Endpoint, Token, 50, 0, title, platform: null)).Items);
        return (game, await _client.GetGameManifestAsync(server.Endpoint, game.ManifestUrl, Token));
    }

    private Task<CachedGameContent> Cache(FolioSpaceGameManifest manifest, string cacheRoot, IProgress<DownloadProgress>? progress = null)
        => _cache.CacheAsync(server.Endpoint, manifest, Token, cacheRoot, progress, Profile, CancellationToken.None);

    /// <summary>Changes a file of the stand-in's data for the duration of a test.</summary>
    private async Task WithServerFileChanged(string relativePath, Action<string> change, Func<Task> test)
    {
        var path = Path.Combine(server.DataFolder, relativePath);
        // The bytes are read before the change so that the finally block can write them back even
        // when the change or the test throws. This matters because every test in the class shares
        // the same server data.
        var original = File.ReadAllBytes(path);
        try
        {
            change(path);
            await test();
        }
        finally
        {
            File.WriteAllBytes(path, original);
        }
    }

    [Fact]
    public async Task CacheAsync_VerifiesTheGameAndRestoresItForThisServiceAndProfile()
    {
        var cacheRoot = NewDirectory();
        var (game, manifest) = await Load("Tiny Cart");
        var phases = new List<ContentPreparationPhase>();

        var content = await Cache(manifest, cacheRoot, new SynchronousProgress<DownloadProgress>(value => phases.Add(value.Phase)));

        Assert.Equal(File.ReadAllBytes(Path.Combine(server.DataFolder, "nes", "tiny-cart.nes")), File.ReadAllBytes(content.EntryFilePath));
        Assert.Equal(game.Sha1, content.VerifiedMainSha1, ignoreCase: true);
        // SynchronousProgress records each phase as soon as it is reported. Distinct keeps the
        // first occurrence of each phase, so repeated reports within one phase are allowed, but
        // the order Downloading, Verifying, Ready is still enforced.
        Assert.Equal([ContentPreparationPhase.Downloading, ContentPreparationPhase.Verifying, ContentPreparationPhase.Ready], phases.Distinct());
        // The copy was cached under Profile, so restoring with that profile succeeds. Restoring
        // with no profile is expected to name the launch profile in its message, while the local
        // restore with verifyFiles still accepts the copy without a profile.
        Assert.True((await GameContentCache.TryRestoreAsync(server.Endpoint, game, cacheRoot, Profile)).IsReady);
        Assert.Contains("launch profile", (await GameContentCache.TryRestoreAsync(server.Endpoint, game, cacheRoot)).Message);
        Assert.True((await GameContentCache.TryRestoreLocalAsync(server.Endpoint, game, cacheRoot, verifyFiles: true)).IsReady);
        var otherService = new UriBuilder(server.Endpoint) { Host = "localhost" }.Uri;
        Assert.Contains("FolioSpace service", (await GameContentCache.TryRestoreLocalAsync(otherService, game, cacheRoot)).Message);
        // The file URLs are made absolute on the other host. The server refuses any request that
        // lacks the token, so the expected 401 shows that the cache does not send the token to a
        // host other than the endpoint's.
        var elsewhere = manifest with { Files = [.. manifest.Files!.Select(file => file with { Url = new Uri(otherService, file.Url).ToString() })] };
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<HttpRequestException>(() => Cache(elsewhere, NewDirectory()))).StatusCode);
        // Exactly one registration is expected, keyed by the game id and the endpoint's service
        // scope.
        var registration = Assert.Single(await GameContentCache.GetCachedGameRegistrationsAsync(cacheRoot));
        Assert.Equal((game.Id, GameContentCache.GetServiceScope(server.Endpoint)), (registration.GameId, registration.ServiceScope));
    }

    [Fact]
    public async Task CacheAsync_RefusesATamperedDownload_AndVerificationCatchesALaterChange()
    {
        var cacheRoot = NewDirectory();
        var (game, manifest) = await Load("Tiny Cart");

        // Overwriting the file with as many 'x' characters as it has bytes keeps its size the
        // same, so only the checksum can reveal that the download was tampered with.
        await WithServerFileChanged(Path.Combine("nes", "tiny-cart.nes"), path => File.WriteAllText(path, new string('x', (int)new FileInfo(path).Length)),
            () => Assert.ThrowsAsync<InvalidDataException>(() => Cache(manifest, cacheRoot)));

        // The failed download is expected to leave no restorable copy and nothing in the root
        // except the staging folder.
        Assert.False((await GameContentCache.TryRestoreLocalAsync(server.Endpoint, game, cacheRoot)).IsReady);
        Assert.Equal([Path.Combine(cacheRoot, ".velvolio-staging")], Directory.GetDirectories(cacheRoot));
        var content = await Cache(manifest, cacheRoot);
        // Flipping the first byte and then restoring the write time leaves both size and timestamp
        // unchanged. The quick restore is therefore expected to still accept the file, and only
        // verifyFiles: true reads the bytes and reports the checksum.
        var written = File.GetLastWriteTimeUtc(content.EntryFilePath);
        var bytes = File.ReadAllBytes(content.EntryFilePath);
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(content.EntryFilePath, bytes);
        File.SetLastWriteTimeUtc(content.EntryFilePath, written);
        Assert.True((await GameContentCache.TryRestoreLocalAsync(server.Endpoint, game, cacheRoot)).IsReady);
        Assert.Contains("checksum", (await GameContentCache.TryRestoreLocalAsync(server.Endpoint, game, cacheRoot, verifyFiles: true)).Message);
    }

    [Fact]
    public async Task CacheAsync_KeepsTheDiscPackageLayout()
    {
        var cacheRoot = NewDirectory();
        var (game, manifest) = await Load("Tiny Disc");

        var content = await Cache(manifest, cacheRoot);

        // The cue is placed in the game's folder and its track keeps the tracks subfolder,
        // following the relative names in the manifest.
        Assert.Equal(Path.Combine(cacheRoot, "103", "tiny-disc.cue"), content.EntryFilePath);
        Assert.Equal([Path.Combine(cacheRoot, "103", "tracks", "tiny-disc.bin")], content.DependencyPaths);
        Assert.True((await GameContentCache.TryRestoreLocalAsync(server.Endpoint, game, cacheRoot, verifyFiles: true)).IsReady);
    }

    [Fact]
    public async Task DosArchive_RefreshesItsLaunchMetadataUntilTheArchiveRevisionChanges()
    {
        var cacheRoot = NewDirectory();
        var (game, manifest) = await Load("Tiny DOS Demo");
        // One copy is cached with no launch profile, and a second, in another root, with Profile,
        // so that legacy adoption can be checked for both cases.
        var content = await _cache.CacheAsync(server.Endpoint, manifest, Token, cacheRoot, null, launchProfile: null, CancellationToken.None);
        var profileRoot = NewDirectory();
        await Cache(manifest, profileRoot);
        // The curated manifest differs only in its DOS launch settings: it clears the working
        // directory and adds one argument.
        var curated = manifest with { DosLaunch = manifest.DosLaunch! with { WorkingDirectory = null, Arguments = ["-fast"] } };

        // Refresh is expected to store the new arguments in the cached copy, because a later local
        // restore returns them.
        var refreshed = await GameContentCache.RefreshDosLaunchMetadataAsync(game, content, curated, CancellationToken.None);
        var restored = await GameContentCache.TryRestoreLocalAsync(server.Endpoint, game, cacheRoot);
        var adopted = await GameContentCache.TryAdoptLegacyManifestAsync(server.Endpoint, manifest, cacheRoot, CancellationToken.None);

        Assert.Equal(["-fast"], refreshed.DosLaunch?.Arguments);
        Assert.Equal(["-fast"], restored.Content!.DosLaunch!.Arguments);
        Assert.True(adopted.IsReady);
        // Adoption is expected to refuse the copy that was cached with a launch profile and to say
        // so.
        Assert.Contains("launch profile", (await GameContentCache.TryAdoptLegacyManifestAsync(server.Endpoint, manifest, profileRoot, CancellationToken.None)).Message);
        // Adding an entry rewrites the zip, which changes its checksum. The game and manifest are
        // loaded again so that they carry the new values, and both the refresh and the adoption
        // must then refuse the old cached archive.
        await WithServerFileChanged(Path.Combine("dos", "tiny-dos.zip"), path =>
        {
            using var archive = ZipFile.Open(path, ZipArchiveMode.Update);
            archive.CreateEntry("TINY/README.TXT");
        }, async () =>
        {
            var (changedGame, changed) = await Load("Tiny DOS Demo");
            await Assert.ThrowsAsync<DosArchiveRevisionChangedException>(
                () => GameContentCache.RefreshDosLaunchMetadataAsync(changedGame, content, changed, CancellationToken.None));
            Assert.False((await GameContentCache.TryAdoptLegacyManifestAsync(server.Endpoint, changed, cacheRoot, CancellationToken.None)).IsReady);
        });
    }

    [Fact]
    public async Task InventoryScan_ListsCachedGames_AndSurfacesAnInvalidIndex()
    {
        var cacheRoot = NewDirectory();
        // A scan before anything is cached is expected to give an empty CacheRoot. After caching,
        // the scan reports the root and writes an inventory that lists game 101.
        var empty = CacheInventoryScanner.Scan(cacheRoot);
        await Cache((await Load("Tiny Cart")).Manifest, cacheRoot);

        var paths = CacheInventoryScanner.Scan(cacheRoot);
        // This broken index is written after the second scan, so only the third scan sees it, and
        // that scan is expected to throw a JsonException or a subclass of it.
        WriteFile(cacheRoot, Path.Combine("broken", ".velvolio-cache.json"), "{ not json");

        Assert.Equal(string.Empty, empty.CacheRoot);
        Assert.Equal(cacheRoot, paths.CacheRoot);
        Assert.Contains("\"gameId\": \"101\"", File.ReadAllText(paths.InventoryPath));
        Assert.ThrowsAny<JsonException>(() => CacheInventoryScanner.Scan(cacheRoot));
    }

    [Fact]
    public async Task Cover_IsDownloadedThenReused_AndAMissingOrNonImageCoverIsReported()
    {
        var cacheRoot = NewDirectory();
        var (game, _) = await Load("Tiny Cart");

        // The second call is expected to reuse the stored cover instead of downloading it again.
        var first = await _covers.GetOrUpdateAsync(server.Endpoint, game, Token, cacheRoot, CancellationToken.None);
        var second = await _covers.GetOrUpdateAsync(server.Endpoint, game, Token, cacheRoot, CancellationToken.None);
        // Pointing the cover URL at the game's ROM download returns bytes that are not an image,
        // and the cover cache is expected to reject them.
        var notAnImage = game with { CoverUrl = game.DownloadUrl };

        Assert.True(first.Downloaded);
        Assert.False(second.Downloaded);
        Assert.Equal("image/png", second.Cover.MediaType);
        Assert.Equal(first.Cover.Bytes, second.Cover.Bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => _covers.GetOrUpdateAsync(server.Endpoint, notAnImage, Token, cacheRoot, CancellationToken.None));
        // As with content files, an absolute cover URL on localhost is expected to get a 401,
        // because the token is not sent to another host.
        var elsewhere = game with { CoverUrl = new Uri(new UriBuilder(server.Endpoint) { Host = "localhost" }.Uri, game.CoverUrl).ToString() };
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<HttpRequestException>(
            () => _covers.GetOrUpdateAsync(server.Endpoint, elsewhere, Token, cacheRoot, CancellationToken.None))).StatusCode);
        // The stored cover is deleted first so that the next call goes to the server. The server's
        // cover file has been removed by then, so a 404 is expected.
        GameCoverCache.Delete(server.Endpoint, game.Id!, cacheRoot);
        await WithServerFileChanged(Path.Combine("covers", "tiny-cart.png"), File.Delete, async () =>
        {
            var missing = await Assert.ThrowsAsync<HttpRequestException>(() => _covers.GetOrUpdateAsync(server.Endpoint, game, Token, cacheRoot, CancellationToken.None));
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        });
    }

    [Fact]
    public async Task CoverSynchronization_UpdatesTheCatalogAndRemovesStaleCovers()
    {
        var cacheRoot = NewDirectory();
        var games = (await _client.GetGamesAsync(server.Endpoint, Token, 50, 0, query: null, platform: null)).Items;
        // Only one catalog game has a cover. Storing that cover under id 999, which is not in the
        // catalog, leaves a stale cover for the synchronization to remove.
        var withCover = games.Single(game => game.CoverUrl is not null);
        await _covers.GetOrUpdateAsync(server.Endpoint, withCover with { Id = "999" }, Token, cacheRoot, CancellationToken.None);
        var progress = new List<GameCoverSynchronizationProgress>();

        var result = await _covers.SynchronizeAsync(server.Endpoint, Token, cacheRoot, games,
            new SynchronousProgress<GameCoverSynchronizationProgress>(progress.Add), CancellationToken.None);

        Assert.Equal(new GameCoverSynchronizationResult(3, 1, 1, 0, 0, 0, 1), result);
        Assert.Equal(new GameCoverSynchronizationProgress(1, 1, 1, 0, 0, 0), Assert.Single(progress));
        // Exactly one image file is expected to remain: the stale 999 cover is gone and the real
        // cover is stored.
        Assert.Single(Directory.GetFiles(cacheRoot, "*.img", SearchOption.AllDirectories));
        // A new, empty root holds nothing stale and nothing stored. With the server's cover
        // deleted, the synchronization is expected to return different counts rather than throw.
        await WithServerFileChanged(Path.Combine("covers", "tiny-cart.png"), File.Delete, async () =>
            Assert.Equal(new GameCoverSynchronizationResult(3, 1, 0, 0, 1, 0, 0),
                await _covers.SynchronizeAsync(server.Endpoint, Token, NewDirectory(), games, null, CancellationToken.None)));
    }

    [Theory]
    [InlineData("http://localhost/", true)]
    [InlineData("http://172.31.0.2/", true)]
    [InlineData("http://[fd12::1]/", true)]
    [InlineData("http://172.32.0.2/", false)]
    [InlineData("https://folio.example/", false)]
    public void PrivateNetworkEndpoints_AreLoopbackAndPrivateRanges(string endpoint, bool isPrivate)
        => Assert.Equal(isPrivate, GameCoverCache.IsPrivateNetworkEndpoint(new Uri(endpoint)));

    /// <summary>
    /// Progress&lt;T&gt; posts reports to the captured synchronization context or the thread pool,
    /// so they can arrive after the awaited call returns. Calling the action directly makes every
    /// report visible before the assertions run.
    /// </summary>
    private sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
