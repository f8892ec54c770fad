/*
 * Drives the main window's library page. It loads paged game catalogs from a FolioSpace server
 * into _games, and when the HTTP request fails it falls back to locally cached registrations. It
 * keeps the list view, sort order, inspector panel and connection indicator in step with that
 * list. Each catalog load and cover synchronization stores its own CancellationTokenSource in a
 * field: starting a new run cancels the previous one, and cleanup clears the field only if it
 * still holds that run's source, so an older run that finishes late cannot detach a newer one.
 * Connecting to a different service scope wipes per-game caches and prepared launch state, and
 * each selection change resets launch preparation before loading cover, cached content and play
 * stats in parallel.
 */
using System.Buffers;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using Color = Windows.UI.Color;

namespace VelvoLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns false without touching the UI when no cache root exists or no cached game matches
    /// this endpoint's service scope. Otherwise it replaces _games with the cached set and switches
    /// to offline mode. Registrations are matched by ordinal scope, null games are dropped, and
    /// duplicate Ids collapse to the first seen, so two cached entries with Id "a" yield one game.
    /// </summary>
    private async Task<bool> TryLoadCachedLibraryAsync(Uri endpoint, string serverFailure)
    {
        if (!TryGetCacheRoot(out var cachePath))
        {
            return false;
        }

        var serviceScope = GameContentCache.GetServiceScope(endpoint);
        var games = (await GameContentCache.GetCachedGameRegistrationsAsync(cachePath))
            .Where(item => string.Equals(
                item.ServiceScope,
                serviceScope,
                StringComparison.Ordinal))
            .Select(item => item.Game)
            .Where(game => game is not null)
            .Cast<FolioSpaceGame>()
            .GroupBy(game => game.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        if (games.Length == 0)
        {
            return false;
        }

        _games.Clear();
        _games.AddRange(games);
        GamesListView.SelectedItem = null;
        UpdateKnownPlatforms(games);
        RefreshGameItems();
        // The cached list has no server paging, so the next-page button is disabled and the offset
        // is reset to the first page.
        _nextOffset = 0;
        _hasMoreGames = false;
        LoadNextPageButton.IsEnabled = false;
        StatusTextBlock.Text =
            $"服务端当前不可用，已加载 {games.Length} 个本地缓存游戏。原因：{serverFailure}";
        SetConnectionState(false, "离线缓存模式");
        ShowPage("library");
        return true;
    }

    /// <summary>
    /// Connected takes precedence over isPending. The dot gets the first colour when connected, the
    /// second only when disconnected and pending, and the third otherwise.
    /// </summary>
    private void SetConnectionState(bool connected, string text, bool isPending = false)
    {
        ConnectionStatusTextBlock.Text = text;
        ConnectionStatusDot.Fill = new SolidColorBrush(connected
            ? Color.FromArgb(0xff, 0x4e, 0x9b, 0x5f)
            : isPending
                ? Color.FromArgb(0xff, 0xa4, 0x6a, 0x00)
                : Color.FromArgb(0xff, 0xa9, 0xa6, 0xa0));
    }

    /// <summary>
    /// Capability flags belong to one endpoint-scope and token pair. If either differs under
    /// ordinal comparison, both support flags drop to false and must be set again for the new
    /// session. A repeat call with the same pair leaves them untouched.
    /// </summary>
    private void InvalidateCapabilitiesIfSessionChanged(Uri endpoint, string token)
    {
        var sessionScope = GameContentCache.GetServiceScope(endpoint);
        if (string.Equals(_capabilityEndpoint, sessionScope, StringComparison.Ordinal) &&
            string.Equals(_capabilityToken, token, StringComparison.Ordinal))
        {
            return;
        }

        _capabilityEndpoint = sessionScope;
        _capabilityToken = token;
        _supportsDosArchiveLaunch = false;
        _supportsGameLaunchResolver = false;
    }

    /// <summary>
    /// The first successful connection only records its scope. A later connection to a different
    /// scope clears every per-game and cover cache and the prepared launch state, and disables the
    /// prepare and start buttons, because those values were gathered from the previous server.
    /// </summary>
    private void UpdateConnectedServiceScope(Uri endpoint)
    {
        var serviceScope = GameContentCache.GetServiceScope(endpoint);
        if (_connectedServiceScope is null)
        {
            _connectedServiceScope = serviceScope;
            return;
        }

        if (string.Equals(
            _connectedServiceScope,
            serviceScope,
            StringComparison.Ordinal))
        {
            return;
        }

        _connectedServiceScope = serviceScope;
        _cachedContentByGameId.Clear();
        _dosLaunchContextByGameId.Clear();
        _dosLaunchMetadataWarningsByGameId.Clear();
        _coverImageByKey.Clear();
        _missingCoverKeys.Clear();
        _preparedLaunchPlan = null;
        _preparedDiagnostics = null;
        _preparedInput = null;
        PrepareRuntimeButton.IsEnabled = false;
        StartRuntimeButton.IsEnabled = false;
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        if (TryGetConnection(out var endpoint, out var token))
        {
            await LoadGamesAsync(endpoint, token, reset: true);
        }
    }

    /// <summary>
    /// _suppressPlatformAutoRefresh lets the platform selection change without triggering a catalog
    /// reload.
    /// </summary>
    private async void PlatformComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPlatformAutoRefresh ||
            !TryGetConnection(out var endpoint, out var token))
        {
            return;
        }

        await LoadGamesAsync(endpoint, token, reset: true);
    }

    /// <summary>
    /// Appends the page starting at _nextOffset instead of restarting from the first page.
    /// </summary>
    private async void LoadNextPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (TryGetConnection(out var endpoint, out var token))
        {
            await LoadGamesAsync(endpoint, token, reset: false);
        }
    }

    private async Task LoadGamesAsync(Uri endpoint, string token, bool reset)
    {
        // Cancelling the in-flight load first means only the newest request updates the list. The
        // cancelled one ends quietly in the OperationCanceledException filter below.
        _catalogLoadCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _catalogLoadCancellation = cancellation;

        try
        {
            StatusTextBlock.Text = reset ? "正在加载游戏目录…" : "正在加载更多游戏…";
            var client = new FolioSpaceClient(SharedHttpClient);
            // A reset always requests 50 games from offset 0; continuing uses the offset recorded
            // after the previous page.
            var offset = reset ? 0 : _nextOffset;
            var platform = GetPlatformFilter();
            var page = await client.GetGamesAsync(
                endpoint,
                token,
                50,
                offset,
                SearchTextBox.Text,
                platform,
                cancellation.Token
                );
            // The scope update runs only after a successful response, so a failed request never
            // clears caches that belong to the current server.
            UpdateConnectedServiceScope(endpoint);

            if (reset)
            {
                _games.Clear();
                GamesListView.SelectedItem = null;
            }

            // Merging by ordinal Id skips games already listed. For example, if page 2 repeats Id
            // "x" from page 1, "x" is not added twice.
            var existing = _games.Select(game => game.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var game in page.Items)
            {
                if (existing.Add(game.Id))
                {
                    _games.Add(game);
                }
            }

            UpdateKnownPlatforms(page.Items);
            RefreshGameItems();
            // The next offset follows the server's reported page offset rather than _games.Count,
            // so duplicates dropped above do not shift paging. For example, offset 50 with 50
            // items gives 100.
            _nextOffset = page.Offset + page.Items.Count;
            _hasMoreGames = page.HasMore;
            LoadNextPageButton.IsEnabled = _hasMoreGames;
            SetConnectionState(true, "已连接 " + endpoint.Authority);
            // The special empty-category message appears only for a reset load with zero total and
            // a CPS-family platform filter. Every other case reports the loaded count over the
            // server total, naming the platform when one is set.
            StatusTextBlock.Text = reset && page.Total == 0 &&
                platform is not null &&
                PlatformFilterCatalog.IsCpsFamily(platform)
                ? "服务端目录尚未发布 " + platform.ToUpperInvariant() +
                  " 分类；客户端已发送正确过滤值，但接口返回 0 条。"
                : platform is null
                ? $"已加载 {_games.Count}/{page.Total} 款游戏"
                : $"已加载 {_games.Count}/{page.Total} 款 {platform.ToUpperInvariant()} 游戏";
            SavePreferences();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (HttpRequestException exception)
        {
            // An HTTP failure first tries the offline cache. The plain failure text and empty
            // state are shown only when no cached games match this endpoint.
            SetConnectionState(false, "目录加载失败");
            if (!await TryLoadCachedLibraryAsync(endpoint, exception.Message))
            {
                StatusTextBlock.Text = "游戏目录加载失败：" + exception.Message;
                UpdateLibraryEmptyState();
            }
        }
        catch (JsonException exception)
        {
            // Malformed JSON does not fall back to the cache. The exception comes before the list
            // is cleared, so _games keeps its previous contents.
            StatusTextBlock.Text = "游戏目录响应无效：" + exception.Message;
            UpdateLibraryEmptyState();
        }
        finally
        {
            // Only the run that still owns the field clears it. A newer load has already replaced
            // it, and clearing it here would stop the next load from cancelling that newer one.
            if (ReferenceEquals(_catalogLoadCancellation, cancellation))
            {
                _catalogLoadCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Any running sync is cancelled unconditionally, but a new one starts only for private-network
    /// endpoints. The task is not awaited; SynchronizeCoverCacheAsync handles its own expected
    /// errors.
    /// </summary>
    private void StartCoverCacheSynchronization(Uri endpoint, string token)
    {
        _coverSynchronizationCancellation?.Cancel();
        if (!GameCoverCache.IsPrivateNetworkEndpoint(endpoint))
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        _coverSynchronizationCancellation = cancellation;
        _ = SynchronizeCoverCacheAsync(endpoint, token, cancellation);
    }

    /// <summary>
    /// Pages through the whole unfiltered catalog first, then hands the collected games to the
    /// cover cache in one call.
    /// </summary>
    private async Task SynchronizeCoverCacheAsync(
        Uri endpoint,
        string token,
        CancellationTokenSource cancellation)
    {
        try
        {
            if (!TryGetCacheRoot(out var cacheRoot))
            {
                return;
            }

            DownloadsStatusTextBlock.Text = "正在从内网同步游戏封面缓存…";
            var client = new FolioSpaceClient(SharedHttpClient);
            // Keyed by Id with the last write winning, so a game repeated across pages is counted
            // once.
            var completeCatalog = new Dictionary<string, FolioSpaceGame>(StringComparer.Ordinal);
            var offset = 0;
            var hasMore = true;
            while (hasMore)
            {
                var page = await client.GetGamesAsync(
                    endpoint,
                    token,
                    50,
                    offset,
                    query: null,
                    platform: null,
                    cancellation.Token);
                foreach (var game in page.Items)
                {
                    completeCatalog[game.Id] = game;
                }

                hasMore = page.HasMore;
                if (!hasMore)
                {
                    break;
                }

                // These checks stop an endless loop when the server claims more pages but does not
                // move forward. One case is an empty page; the other is a next offset at or before
                // the current one, e.g. a request at 100 answered with offset 0 and 50 items gives
                // 50, which is at or before 100.
                if (page.Items.Count == 0)
                {
                    throw new InvalidDataException(
                        "FolioSpace reported more catalog pages but returned an empty page.");
                }

                var nextOffset = page.Offset + page.Items.Count;
                if (nextOffset <= offset)
                {
                    throw new InvalidDataException(
                        "FolioSpace returned a non-advancing catalog page.");
                }

                offset = nextOffset;
            }

            // Checked before touching UI state, so a cancelled run does not change the known
            // platforms.
            cancellation.Token.ThrowIfCancellationRequested();
            UpdateKnownPlatforms(completeCatalog.Values);

            // The status text updates only on every tenth completed item and at the end. For
            // example, with 37 items it updates at 10, 20, 30 and 37.
            var progress = new Progress<GameCoverSynchronizationProgress>(value =>
            {
                if (value.Completed == value.Total || value.Completed % 10 == 0)
                {
                    DownloadsStatusTextBlock.Text =
                        $"正在同步封面 {value.Completed}/{value.Total}（下载 {value.Downloaded}，复用 {value.Reused}）";
                }
            });
            var result = await _coverCache.SynchronizeAsync(
                endpoint,
                token,
                cacheRoot,
                completeCatalog.Values.ToArray(),
                progress,
                cancellation.Token);
            // Clearing _missingCoverKeys lets covers previously marked missing be looked up again
            // on the refresh that follows.
            cancellation.Token.ThrowIfCancellationRequested();
            _missingCoverKeys.Clear();
            RefreshGameItems();
            DownloadsStatusTextBlock.Text =
                $"封面缓存同步完成：目录 {result.CatalogGames} 款，新增或更新 {result.Downloaded}，" +
                $"本地复用 {result.Reused}，清理 {result.Removed}，失败 {result.Failed + result.Missing}。";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or
            InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Errors from a superseded run are not shown, because a newer sync owns the status
            // text.
            if (ReferenceEquals(_coverSynchronizationCancellation, cancellation))
            {
                DownloadsStatusTextBlock.Text = "封面缓存同步未完成：" + exception.Message;
            }
        }
        finally
        {
            if (ReferenceEquals(_coverSynchronizationCancellation, cancellation))
            {
                _coverSynchronizationCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    private void NavigateButton_Click(object sender, RoutedEventArgs e)
    {
        // The destination comes from the clicked element's string Tag; elements without one are
        // ignored.
        if (sender is FrameworkElement { Tag: string destination })
        {
            ShowPage(destination);
        }
    }

    private void OpenSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPage("settings");
    }

    /// <summary>
    /// Matching is case-insensitive. An unknown destination collapses all four pages and hides all
    /// four indicators.
    /// </summary>
    private void ShowPage(string destination)
    {
        var library = string.Equals(destination, "library", StringComparison.OrdinalIgnoreCase);
        var downloads = string.Equals(destination, "downloads", StringComparison.OrdinalIgnoreCase);
        var runtime = string.Equals(destination, "runtime", StringComparison.OrdinalIgnoreCase);
        var settings = string.Equals(destination, "settings", StringComparison.OrdinalIgnoreCase);
        LibraryPage.Visibility = library ? Visibility.Visible : Visibility.Collapsed;
        DownloadsPage.Visibility = downloads ? Visibility.Visible : Visibility.Collapsed;
        RuntimePage.Visibility = runtime ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
        LibraryNavIndicator.Opacity = library ? 1 : 0;
        DownloadsNavIndicator.Opacity = downloads ? 1 : 0;
        RuntimeNavIndicator.Opacity = runtime ? 1 : 0;
        SettingsNavIndicator.Opacity = settings ? 1 : 0;
    }

    private async void SearchTextBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Only Enter triggers a search. Handled is set after the connection check, so Enter
        // without a connection stays unhandled.
        if (e.Key != global::Windows.System.VirtualKey.Enter ||
            !TryGetConnection(out var endpoint, out var token))
        {
            return;
        }

        e.Handled = true;
        await LoadGamesAsync(endpoint, token, reset: true);
    }

    private void SortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // GamesListView may still be null when this fires, so the refresh runs only once it
        // exists.
        if (GamesListView is not null)
        {
            RefreshGameItems();
        }
    }

    /// <summary>
    /// Sorting builds a new array each time and leaves _games in insertion order. A missing or
    /// unknown sort tag keeps that order, and "platform" sorts null platforms as empty strings
    /// before ties fall back to title.
    /// </summary>
    private void RefreshGameItems()
    {
        var selectedGameId = (GamesListView.SelectedItem as FolioSpaceGame)?.Id;
        var sort = (SortComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
        IEnumerable<FolioSpaceGame> ordered = sort switch
        {
            "name" => _games.OrderBy(game => game.Title, StringComparer.CurrentCultureIgnoreCase),
            "platform" => _games
                .OrderBy(game => game.Platform ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(game => game.Title, StringComparer.CurrentCultureIgnoreCase),
            _ => _games
        };

        var items = ordered.ToArray();
        // Resetting ItemsSource drops the selection, so the previous selection is restored
        // afterwards by ordinal Id. If that game is gone, the selection stays empty.
        GamesListView.ItemsSource = null;
        GamesListView.ItemsSource = items;
        if (selectedGameId is not null)
        {
            GamesListView.SelectedItem = items.FirstOrDefault(
                game => string.Equals(game.Id, selectedGameId, StringComparison.Ordinal));
        }

        UpdateLibraryEmptyState();
    }

    private void UpdateLibraryEmptyState()
    {
        var hasGames = _games.Count > 0;
        LibraryEmptyState.Visibility = hasGames ? Visibility.Collapsed : Visibility.Visible;
        // N0 adds digit grouping for the current culture, e.g. 1234 shows as 1,234 under en-US.
        GameCountTextBlock.Text = $"{_games.Count:N0} 个游戏";
    }

    private void GridViewModeButton_Click(object sender, RoutedEventArgs e)
    {
        // The item template and the panel change together, so the grid layout gets matching item
        // visuals.
        GamesListView.ItemTemplate = (DataTemplate)RootLayout.Resources["GameGridTemplate"];
        GamesListView.ItemsPanel = (ItemsPanelTemplate)RootLayout.Resources["GameGridItemsPanel"];
    }

    private void ListViewModeButton_Click(object sender, RoutedEventArgs e)
    {
        GamesListView.ItemTemplate = (DataTemplate)RootLayout.Resources["GameListTemplate"];
        GamesListView.ItemsPanel = (ItemsPanelTemplate)RootLayout.Resources["GameListItemsPanel"];
    }

    private async void GamesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any content preparation is cancelled and launch preparation is cleared on every
        // selection change, since the prepared plan belongs to the previous game.
        _contentPreparationCancellation?.Cancel();
        var hasSelection = GamesListView.SelectedItem is FolioSpaceGame;
        var hasManifest = GamesListView.SelectedItem is FolioSpaceGame selected &&
            selected.ManifestUrl is not null;
        LoadManifestButton.IsEnabled = hasManifest;
        // Cancel above does not clear the field, so these buttons stay disabled while a cancelled
        // preparation has not yet ended. Play also requires that no runtime session is active.
        CacheGameButton.IsEnabled = hasSelection &&
            _contentPreparationCancellation is null;
        PlayGameButton.IsEnabled = hasSelection &&
            _contentPreparationCancellation is null &&
            string.IsNullOrWhiteSpace(_activeRuntimeSessionId);
        PrepareRuntimeButton.IsEnabled = false;
        _preparedLaunchPlan = null;
        _preparedDiagnostics = null;
        _preparedInput = null;
        StartRuntimeButton.IsEnabled = false;
        // Cover and play-stats loads for the previous game are cancelled and disposed here, before
        // new ones start.
        _coverLoadCancellation?.Cancel();
        _coverLoadCancellation?.Dispose();
        _coverLoadCancellation = null;
        _playStatsLoadCancellation?.Cancel();
        _playStatsLoadCancellation?.Dispose();
        _playStatsLoadCancellation = null;
        GameCoverImage.Source = null;
        if (GamesListView.SelectedItem is FolioSpaceGame selectedGame)
        {
            InspectorEmptyState.Visibility = Visibility.Collapsed;
            InspectorContent.Visibility = Visibility.Visible;
            SelectedGameTitleTextBlock.Text = selectedGame.Title;
            SelectedGameMetaTextBlock.Text =
                (selectedGame.Platform ?? "未知平台") + " · " + (selectedGame.Format?.ToUpperInvariant() ?? "未知格式");
            SelectionCountTextBlock.Text = "已选择 1 项";
            RefreshInputStatus(selectedGame);
            UpdateArcadeRenderScaleControls(selectedGame);
            UpdateGameCubeResolutionControl(selectedGame);
            OpenPc98FirmwareFolderButton.Visibility = IsPc98Game(selectedGame)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // DOS startup buttons appear only for archive-backed games and are enabled only once
            // content for this Id is cached locally.
            ChangeDosStartupButton.Visibility = FolioSpaceDosContract.IsArchiveBacked(selectedGame)
                ? Visibility.Visible
                : Visibility.Collapsed;
            ResetDosStartupButton.Visibility =
                ChangeDosStartupButton.Visibility;
            ChangeDosStartupButton.IsEnabled =
                _cachedContentByGameId.ContainsKey(selectedGame.Id);
            ResetDosStartupButton.IsEnabled = ChangeDosStartupButton.IsEnabled;
            ContentStatusTextBlock.Text = "正在检查本地内容…";
            PlayStatsTextBlock.Text = "正在读取游玩统计…";
            // Primary action state is computed twice: once with what is known now, and again after
            // the cover, cached-content and play-stats loads finish in parallel.
            UpdatePrimaryActionState();
            await Task.WhenAll(
                LoadGameCoverAsync(selectedGame),
                RestoreCachedContentAsync(selectedGame),
                LoadGamePlayStatsAsync(selectedGame));
            UpdatePrimaryActionState();
        }
        else
        {
            // Without a selection, every game-specific control is hidden or disabled and the
            // inspector shows its empty state.
            InspectorEmptyState.Visibility = Visibility.Visible;
            InspectorContent.Visibility = Visibility.Collapsed;
            SelectionCountTextBlock.Text = "未选择";
            RefreshInputStatus(null);
            UpdateArcadeRenderScaleControls(null);
            UpdateGameCubeResolutionControl(null);
            OpenPc98FirmwareFolderButton.Visibility = Visibility.Collapsed;
            ChangeDosStartupButton.Visibility = Visibility.Collapsed;
            ChangeDosStartupButton.IsEnabled = false;
            ResetDosStartupButton.Visibility = Visibility.Collapsed;
            ResetDosStartupButton.IsEnabled = false;
            CoverStatusTextBlock.Text = "请选择游戏以加载封面。";
            ContentStatusTextBlock.Text = "请选择游戏以检查本地内容。";
            PlayStatsTextBlock.Text = "请选择游戏以读取游玩统计。";
            UpdatePrimaryActionState();
        }
    }
}
