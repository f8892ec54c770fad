/*
 * Runs the main window's path from a selected catalog game to a launched runtime. It reads the
 * connection fields, restores or downloads verified game content into a cache root, then passes
 * that content to runtime preparation and start. PrepareSelectedGameAsync is the central path: the
 * cache, prepare and start buttons call it, and so does play unless the PC-98 firmware shortcut
 * applies. It tries fully local verified content first, and only then probes server capabilities,
 * resolves a launch profile or legacy manifest, and downloads. Capability flags and per-game
 * dictionaries set there are read later by EnsureDosArchiveLaunchAsync, and one cancellation field
 * keeps preparations from overlapping.
 */
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using VelvoLio.Windows.Security;
using Windows.Storage.Streams;

namespace VelvoLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the key from three newline-separated parts: trimmed endpoint text, game id and
    /// trimmed cover URL. For example, endpoint text " x/ " and id "42" give "x\n42\n" followed by
    /// the cover URL, so a trailing slash does not create a second cache entry.
    /// </summary>
    private string GetCoverCacheKey(FolioSpaceGame game)
    {
        // A null text box value becomes an empty endpoint segment, so the key is still built.
        var endpoint = EndpointTextBox.Text?.Trim().TrimEnd('/') ?? string.Empty;
        return $"{endpoint}\n{game.Id}\n{game.CoverUrl?.Trim()}";
    }

    private async Task SetCoverSourceAsync(
        byte[] bytes, CancellationToken cancellationToken)
    {
        GameCoverImage.Source
            = await CreateBitmapImageAsync(bytes, cancellationToken);
    }

    /// <summary>
    /// Copies the whole byte array into an in-memory stream and decodes it into a bitmap.
    /// Cancellation is checked only after each await completes, so a cancelled request still
    /// finishes the current write or decode and then throws instead of returning the image.
    /// </summary>
    private static async Task<BitmapImage> CreateBitmapImageAsync(
        byte[] bytes, CancellationToken cancellationToken)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(WindowsRuntimeBuffer.Create(bytes, 0, bytes.Length, bytes.Length));
        cancellationToken.ThrowIfCancellationRequested();
        // Writing leaves the stream position at the end; without rewinding, the decoder would
        // start reading at the end of the data.
        stream.Seek(0);
        var image = new BitmapImage();
        await image.SetSourceAsync(stream);
        cancellationToken.ThrowIfCancellationRequested();
        return image;
    }

    /// <summary>
    /// Returns false when the endpoint text is not an absolute URI or when reading the stored
    /// credential fails. It returns true otherwise, even if the token is still empty. The vault is
    /// read only when "remember" is checked and the password box is blank, and a recovered token is
    /// written back into the box so later reads skip the vault.
    /// </summary>
    private bool TryGetConnectionSilently(
        out Uri endpoint, out string token)
    {
        if (!Uri.TryCreate(
                EndpointTextBox.Text, UriKind.Absolute, out endpoint)
            || endpoint is null)
        {
            endpoint = null;
            token = string.Empty;
            return false;
        }
        token = TokenPasswordBox.Password;
        if (RememberTokenCheckBox.IsChecked == true
            && string.IsNullOrWhiteSpace(token))
        {
            try
            {
                token = WindowsCredentialStore
                    .ReadFolioSpaceToken(endpoint) ?? string.Empty;
                TokenPasswordBox.Password = token;
            }
            catch (Win32Exception)
            {
                // Opening the artwork cache must not demand a vault password.
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Adds a cache-root check to the silent connection check. The root must be non-blank and fully
    /// qualified, so a relative path such as "covers" is rejected rather than resolved against the
    /// working directory. GetFullPath then normalizes it, for example turning "C:\cache\..\covers"
    /// into "C:\covers".
    /// </summary>
    private bool TryGetCoverCacheContext(
        out Uri endpoint, out string token, out string cacheRoot)
    {
        if (!TryGetConnectionSilently(out endpoint, out token))
        {
            cacheRoot = string.Empty;
            return false;
        }
        var root = CacheRootTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(root)
            || !Path.IsPathFullyQualified(root))
        {
            cacheRoot = string.Empty;
            return false;
        }
        cacheRoot = Path.GetFullPath(root);
        return true;
    }

    /// <summary>
    /// Only IO and access failures are swallowed here, so a failed delete leaves the old cover in
    /// place. Any other exception type still reaches the caller.
    /// </summary>
    private static void TryDeleteCachedCover(
        Uri endpoint, string gameId, string cacheRoot)
    {
        try
        {
            GameCoverCache.Delete(endpoint, gameId, cacheRoot);
        }
        catch (IOException)
        {
            // A stale temporary cover can be replaced on the next successful load.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Fetches only the manifest and shows it as indented JSON without caching any content. Only
    /// HTTP and JSON failures are turned into status text.
    /// </summary>
    private async void LoadManifestButton_Click(
        object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedGameConnection(
                out var endpoint, out var token, out var game))
        {
            return;
        }

        try
        {
            StatusTextBlock.Text = $"Loading manifest for {game.Title}...";
            var client = new FolioSpaceClient(
                SharedHttpClient);
            var manifest = await client.GetGameManifestAsync(
                endpoint, game.ManifestUrl, token);

            PayloadTextBox.Text = JsonSerializer.Serialize(
                manifest, IndentedJson);
            StatusTextBlock.Text
                = $"Loaded manifest for {manifest.Game.Title}. " +
                $"Entry file: {manifest.EntryFile ?? "(server default)"}.";
        }
        catch (HttpRequestException exception)
        {
            StatusTextBlock.Text = "Manifest request failed: " + exception.Message;
        }
        catch (JsonException exception)
        {
            StatusTextBlock.Text = "Manifest response was invalid: " + exception.Message;
        }
    }

    private async void CacheGameButton_Click(
        object sender, RoutedEventArgs e)
    {
        await PrepareSelectedGameAsync(startAfterPreparation: false);
    }

    /// <summary>
    /// For a selected PC-98 game whose last diagnostics block launch with the firmware message,
    /// play opens the firmware folder instead of preparing again. The message is matched by ordinal
    /// prefix, so any change to its opening wording stops this shortcut from firing.
    /// </summary>
    private async void PlayGameButton_Click(
        object sender, RoutedEventArgs e)
    {
        if (GamesListView.SelectedItem
                is FolioSpaceGame selectedGame
            && IsPc98Game(selectedGame)
            && _preparedDiagnostics is
                {
                    CanLaunch: false,
                    Summary: var summary
                }
            && summary.StartsWith(
                "NP2kai requires user-supplied PC-98 firmware before launch.",
                StringComparison.Ordinal))
        {
            OpenPc98FirmwareFolder();
            return;
        }

        await PrepareSelectedGameAsync(startAfterPreparation: true);
    }

    /// <summary>
    /// Shared by the cache, prepare and start buttons; startAfterPreparation decides whether the
    /// ready content is also launched. Content sources are tried in order: locally verified content
    /// with no network, then a capability probe plus launch-profile resolution. That resolution
    /// yields existing verified cache, a DOS launch refresh for legacy archives, or a fresh
    /// download. Known failure types become status text, and the finally block always clears the
    /// cancellation slot and restores button state.
    /// </summary>
    private async Task PrepareSelectedGameAsync(
        bool startAfterPreparation)
    {
        if (!TryGetSelectedGameConnection(out var endpoint, out var token, out var game))
            return;
        // The active-session check applies only when starting, so content can still be cached
        // while a runtime is running.
        if (startAfterPreparation
            && !string.IsNullOrWhiteSpace(_activeRuntimeSessionId))
        {
            StatusTextBlock.Text
                = "Stop the active runtime before starting another game.";
            return;
        }
        // A non-null source means an earlier preparation has not reached its finally block yet.
        // Refusing here keeps one download or restore writing to the cache at a time.
        if (_contentPreparationCancellation is not null)
        {
            StatusTextBlock.Text
                = "Another content preparation is still stopping. Try again in a moment.";
            return;
        }
        // The source is stored before the try block, and the finally block compares references
        // before disposing it. That way a run that was refused above never clears another run's
        // source.
        var cancellation = new CancellationTokenSource();
        // Recorded before the resolve call so the unavailable-profile handler can still report
        // which runtimes were offered.
        FolioSpaceGameResolveRequest? attemptedResolveRequest = null;
        _contentPreparationCancellation = cancellation;
        CacheGameButton.IsEnabled = false;
        PlayGameButton.IsEnabled = false;
        DownloadProgressBar.IsIndeterminate = true;
        DownloadsPageProgressBar.IsIndeterminate = true;
        DownloadProgressBar.Value = 0;
        DownloadsPageProgressBar.Value = 0;
        DownloadsStatusTextBlock.Text = "正在准备《" + game.Title + "》…";
        try
        {
            // Returning inside try still runs the finally block, which re-enables the buttons
            // disabled above.
            if (!TryGetCacheRoot(out var cacheRoot))
                return;

            StatusTextBlock.Text = $"正在校验《{game.Title}》的本地内容…";
            // File verification is requested here, so a local hit is trusted without contacting
            // the server.
            var localLookup = await GameContentCache
                .TryRestoreLocalAsync(
                    endpoint, game, cacheRoot, verifyFiles: true,
                    cancellation.Token);
            // A local hit counts only if an installed runtime can run it; otherwise the server
            // path below is taken.
            if (localLookup.IsReady && localLookup.Content is { } local
                && CanUseInstalledRuntime(
                    (local.Game ?? game), local, out var cachedRuntimeIssue))
            {
                _cachedContentByGameId[game.Id] = local;
                // Dropping the cached DOS launch context forces EnsureDosArchiveLaunchAsync to
                // rebuild it from this content.
                _dosLaunchContextByGameId.Remove(game.Id);
                PayloadTextBox.Text
                    = JsonSerializer.Serialize(local, IndentedJson);
                StatusTextBlock.Text = $"已使用本机验证缓存：《{(local.Game ?? game).Title}》。";
                ContentStatusTextBlock.Text = "本地内容完整，无需连接服务端即可启动。";
                PrepareRuntimeButton.IsEnabled = true;
                ChangeDosStartupButton.IsEnabled
                    = ResetDosStartupButton.IsEnabled
                    = FolioSpaceDosContract.IsArchiveBacked(
                        local.Game ?? game);
                DownloadsStatusTextBlock.Text = $"《{(local.Game ?? game).Title}》本地内容已就绪。";
                if (startAfterPreparation)
                    await PrepareAndStartRuntimeAsync(
                        local.Game ?? game, local);
                return;
            }

            StatusTextBlock.Text = $"正在为《{game.Title}》协商兼容运行配置…";
            var client = new FolioSpaceClient(SharedHttpClient);
            // The capability probe runs only on this server path, so the local branch above keeps
            // whatever flags an earlier probe set.
            InvalidateCapabilitiesIfSessionChanged(endpoint, token);
            // An unsuccessful probe is rethrown as an HTTP failure so the shared catch below
            // reports it.
            var capabilities = await client.ProbeAsync(endpoint, token, cancellation.Token);
            if (!capabilities.IsSuccess)
                throw new HttpRequestException(capabilities.Message);
            _supportsDosArchiveLaunch = capabilities
                .SupportsCapability("dosArchiveLaunchV1");
            _supportsGameLaunchResolver = capabilities
                .SupportsCapability("gameLaunchResolver");

            var resolveRequest = await RuntimeCapabilityCatalog
                .CreateResolveRequestAsync(
                    game,
                    RuntimeProfileStore.Load(),
                    ClientVersion,
                    cancellation.Token);
            attemptedResolveRequest = resolveRequest;
            // The resolver flag tells the client whether it may use the resolver endpoint; the
            // result reports whether the legacy manifest was used.
            var launchSelection = await client.ResolveGameLaunchOrManifestAsync(
                endpoint,
                game,
                token,
                resolveRequest,
                _supportsGameLaunchResolver,
                cancellation.Token);
            var manifest = launchSelection.Manifest;

            var effectiveGame = manifest.Game;
            // Only a profile-based result is checked against the locally computed runtime route;
            // legacy manifests skip this check.
            if (launchSelection.Profile is { } selectedProfile)
                ValidateResolvedRuntimeRoute(effectiveGame, selectedProfile);
            // Legacy manifests try to adopt existing cache without a profile; profile results
            // restore against that profile. A miss or incomplete cache falls through to a
            // download.
            var existingContentLookup = launchSelection.UsedLegacyManifest
                ? await GameContentCache
                    .TryAdoptLegacyManifestAsync(
                        endpoint, manifest, cacheRoot, cancellation.Token)
                : await GameContentCache.TryRestoreAsync(
                    endpoint, effectiveGame, cacheRoot,
                    launchSelection.Profile, cancellation.Token);
            if (existingContentLookup.IsReady && existingContentLookup.Content is { } content)
            {
                StatusTextBlock.Text
                    = launchSelection.Profile is null
                    ? $"Using verified cached content for {game.Title} through the legacy manifest."
                    : $"Using verified cached content for {game.Title} with launch profile "
                        + $"{launchSelection.Profile.LaunchProfileId} r{launchSelection.Profile.ProfileRevision}.";
                // Legacy DOS archive content is refreshed only when it is about to start. A
                // refresh failure keeps the cached game and content and records a warning instead
                // of stopping.
                if (launchSelection.UsedLegacyManifest
                    && startAfterPreparation
                    && FolioSpaceDosContract.IsArchiveBacked(game))
                {
                    (effectiveGame, content) = await RefreshDosLaunchForStartAsync(
                        endpoint, token, game, content, cacheRoot,
                        cancellation.Token);
                }
            }
            else
            {
                StatusTextBlock.Text
                    = launchSelection.Profile is null
                    ? $"正在按旧版清单准备《{game.Title}》…" : $"正在按运行配置 {launchSelection.Profile.LaunchProfileId} r{launchSelection.Profile.ProfileRevision} 准备《{game.Title}》…";
                var progress = new Progress<DownloadProgress>(UpdateDownloadProgress);
                content = await _contentCache.CacheAsync(
                    endpoint,
                    manifest,
                    token,
                    cacheRoot,
                    progress,
                    launchSelection.Profile,
                    cancellation.Token);
                // A full download replaces any stale DOS launch metadata, so an older refresh
                // warning for this game no longer applies.
                _dosLaunchMetadataWarningsByGameId.Remove(game.Id);
            }

            // This is the last cancellation check before the result is published. A cancel that
            // arrives during the final await therefore leaves the dictionaries and UI unchanged.
            cancellation.Token.ThrowIfCancellationRequested();
            _cachedContentByGameId[game.Id] = content;
            _dosLaunchContextByGameId.Remove(game.Id);
            PayloadTextBox.Text = JsonSerializer.Serialize(
                content,
                IndentedJson);
            StatusTextBlock.Text
                = $"Content ready for {effectiveGame.Title}. " +
                $"Entry file: {content.EntryFilePath}";
            ContentStatusTextBlock.Text = "本地内容完整，已通过大小与校验值检查。";
            PrepareRuntimeButton.IsEnabled = true;
            ChangeDosStartupButton.IsEnabled = FolioSpaceDosContract.IsArchiveBacked(effectiveGame);
            ResetDosStartupButton.IsEnabled = ChangeDosStartupButton.IsEnabled;
            DownloadsStatusTextBlock.Text = $"《{effectiveGame.Title}》内容已就绪。";
            if (startAfterPreparation)
                await PrepareAndStartRuntimeAsync(
                    effectiveGame,
                    content);
        }
        catch (FolioSpaceLaunchProfileUnavailableException exception)
        {
            StatusTextBlock.Text = DescribeUnavailableLaunchProfile(
                game, attemptedResolveRequest, exception);
        }
        catch (JsonException exception)
        {
            StatusTextBlock.Text = "FolioSpace returned an invalid launch profile: " + exception.Message;
        }
        catch (HttpRequestException exception)
        {
            StatusTextBlock.Text = "Content download failed: " + exception.Message;
        }
        catch (InvalidDataException exception)
        {
            StatusTextBlock.Text = "Content verification failed: " + exception.Message;
        }
        catch (IOException exception)
        {
            StatusTextBlock.Text = "Cache write failed: " + exception.Message;
        }
        catch (UnauthorizedAccessException exception)
        {
            StatusTextBlock.Text = "Cache access failed: " + exception.Message;
        }
        catch (OperationCanceledException)
        when (cancellation.IsCancellationRequested)
        {
            StatusTextBlock.Text = $"Content preparation canceled for {game.Title}.";
        }
        finally
        {
            if (ReferenceEquals(_contentPreparationCancellation, cancellation))
            {
                _contentPreparationCancellation.Dispose();
                _contentPreparationCancellation = null;
            }
            // The cache button depends only on whether a game is selected;
            // UpdatePrimaryActionState is called for the other actions.
            CacheGameButton.IsEnabled
                = GamesListView.SelectedItem
                    is FolioSpaceGame;
            UpdatePrimaryActionState();
        }
    }

    /// <summary>
    /// Recomputes the runtime route from the manifest's game and requires the server profile to
    /// name the same runtime, compared case-insensitively. An unsupported local route maps to
    /// "unsupported", so it matches only a profile with that runtime id. For the Libretro route the
    /// core id must also match. A mismatch throws InvalidDataException, which the caller reports as
    /// a verification failure.
    /// </summary>
    private static void ValidateResolvedRuntimeRoute(
        FolioSpaceGame effectiveGame,
        FolioSpaceLaunchProfileIdentity profile)
    {
        var expectedRoute = RuntimeLaunchPlanner.Resolve(effectiveGame);
        var expectedRuntimeId = expectedRoute.IsSupported
            ? RuntimeCapabilityCatalog.GetRuntimeId(expectedRoute.Kind)
            : "unsupported";
        if (!string.Equals(expectedRuntimeId, profile.RuntimeId,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Resolved manifest routes to runtime '{expectedRuntimeId}', " +
                $"but profile '{profile.LaunchProfileId}' selected '{profile.RuntimeId}'.");
        }
        if (expectedRoute.Kind == RuntimeKind.Libretro
            && !string.Equals(
                RuntimeCapabilityCatalog.GetLibretroCoreId(effectiveGame),
                profile.CoreId,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Resolved manifest routes to a different Libretro core than " +
                $"profile '{profile.LaunchProfileId}'.");
        }
    }

    /// <summary>
    /// Picks the message from the request's runtimes in a fixed order. With no runtimes it asks the
    /// user to repair runtime paths. With several runtimes on an aggregate arcade platform it lists
    /// every candidate. Otherwise it checks the first runtime: "mame", then "libretro" with core
    /// "fbneo", and finally a generic message. A missing version or core id is shown with an
    /// unknown placeholder, so the list never contains blanks.
    /// </summary>
    private static string DescribeUnavailableLaunchProfile(
        FolioSpaceGame game,
        FolioSpaceGameResolveRequest? request,
        FolioSpaceLaunchProfileUnavailableException exception)
    {
        var runtime = request?.Runtimes is { Count: > 0 } runtimes ? runtimes[0] : null;
        if (runtime is null)
            return $"本机没有可用于《{game.Title}》的运行环境；请先在“运行环境”页面修复模拟器路径。";
        if (request?.Runtimes is { Count: > 1 } multipleRuntimes
            && PlatformFilterCatalog.IsAggregateArcade(game.Platform))
        {
            var candidates = string.Join("、", multipleRuntimes.Select(candidate =>
                string.Equals(candidate.Id, "mame", StringComparison.OrdinalIgnoreCase)
                    ? $"MAME {candidate.Version ?? "未知版本"}"
                    : string.Equals(candidate.Id, "libretro", StringComparison.OrdinalIgnoreCase)
                        ? $"Libretro/{candidate.CoreId ?? "未知核心"}"
                        : candidate.Id));
            return $"该条目仍使用聚合 Arcade 分类；客户端已上报 {candidates}，但服务端没有返回可验证的规范平台 Profile。"
                + $" 请由服务端完成 short name、平台和依赖闭包归一化。服务端返回：{exception.Message}";
        }
        if (string.Equals(runtime.Id, "mame", StringComparison.OrdinalIgnoreCase))
            return $"服务端尚未为本机 MAME {runtime.Version ?? "未知版本"} 发布兼容 profile；"
                + $"ROM 尚未下载，需服务端完成该版本审计和 profile 部署后重试。服务端返回：{exception.Message}";
        if (string.Equals(runtime.Id, "libretro", StringComparison.OrdinalIgnoreCase)
            && string.Equals(runtime.CoreId, "fbneo", StringComparison.OrdinalIgnoreCase))
            return "服务端尚未为当前 FBNeo 核心发布兼容 profile；需按 core SHA-256 部署 CPS/Neo Geo 内容配置后重试。 服务端返回："
                + exception.Message;
        return $"服务端没有与本机 {runtime.Id} 运行环境兼容的游戏配置：{exception.Message}";
    }

    /// <summary>
    /// Only for legacy content with no launch profile. It fetches the current manifest and
    /// refreshes the cached DOS launch metadata. If the archive revision changed, it re-downloads
    /// and re-verifies the full content without a profile. Network, parse, data and IO failures
    /// during the refresh fall back to the cached game and content and store a per-game warning.
    /// The two guard exceptions at the top are thrown before the try block and therefore reach the
    /// caller.
    /// </summary>
    private async Task<(FolioSpaceGame EffectiveGame, CachedGameContent Content)>
        RefreshDosLaunchForStartAsync(
            Uri endpoint,
            string token,
            FolioSpaceGame catalogGame,
            CachedGameContent cachedContent,
            string cacheRoot,
            CancellationToken cancellationToken)
    {
        if (cachedContent.LaunchProfile is not null)
            throw new InvalidOperationException(
                "Profile-backed DOS content must be refreshed through the launch-profile resolver, not the legacy manifest endpoint.");
        if (string.IsNullOrWhiteSpace(catalogGame.ManifestUrl))
            throw new InvalidDataException("The legacy DOS catalog item has no manifest URL.");
        try
        {
            StatusTextBlock.Text = $"正在刷新《{catalogGame.Title}》的 DOS 启动配置…";
            var manifest = await new FolioSpaceClient(SharedHttpClient)
                .GetGameManifestAsync(
                    endpoint, catalogGame.ManifestUrl, token, cancellationToken);
            try
            {
                var refreshedContent = await GameContentCache
                    .RefreshDosLaunchMetadataAsync(
                        catalogGame, cachedContent, manifest, cancellationToken);
                _dosLaunchMetadataWarningsByGameId.Remove(catalogGame.Id);
                // The manifest's game replaces the catalog entry, so the caller launches with the
                // server's current metadata.
                return (manifest.Game, refreshedContent);
            }
            catch (DosArchiveRevisionChangedException)
            {
                StatusTextBlock.Text = $"《{catalogGame.Title}》归档版本已变化，正在重新下载并校验…";
                var progress = new Progress<DownloadProgress>(UpdateDownloadProgress);
                var replacedContent = await _contentCache.CacheAsync(
                    endpoint, manifest, token, cacheRoot,
                    progress, launchProfile: null, cancellationToken);
                _dosLaunchMetadataWarningsByGameId.Remove(catalogGame.Id);
                return (manifest.Game, replacedContent);
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or JsonException
            or InvalidDataException
            or IOException)
        {
            _dosLaunchMetadataWarningsByGameId[catalogGame.Id]
                = "DOS 启动清单暂时无法刷新，已使用最近一次有效配置：" + exception.Message;
            return (catalogGame, cachedContent);
        }
    }

    private async void PrepareRuntimeButton_Click(
        object sender, RoutedEventArgs e)
    {
        await PrepareSelectedGameAsync(startAfterPreparation: false);
    }

    private async void StartRuntimeButton_Click(
        object sender, RoutedEventArgs e)
    {
        await PrepareSelectedGameAsync(startAfterPreparation: true);
    }

    /// <summary>
    /// Runs three gates in order: DOS archive entry selection, runtime preparation, then
    /// confirmation after a degraded probe. The runtime starts only if all three succeed. Only IO
    /// and JSON failures are caught; they are reported as runtime profile problems.
    /// </summary>
    private async Task PrepareAndStartRuntimeAsync(
        FolioSpaceGame game,
        CachedGameContent cachedContent)
    {
        try
        {
            if (!await EnsureDosArchiveLaunchAsync(game, cachedContent, forceChooser: false))
                return;
            var prepared = PrepareRuntime(game, cachedContent);
            if (prepared)
            {
                prepared = await ConfirmLaunchAfterDegradedProbeAsync(game);
            }
            if (prepared)
            {
                StartPreparedRuntime();
            }
        }
        catch (IOException exception)
        {
            StatusTextBlock.Text = "Runtime profile could not be read: " + exception.Message;
        }
        catch (JsonException exception)
        {
            StatusTextBlock.Text = "Runtime profile is invalid: " + exception.Message;
        }
    }


    /// <summary>
    /// Forcing the chooser shows the candidate list even when a saved or automatic selection is
    /// already Ready. This lets the user replace a working DOS entry program. It needs cached
    /// content for the selected archive game, and the runtime is re-prepared but not started.
    /// </summary>
    private async void ChangeDosStartupButton_Click(
        object sender, RoutedEventArgs e)
    {
        if (GamesListView.SelectedItem is not FolioSpaceGame game
            || !FolioSpaceDosContract.IsArchiveBacked(game)
            || !_cachedContentByGameId.TryGetValue(game.Id, out var cachedContent))
        {
            StatusTextBlock.Text = "请先缓存并校验一个 DOS 归档游戏。";
            return;
        }
        if (await EnsureDosArchiveLaunchAsync(game, cachedContent, forceChooser: true))
        {
            PrepareRuntime(game, cachedContent);
        }
    }

    /// <summary>
    /// Requires a verified main SHA-1, because the saved selection is keyed by game id and that
    /// hash. Clearing runs on the thread pool. Dropping the in-memory context forces a fresh
    /// archive preparation, which then selects automatically or falls back to the chooser.
    /// </summary>
    private async void ResetDosStartupButton_Click(
        object sender, RoutedEventArgs e)
    {
        if (GamesListView.SelectedItem is not FolioSpaceGame game
            || !FolioSpaceDosContract.IsArchiveBacked(game)
            || !_cachedContentByGameId.TryGetValue(game.Id, out var cachedContent)
            || string.IsNullOrWhiteSpace(cachedContent.VerifiedMainSha1))
        {
            StatusTextBlock.Text = "请先缓存并校验一个 DOS 归档游戏。";
            return;
        }
        try
        {
            await Task.Run(() =>
                DosLaunchSelectionStore.Clear(
                    game.Id, cachedContent.VerifiedMainSha1));
            _dosLaunchContextByGameId.Remove(game.Id);
            if (await EnsureDosArchiveLaunchAsync(game, cachedContent, forceChooser: false))
            {
                PrepareRuntime(game, cachedContent);
            }
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            StatusTextBlock.Text = "DOS 启动程序选择无法重置：" + exception.Message;
            ContentStatusTextBlock.Text = StatusTextBlock.Text;
        }
    }

    /// <summary>
    /// Returns true immediately for games that are not archive-backed. Otherwise the server must
    /// have declared DOS archive launch support in the last probe. A first preparation pass may
    /// auto-select an entry. If nothing is Ready or the chooser is forced, the user picks from the
    /// candidates, and a second pass with that exact path and no auto-selection must come back
    /// Ready. That choice is saved before the context is applied.
    /// </summary>
    private async Task<bool> EnsureDosArchiveLaunchAsync(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        bool forceChooser)
    {
        if (!FolioSpaceDosContract.IsArchiveBacked(game))
            return true;
        if (!_supportsDosArchiveLaunch)
        {
            StatusTextBlock.Text = "FolioSpace 未声明 dosArchiveLaunchV1，已阻止 DOS 归档解压启动。";
            return false;
        }
        StatusTextBlock.Text = $"正在安全解压并读取《{game.Title}》的 DOS 启动程序…";
        ContentStatusTextBlock.Text = "正在检查归档路径、大小和启动候选项…";
        DosArchivePreparationResult prepared;
        try
        {
            // Archive extraction and scanning run on the thread pool so the window stays
            // responsive.
            prepared = await Task.Run(
                () => DosArchiveWorkspace.Prepare(
                    game, cachedContent, allowAutomaticSelection: true));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            StatusTextBlock.Text = "DOS 启动工作区读取失败：" + exception.Message;
            ContentStatusTextBlock.Text = StatusTextBlock.Text;
            return false;
        }
        if (prepared.State == DosArchivePreparationState.Failed)
        {
            StatusTextBlock.Text = prepared.Message;
            ContentStatusTextBlock.Text = prepared.Message;
            return false;
        }
        // A Ready result without a context, or any state other than Ready and Failed, still falls
        // through to the chooser when there are candidates.
        if (!forceChooser
            && prepared.State == DosArchivePreparationState.Ready
            && prepared.Context is not null)
        {
            ApplyDosLaunchContext(game, prepared.Context);
            return true;
        }
        if (prepared.Candidates.Count == 0)
        {
            StatusTextBlock.Text = prepared.Message;
            ContentStatusTextBlock.Text = prepared.Message;
            return false;
        }
        var selected = await ShowDosStartupChooserAsync(game, prepared.Candidates);
        if (selected is null)
        {
            StatusTextBlock.Text = $"已取消《{game.Title}》的 DOS 启动程序选择。";
            return false;
        }
        DosArchivePreparationResult requested;
        try
        {
            // Automatic selection is turned off so the result reflects the user's chosen path
            // rather than a heuristic pick.
            requested = await Task.Run(
                () => DosArchiveWorkspace.Prepare(
                    game, cachedContent, selected.RelativePath, allowAutomaticSelection: false));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            StatusTextBlock.Text = "DOS 启动工作区读取失败：" + exception.Message;
            ContentStatusTextBlock.Text = StatusTextBlock.Text;
            return false;
        }
        if (requested.State != DosArchivePreparationState.Ready
            || requested.Context is null)
        {
            StatusTextBlock.Text = requested.Message;
            ContentStatusTextBlock.Text = requested.Message;
            return false;
        }
        try
        {
            // The selection is keyed by the archive hash from the prepared context. After a
            // revision change the saved choice no longer matches, and the user has to select
            // again.
            await Task.Run(() =>
                DosArchiveWorkspace.SaveSelection(
                    game.Id, requested.Context.ArchiveSha1, requested.Context.EntryRelativePath));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            StatusTextBlock.Text = "DOS 启动程序选择无法保存：" + exception.Message;
            ContentStatusTextBlock.Text = StatusTextBlock.Text;
            return false;
        }
        ApplyDosLaunchContext(game, requested.Context);
        return true;
    }
}
