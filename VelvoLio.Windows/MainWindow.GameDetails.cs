/*
 * Runs the game-details pane of the main window. It keeps the play and stop buttons in step with
 * the selection, any running session and any prepared diagnostics. When an arcade, GameCube or DOS
 * display control changes, it saves the setting and re-prepares the selected game if its content
 * is already cached, so the new value applies at once. It also loads play statistics, local cache
 * status, card badges and cover images asynchronously. Each loader re-checks after every await
 * that its game is still the one shown, and the Update…Control methods raise the _updating… flags
 * while they set SelectedItem so the change handlers do not save those values again.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;

namespace VelvoLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the play and stop buttons from current state, so call it after any change to the
    /// session id, the selection, the diagnostics, the content cache or the preparation
    /// cancellation. The checks run in priority order: no selection comes first, then blocking
    /// diagnostics, and only after those does cache presence choose the label.
    /// </summary>
    private void UpdatePrimaryActionState()
    {
        var hasRuntime = !string.IsNullOrWhiteSpace(_activeRuntimeSessionId);
        PlayGameButton.Visibility = hasRuntime ? Visibility.Collapsed : Visibility.Visible;
        StopRuntimeButton.Visibility = hasRuntime ? Visibility.Visible : Visibility.Collapsed;
        StopRuntimeButton.IsEnabled = hasRuntime;
        // The stop button's state is set above, before any early return, so it stays correct even
        // when nothing is selected.
        if (GamesListView.SelectedItem is not FolioSpaceGame selected)
        {
            PlayGameButton.Content = "选择游戏";
            PlayGameButton.IsEnabled = false;
            return;
        }
        // When diagnostics block the launch, play stays enabled only for a PC-98 game whose
        // summary begins with the exact firmware sentence, so the user can be led to supply
        // firmware. Every other blocking case shows a disabled repair label. The match is ordinal,
        // so the summary must begin with exactly that text.
        if (_preparedDiagnostics is { CanLaunch: false })
        {
            var firmwareRequired = IsPc98Game(selected) &&
                _preparedDiagnostics.Summary.StartsWith("NP2kai requires user-supplied PC-98 firmware before launch.", StringComparison.Ordinal);
            PlayGameButton.Content = firmwareRequired ? "补充 PC-98 固件" : "修复后启动";
            PlayGameButton.IsEnabled = firmwareRequired;
            return;
        }
        // A game with cached content gets the plain start label and any other game gets the
        // prepare-and-start label. Play stays disabled while a preparation is in flight, which
        // shows as a non-null cancellation source.
        PlayGameButton.Content = _cachedContentByGameId.ContainsKey(selected.Id) ? "开始游戏" : "准备并开始";
        PlayGameButton.IsEnabled = _contentPreparationCancellation is null && !hasRuntime;
    }

    /// <summary>
    /// One handler serves all three arcade scale boxes. The sender's identity picks the family, and
    /// a sender that matches none of the three becomes Unsupported and is ignored.
    /// </summary>
    private void ArcadeRenderScaleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selections written by UpdateArcadeRenderScaleControls. Without this, refreshing
        // the controls would save the same value again and re-enter this handler.
        if (_updatingArcadeRenderScaleSelection)
        {
            return;
        }
        if (sender is not ComboBox comboBox || comboBox.SelectedItem is not ArcadeRenderScaleOption option)
        {
            return;
        }
        var family = ReferenceEquals(comboBox, NaomiRenderScaleComboBox) ? ArcadeRenderFamily.Naomi
            : ReferenceEquals(comboBox, Naomi2RenderScaleComboBox) ? ArcadeRenderFamily.Naomi2
            : ReferenceEquals(comboBox, Model3RenderScaleComboBox) ? ArcadeRenderFamily.Model3
            : ArcadeRenderFamily.Unsupported;
        if (family == ArcadeRenderFamily.Unsupported)
        {
            return;
        }
        try
        {
            // The settings object is replaced rather than changed in place, and it is saved before
            // the controls refresh. If Save throws, the field already holds the new scale and only
            // the status text reports the failure.
            _arcadeRenderSettings = _arcadeRenderSettings.WithScale(family, option.Multiplier);
            ArcadeRenderSettingsStore.Save(_arcadeRenderSettings);
            var selectedGame = GamesListView.SelectedItem as FolioSpaceGame;
            UpdateArcadeRenderScaleControls(selectedGame);
            // Re-preparation happens only when no session is running, the selected game's platform
            // resolves to the family that changed and its content is cached. For example, changing
            // the Naomi scale while a Model 3 game is selected only reports that the change
            // applies at the next launch.
            if (string.IsNullOrWhiteSpace(_activeRuntimeSessionId) && ArcadeRenderSettings.ResolveFamily(selectedGame?.Platform) == family && selectedGame is not null &&
                _cachedContentByGameId.TryGetValue(selectedGame.Id, out var cachedContent))
            {
                PrepareRuntime(selectedGame, cachedContent);
                StatusTextBlock.Text = DescribeArcadeRenderScale(family, option.Multiplier) + " 已保存，并应用到已准备的游戏。";
            }
            else
            {
                StatusTextBlock.Text = DescribeArcadeRenderScale(family, option.Multiplier) + " 已保存，将在下次启动时生效。";
            }
        }
        catch (IOException ex)
        {
            // Only IO, access and JSON failures from saving or preparing become status text. Other
            // exception types escape the handler.
            StatusTextBlock.Text = "Arcade render settings could not be saved: " + ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            StatusTextBlock.Text = "Arcade render settings access failed: " + ex.Message;
        }
        catch (JsonException ex)
        {
            StatusTextBlock.Text = "Arcade render settings are invalid: " + ex.Message;
        }
    }

    /// <summary>
    /// Follows the same save-then-re-prepare flow as the scale handler, for the single Model 3
    /// aspect box. Only a selected Model 3 game with cached content is re-prepared.
    /// </summary>
    private void Model3DisplayAspectComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingModel3DisplayAspectSelection ||
            Model3DisplayAspectComboBox.SelectedItem is not Model3DisplayAspectOption option)
        {
            return;
        }
        try
        {
            _arcadeRenderSettings = _arcadeRenderSettings.WithModel3Aspect(option.Aspect);
            ArcadeRenderSettingsStore.Save(_arcadeRenderSettings);
            var selectedGame = GamesListView.SelectedItem as FolioSpaceGame;
            // UpdateArcadeRenderScaleControls refreshes the aspect box as well, with both
            // suppression flags raised.
            UpdateArcadeRenderScaleControls(selectedGame);
            if (string.IsNullOrWhiteSpace(_activeRuntimeSessionId) &&
                ArcadeRenderSettings.ResolveFamily(selectedGame?.Platform) == ArcadeRenderFamily.Model3 &&
                selectedGame is not null &&
                _cachedContentByGameId.TryGetValue(selectedGame.Id, out var cachedContent))
            {
                PrepareRuntime(selectedGame, cachedContent);
                StatusTextBlock.Text = DescribeModel3DisplayAspect(option.Aspect) + " 已保存，并应用到已准备的游戏。";
            }
            else
            {
                StatusTextBlock.Text = DescribeModel3DisplayAspect(option.Aspect) + " 已保存，将在下次启动时生效。";
            }
        }
        catch (IOException ex)
        {
            StatusTextBlock.Text = "Arcade display settings could not be saved: " + ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            StatusTextBlock.Text = "Arcade display settings access failed: " + ex.Message;
        }
        catch (JsonException ex)
        {
            StatusTextBlock.Text = "Arcade display settings are invalid: " + ex.Message;
        }
    }

    /// <summary>
    /// The GameCube version of the flow re-prepares a game only when
    /// DolphinRuntimeWorkspace.IsGameCube accepts it.
    /// </summary>
    private void GameCubeResolutionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingGameCubeResolutionSelection ||
            GameCubeResolutionComboBox.SelectedItem is not GameCubeResolutionOption option)
        {
            return;
        }
        try
        {
            _gameCubeRenderSettings = _gameCubeRenderSettings.WithResolution(option.Multiplier);
            GameCubeRenderSettingsStore.Save(_gameCubeRenderSettings);
            var selectedGame = GamesListView.SelectedItem as FolioSpaceGame;
            UpdateGameCubeResolutionControl(selectedGame);
            if (string.IsNullOrWhiteSpace(_activeRuntimeSessionId) && selectedGame is not null &&
                DolphinRuntimeWorkspace.IsGameCube(selectedGame) &&
                _cachedContentByGameId.TryGetValue(selectedGame.Id, out var cachedContent))
            {
                PrepareRuntime(selectedGame, cachedContent);
                StatusTextBlock.Text = DescribeGameCubeResolution(option) + " 已保存，并应用到已准备的 NGC 游戏。";
            }
            else
            {
                StatusTextBlock.Text = DescribeGameCubeResolution(option) + " 已保存，将在下次启动时生效。";
            }
        }
        catch (IOException ex)
        {
            StatusTextBlock.Text = "GameCube render settings could not be saved: " + ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            StatusTextBlock.Text = "GameCube render settings access failed: " + ex.Message;
        }
        catch (JsonException ex)
        {
            StatusTextBlock.Text = "GameCube render settings are invalid: " + ex.Message;
        }
    }

    private void DosDefaultFullscreenCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only IsChecked == true turns fullscreen on, so an unchecked box and an indeterminate
            // one (null) both save it as off.
            _dosDisplaySettings = new DosDisplaySettings(DosDefaultFullscreenCheckBox.IsChecked == true);
            DosDisplaySettingsStore.Save(_dosDisplaySettings);
            var selectedGame = GamesListView.SelectedItem as FolioSpaceGame;
            // An archive-backed DOS game is re-prepared only once a launch context for it is
            // recorded in _dosLaunchContextByGameId. Otherwise the new default is reported as
            // taking effect next time.
            if (string.IsNullOrWhiteSpace(_activeRuntimeSessionId) && selectedGame is not null &&
                string.Equals(selectedGame.Platform, "dos", StringComparison.OrdinalIgnoreCase) &&
                (!FolioSpaceDosContract.IsArchiveBacked(selectedGame) || _dosLaunchContextByGameId.ContainsKey(selectedGame.Id)) &&
                _cachedContentByGameId.TryGetValue(selectedGame.Id, out var cachedContent))
            {
                PrepareRuntime(selectedGame, cachedContent);
                StatusTextBlock.Text = $"DOS 默认全屏已{(_dosDisplaySettings.DefaultFullscreen ? "开启" : "关闭")}，并应用到已准备的游戏。";
            }
            else
            {
                StatusTextBlock.Text = $"DOS 默认全屏已{(_dosDisplaySettings.DefaultFullscreen ? "开启" : "关闭")}，将在下次启动时生效。";
            }
        }
        catch (IOException ex)
        {
            StatusTextBlock.Text = "DOS display settings could not be saved: " + ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            StatusTextBlock.Text = "DOS display settings access failed: " + ex.Message;
        }
        catch (JsonException ex)
        {
            StatusTextBlock.Text = "DOS display settings are invalid: " + ex.Message;
        }
    }

    /// <summary>
    /// Pushes the saved arcade settings into the three scale boxes and the aspect box. Both
    /// suppression flags stay raised for the whole update and are cleared in finally, so the
    /// SelectionChanged handlers ignore these writes even if a lookup throws.
    /// </summary>
    private void UpdateArcadeRenderScaleControls(FolioSpaceGame? game = null)
    {
        _updatingArcadeRenderScaleSelection = true;
        _updatingModel3DisplayAspectSelection = true;
        try
        {
            SetArcadeRenderScaleControl(NaomiRenderScaleComboBox, NaomiRenderScaleStatusTextBlock, ArcadeRenderFamily.Naomi);
            SetArcadeRenderScaleControl(Naomi2RenderScaleComboBox, Naomi2RenderScaleStatusTextBlock, ArcadeRenderFamily.Naomi2);
            SetArcadeRenderScaleControl(Model3RenderScaleComboBox, Model3RenderScaleStatusTextBlock, ArcadeRenderFamily.Model3);
            Model3DisplayAspectComboBox.IsEnabled = true;
            // First throws if the saved aspect has no matching entry in AvailableModel3Aspects.
            Model3DisplayAspectComboBox.SelectedItem = ArcadeRenderSettings.AvailableModel3Aspects
                .First(option => option.Aspect == _arcadeRenderSettings.Model3Aspect);
            Model3DisplayAspectStatusTextBlock.Text =
                DescribeModel3DisplayAspect(_arcadeRenderSettings.Model3Aspect);
        }
        finally
        {
            _updatingArcadeRenderScaleSelection = false;
            _updatingModel3DisplayAspectSelection = false;
        }
    }

    /// <summary>
    /// Selects the option whose multiplier equals the family's saved scale. First throws when
    /// AvailableScales has no such multiplier, so every saved scale must come from that list.
    /// </summary>
    private void SetArcadeRenderScaleControl(ComboBox comboBox, TextBlock statusTextBlock, ArcadeRenderFamily family)
    {
        var scale = _arcadeRenderSettings.GetScale(family);
        comboBox.IsEnabled = true;
        comboBox.SelectedItem = ArcadeRenderSettings.AvailableScales.First(option => option.Multiplier == scale);
        statusTextBlock.Text = DescribeArcadeRenderScale(family, scale);
    }

    private void UpdateGameCubeResolutionControl(FolioSpaceGame? game = null)
    {
        _updatingGameCubeResolutionSelection = true;
        try
        {
            // The lookup uses NormalizedMultiplier rather than the raw value, and First throws if
            // no listed resolution matches it.
            var option = GameCubeRenderSettings.AvailableResolutions.First(item =>
                item.Multiplier == _gameCubeRenderSettings.NormalizedMultiplier);
            GameCubeResolutionComboBox.IsEnabled = true;
            GameCubeResolutionComboBox.SelectedItem = option;
            GameCubeResolutionStatusTextBlock.Text = DescribeGameCubeResolution(option);
        }
        finally
        {
            _updatingGameCubeResolutionSelection = false;
        }
    }

    /// <summary>
    /// The two Naomi families label the output as the scale times 480: scale 3 gives "3x internal
    /// render scale (1440p class)". Model 3 is described as supersampling, and any other family
    /// gets a fixed no-profile message.
    /// </summary>
    private static string DescribeArcadeRenderScale(ArcadeRenderFamily family, int scale) => family switch
    {
        ArcadeRenderFamily.Naomi => $"Naomi: {scale}x internal render scale ({scale * 480}p class).",
        ArcadeRenderFamily.Naomi2 => $"Naomi 2: {scale}x internal render scale ({scale * 480}p class).",
        ArcadeRenderFamily.Model3 => $"Model 3: {scale}x 3D supersampling.",
        _ => "This title has no arcade 3D render-scale profile.",
    };

    /// <summary>
    /// Every aspect other than Original4By3 is described as stretched 16:9.
    /// </summary>
    private static string DescribeModel3DisplayAspect(Model3DisplayAspect aspect) => aspect switch
    {
        Model3DisplayAspect.Original4By3 => "Model 3: original 4:3 fullscreen with side bars",
        _ => "Model 3: stretched 16:9 fullscreen",
    };

    private static string DescribeGameCubeResolution(GameCubeResolutionOption option) =>
        $"NGC / GameCube: {option.Multiplier}x internal resolution";

    /// <summary>
    /// Finds the primary display size through Win32. It first asks the screen device context for
    /// two device capabilities and uses the result only when it is at least 640 by 480. Otherwise
    /// it falls back to two GetSystemMetrics values passed through Normalize.
    /// </summary>
    private static RuntimeDisplayResolution GetPrimaryDisplayResolution()
    {
        var desktop = GetDC(nint.Zero);
        try
        {
            if (desktop != nint.Zero)
            {
                var physicalSize = new RuntimeDisplayResolution(
                    GetDeviceCaps(desktop, 118),
                    GetDeviceCaps(desktop, 117));
                if (physicalSize.Width >= 640 && physicalSize.Height >= 480) return physicalSize;
            }
        }
        finally
        {
            // The screen DC is released on every path, including the early return after a size
            // that passes the check.
            if (desktop != nint.Zero) ReleaseDC(nint.Zero, desktop);
        }
        return new RuntimeDisplayResolution(GetSystemMetrics(0), GetSystemMetrics(1)).Normalize();
    }

    /// <summary>
    /// Shows launch count, total play time and last play time for one game, fetched from FolioSpace
    /// with the stored connection token.
    /// </summary>
    private async Task LoadGamePlayStatsAsync(FolioSpaceGame game)
    {
        if (!TryGetConnection(out var endpoint, out var token))
        {
            PlayStatsTextBlock.Text = "连接 FolioSpace 后可读取游玩统计。";
            return;
        }
        var cancellation = new CancellationTokenSource();
        // Storing the source in _playStatsLoadCancellation lets other code cancel this request.
        // The finally block disposes it only if no newer load has replaced it.
        _playStatsLoadCancellation = cancellation;
        try
        {
            var statistics = await new FolioSpaceClient(SharedHttpClient)
                .GetGamePlayStatsAsync(endpoint, game.Id, token, cancellation.Token);
            // A cancel that arrives after the response has come back is still honoured before the
            // pane changes.
            cancellation.Token.ThrowIfCancellationRequested();
            // Drops the result if the selection moved to another game during the await, so stale
            // statistics never replace the current ones.
            if (GamesListView.SelectedItem is not FolioSpaceGame selected || !string.Equals(selected.Id, game.Id, StringComparison.Ordinal))
            {
                return;
            }
            // A null LastPlayedAt shows the "never" label. Otherwise the time is converted to
            // local time in the current culture's short "g" date-time format.
            var lastRunLabel = statistics.LastPlayedAt is { } lastPlayedAt
                ? lastPlayedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : "从未";
            PlayStatsTextBlock.Text = $"游玩 {statistics.LaunchCount} 次 · 累计 {FormatDuration(statistics.TotalPlaySeconds)} · 最近 {lastRunLabel}";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation is swallowed only when this load's own source was cancelled. Any other
            // OperationCanceledException propagates.
            return;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 is read as the server offering no statistics and shown as a notice that
            // downloads and launches are unaffected.
            PlayStatsTextBlock.Text = "当前 FolioSpace 服务端暂未提供游玩统计；这不影响游戏下载和启动。";
        }
        catch (HttpRequestException exception)
        {
            PlayStatsTextBlock.Text = "游玩统计读取失败：" + exception.Message;
        }
        catch (JsonException exception)
        {
            PlayStatsTextBlock.Text = "游玩统计响应无效：" + exception.Message;
        }
        finally
        {
            if (ReferenceEquals(_playStatsLoadCancellation, cancellation))
            {
                _playStatsLoadCancellation.Dispose();
                _playStatsLoadCancellation = null;
            }
        }
    }

    /// <summary>
    /// Re-checks a game's local cache without downloading, and needs an absolute cache root and a
    /// connection. The game's content is recorded as cached only when the restored content is ready
    /// and the installed runtime can use it.
    /// </summary>
    private async Task RestoreCachedContentAsync(FolioSpaceGame game)
    {
        if (!TryGetCacheRoot(out var cacheRoot))
        {
            ContentStatusTextBlock.Text = "Choose an absolute ROM cache location first.";
            return;
        }
        if (!TryGetConnection(out var endpoint, out var token))
        {
            ContentStatusTextBlock.Text = "连接 FolioSpace 后可检查本地内容。";
            return;
        }
        // Both maps are cleared and the buttons disabled before the await, so a failed or stale
        // check leaves the game counted as uncached instead of keeping an old entry.
        _cachedContentByGameId.Remove(game.Id);
        _dosLaunchContextByGameId.Remove(game.Id);
        PrepareRuntimeButton.IsEnabled = false;
        ChangeDosStartupButton.IsEnabled = false;
        ResetDosStartupButton.IsEnabled = false;
        try
        {
            var lookup = await GameContentCache.TryRestoreLocalAsync(endpoint, game, cacheRoot);
            // A stale result is dropped, but the finally block below still refreshes the primary
            // action.
            if (GamesListView.SelectedItem is not FolioSpaceGame selected ||
                !string.Equals(selected.Id, game.Id, StringComparison.Ordinal))
            {
                return;
            }
            if (lookup.IsReady && lookup.Content is not null)
            {
                // The runtime check uses the game record stored with the content when there is
                // one, and falls back to the listed game.
                if (CanUseInstalledRuntime(lookup.Content.Game ?? game, lookup.Content, out var runtimeRejection))
                {
                    _cachedContentByGameId[game.Id] = lookup.Content;
                    ContentStatusTextBlock.Text = "检测到已验证的本地内容，可直接启动，不依赖服务端运行配置。";
                }
                else
                {
                    ContentStatusTextBlock.Text = "本地内容完整，但运行环境尚未就绪：" + LocalizeDiagnosticMessage(runtimeRejection);
                }
            }
            else
            {
                // A miss whose message mentions a FolioSpace service is taken as content belonging
                // to another server, which is not rebound automatically. Any other miss says the
                // content will be downloaded and verified at launch.
                ContentStatusTextBlock.Text = lookup.Message.Contains("FolioSpace service", StringComparison.OrdinalIgnoreCase)
                    ? "本地内容属于另一个 FolioSpace 服务；不会自动改绑。"
                    : "需要准备内容；启动时会自动下载并校验。";
            }
            UpdatePrimaryActionState();
        }
        catch (IOException exception)
        {
            ContentStatusTextBlock.Text = "Local cache could not be checked: " + exception.Message;
        }
        catch (UnauthorizedAccessException exception)
        {
            ContentStatusTextBlock.Text = "Local cache access failed: " + exception.Message;
        }
        catch (InvalidDataException exception)
        {
            ContentStatusTextBlock.Text = "Local cache metadata is invalid: " + exception.Message;
        }
        finally
        {
            // Runs on every exit, including the stale-selection return and the caught failures, so
            // the play button reflects the cleared cache entries.
            UpdatePrimaryActionState();
        }
    }

    /// <summary>
    /// Card cover and status refreshes run on both Loaded and DataContextChanged, because a card
    /// element can be given a different game without being loaded again.
    /// </summary>
    private async void GameCardCover_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Image image) await LoadGameCardCoverAsync(image);
    }

    private async void GameCardCover_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        if (sender is Image image) await LoadGameCardCoverAsync(image);
    }

    private async void GameCardStatus_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock status) await RefreshGameCardStatusAsync(status);
    }

    private async void GameCardStatus_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        if (sender is TextBlock status) await RefreshGameCardStatusAsync(status);
    }

    /// <summary>
    /// Shows a short cache badge on a game card. Tag holds the id of the game being checked, and
    /// the result is applied after the await only if Tag still matches, so a card rebound to
    /// another game keeps that game's badge.
    /// </summary>
    private async Task RefreshGameCardStatusAsync(TextBlock status)
    {
        if (status.DataContext is not FolioSpaceGame game)
        {
            status.Tag = null;
            return;
        }
        status.Tag = game.Id;
        status.Text = "检查中";
        // The cache root and endpoint are read straight from the text boxes and no token is used.
        // A blank or relative root shows a setup badge, and an endpoint that is not an absolute
        // URI shows a connect badge.
        var cacheRoot = CacheRootTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(cacheRoot) || !Path.IsPathFullyQualified(cacheRoot))
        {
            status.Text = "待设置";
            return;
        }
        if (!Uri.TryCreate(EndpointTextBox.Text, UriKind.Absolute, out var endpoint) || endpoint is null)
        {
            status.Text = "待连接";
            return;
        }
        try
        {
            var lookup = await GameContentCache.TryRestoreAsync(
                endpoint,
                game,
                Path.GetFullPath(cacheRoot));
            if (!string.Equals(status.Tag as string, game.Id, StringComparison.Ordinal)) return;
            // A lookup that is not ready and whose message mentions a launch profile gets a
            // needs-confirmation badge. Other misses show a to-prepare badge.
            status.Text = lookup.IsReady
                ? "已缓存"
                : lookup.Message.Contains("launch profile", StringComparison.OrdinalIgnoreCase)
                    ? "需确认"
                    : "待准备";
            // Ready badges get an opaque green brush and all others a grey one.
            status.Foreground = new SolidColorBrush(lookup.IsReady
                ? global::Windows.UI.Color.FromArgb(255, 78, 155, 95)
                : global::Windows.UI.Color.FromArgb(255, 102, 99, 94));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The same Tag check keeps an error badge off a card that now shows a different game.
            if (!string.Equals(status.Tag as string, game.Id, StringComparison.Ordinal)) return;
            status.Text = "需检查";
        }
    }

    /// <summary>
    /// Loads the selected game's cover into the details pane, checking in this order: no URL, a key
    /// already known to be missing, a decoded image held in memory for the key, then the cover
    /// cache, which may fetch over HTTP.
    /// </summary>
    private async Task LoadGameCoverAsync(FolioSpaceGame game)
    {
        if (string.IsNullOrWhiteSpace(game.CoverUrl))
        {
            CoverStatusTextBlock.Text = "这款游戏没有可用封面。";
            return;
        }
        var coverKey = GetCoverCacheKey(game);
        // Keys that once returned 404 are remembered in _missingCoverKeys and are not requested
        // again.
        if (_missingCoverKeys.Contains(coverKey))
        {
            CoverStatusTextBlock.Text = "这款游戏的封面文件在 FolioSpace 上不存在。";
            return;
        }
        if (_coverImageByKey.TryGetValue(coverKey, out var cachedSource))
        {
            GameCoverImage.Source = cachedSource;
            CoverStatusTextBlock.Text = "已加载 " + game.Title + " 的封面。";
            return;
        }
        if (!TryGetCoverCacheContext(out var endpoint, out var token, out var cacheRoot))
        {
            CoverStatusTextBlock.Text = "封面缓存位置或 FolioSpace 地址无效。";
            return;
        }

        var cancellation = new CancellationTokenSource();
        // As with play statistics, the source is published for cancellation and disposed in
        // finally only if it is still the current one.
        _coverLoadCancellation = cancellation;
        CoverStatusTextBlock.Text = "正在加载封面…";
        try
        {
            var result = await _coverCache.GetOrUpdateAsync(
                endpoint,
                game,
                token,
                cacheRoot,
                cancellation.Token);
            var coverBytes = result.Cover.Bytes;
            // Checked before decoding, so a cancelled load does not replace the image.
            cancellation.Token.ThrowIfCancellationRequested();
            await SetCoverSourceAsync(coverBytes, cancellation.Token);
            // Only a BitmapImage set by SetCoverSourceAsync is kept under the key, and later
            // selections of the same cover skip the cache call.
            if (GameCoverImage.Source is BitmapImage loadedCover) _coverImageByKey[coverKey] = loadedCover;
            // Checked again after decoding, so a cancelled load does not write the loaded message.
            cancellation.Token.ThrowIfCancellationRequested();
            CoverStatusTextBlock.Text = "已加载 " + game.Title + " 的封面。";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 marks the key as missing and removes any cached cover file for this endpoint
            // and game.
            _missingCoverKeys.Add(coverKey);
            TryDeleteCachedCover(endpoint, game.Id, cacheRoot);
            CoverStatusTextBlock.Text = "这款游戏的封面文件在 FolioSpace 上不存在。";
        }
        catch (HttpRequestException exception)
        {
            CoverStatusTextBlock.Text = "封面请求失败：" + exception.Message;
        }
        catch (InvalidDataException exception)
        {
            CoverStatusTextBlock.Text = "封面数据无效：" + exception.Message;
        }
        catch (IOException exception)
        {
            CoverStatusTextBlock.Text = "封面读取失败：" + exception.Message;
        }
        catch (COMException exception)
        {
            CoverStatusTextBlock.Text = "Windows 无法解码封面：" + exception.Message;
        }
        finally
        {
            // Clears the field only when no newer cover load has replaced this source.
            if (ReferenceEquals(_coverLoadCancellation, cancellation))
            {
                _coverLoadCancellation.Dispose();
                _coverLoadCancellation = null;
            }
        }
    }
}
