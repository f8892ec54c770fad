/*
 * Main launcher window. The constructor fills in defaults, then restores saved preferences, render
 * settings and display settings, auto-configures each emulator and selects the library page. Once
 * the layout has loaded, it connects if a saved endpoint exists. Connecting sends a capability
 * probe, records which optional launch features the service reports and loads the first page of
 * games. If the probe or an HTTP request fails, it falls back to a cached library for that
 * endpoint.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using VelvoLio.Windows.Settings;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices;

namespace VelvoLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Always kept at index 0 of _knownPlatforms; the restore step below sorts only the entries
    /// after it.
    /// </summary>
    private const string AllPlatforms = "All platforms";
    private const string ClientVersion = "1.304";

    private readonly GameContentCache _contentCache;
    private readonly GameCoverCache _coverCache;
    /// <summary>
    /// Paging state for the loaded catalog: _nextOffset and _hasMoreGames go with this list.
    /// </summary>
    private readonly List<FolioSpaceGame> _games;
    /// <summary>
    /// The per-game lookups below are keyed by game id.
    /// </summary>
    private readonly Dictionary<string, CachedGameContent> _cachedContentByGameId;
    private readonly Dictionary<string, DosLaunchContext> _dosLaunchContextByGameId;
    private readonly Dictionary<string, string> _dosLaunchMetadataWarningsByGameId;
    private readonly Dictionary<string, BitmapImage> _coverImageByKey;
    /// <summary>
    /// Cover keys recorded here as missing, kept apart from the loaded images in _coverImageByKey.
    /// </summary>
    private readonly HashSet<string> _missingCoverKeys;
    private readonly List<string> _knownPlatforms;
    private ClientPreferences _preferences;
    /// <summary>
    /// Each background operation has its own cancellation source, so one can be cancelled without
    /// touching the others.
    /// </summary>
    private CancellationTokenSource? _contentPreparationCancellation;
    private CancellationTokenSource? _catalogLoadCancellation;
    private CancellationTokenSource? _coverLoadCancellation;
    private CancellationTokenSource? _coverSynchronizationCancellation;
    private CancellationTokenSource? _playStatsLoadCancellation;
    private RuntimeLaunchPlan? _preparedLaunchPlan;
    private RuntimePrerequisiteReport? _preparedDiagnostics;
    private GameInputReadinessReport? _preparedInput;
    private RuntimePlaySessionTimer? _activePlaySessionTimer;
    private string? _activeRuntimeSessionId;
    private string? _connectedServiceScope;
    private int _nextOffset;
    private bool _hasMoreGames;
    private ArcadeRenderSettings _arcadeRenderSettings;
    private GameCubeRenderSettings _gameCubeRenderSettings;
    private DosDisplaySettings _dosDisplaySettings;
    /// <summary>
    /// Flags for the settings combo boxes, kept separate from what the user selects.
    /// </summary>
    private bool _updatingArcadeRenderScaleSelection;
    private bool _updatingModel3DisplayAspectSelection;
    private bool _updatingGameCubeResolutionSelection;
    /// <summary>
    /// True while the constructor sets the platform selection; it is cleared only at the end of the
    /// constructor.
    /// </summary>
    private bool _suppressPlatformAutoRefresh;
    private bool _automaticConnectionAttempted;
    private bool _supportsDosArchiveLaunch;
    private bool _supportsGameLaunchResolver;
    /// <summary>
    /// The capability endpoint and token are compared on each connect by
    /// InvalidateCapabilitiesIfSessionChanged.
    /// </summary>
    private string? _capabilityEndpoint;
    private string? _capabilityToken;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr windowHandle, IntPtr deviceContext);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr deviceContext, int index);

    public MainWindow()
    {
        _contentCache = new GameContentCache(SharedHttpClient);
        _coverCache = new GameCoverCache(SharedHttpClient);
        _games = [];
        _cachedContentByGameId = [];
        _dosLaunchContextByGameId = [];
        _dosLaunchMetadataWarningsByGameId = [];
        _coverImageByKey = [];
        _missingCoverKeys = [];
        // Starts with the "All platforms" entry, followed by the catalog's known platforms.
        _knownPlatforms = [
            AllPlatforms,
            .. PlatformFilterCatalog.KnownPlatforms
        ];
        _preferences = ClientPreferences.CreateDefault(DefaultCacheRoot);
        _arcadeRenderSettings = ArcadeRenderSettings.Default;
        _gameCubeRenderSettings = GameCubeRenderSettings.Default;
        _dosDisplaySettings = DosDisplaySettings.Default;
        _suppressPlatformAutoRefresh = true;
        InitializeComponent();
        PlatformComboBox.ItemsSource = _knownPlatforms;
        PlatformComboBox.SelectedIndex = 0;
        CacheRootTextBox.Text = DefaultCacheRoot;
        RuntimeProfilePathTextBlock.Text = $"Profile: {RuntimeProfileStore.DefaultPath}";
        NaomiRenderScaleComboBox.ItemsSource = ArcadeRenderSettings.AvailableScales;
        Naomi2RenderScaleComboBox.ItemsSource = ArcadeRenderSettings.AvailableScales;
        Model3RenderScaleComboBox.ItemsSource = ArcadeRenderSettings.AvailableScales;
        Model3DisplayAspectComboBox.ItemsSource = ArcadeRenderSettings.AvailableModel3Aspects;
        GameCubeResolutionComboBox.ItemsSource = GameCubeRenderSettings.AvailableResolutions;
        // Called once here against the default settings and again after the stores are loaded.
        UpdateArcadeRenderScaleControls();
        UpdateGameCubeResolutionControl();
        // Failure to load keeps the defaults set above and shows the reason in the status text.
        // Each store has its own try block, so one bad file does not stop the others from loading,
        // although a later failure's message replaces an earlier one.
        try { _preferences = ClientPreferenceStore.Load(DefaultCacheRoot); EndpointTextBox.Text = _preferences.Endpoint ?? string.Empty; CacheRootTextBox.Text = _preferences.CacheRoot; RememberTokenCheckBox.IsChecked = _preferences.RememberToken; string? savedFilter = _preferences.PlatformFilter;
            if (!string.IsNullOrWhiteSpace(savedFilter))
            {
                // The saved filter is matched without regard to case, so a saved "snes" selects an
                // entry named "SNES".
                string? restored = _knownPlatforms.FirstOrDefault(platform => string.Equals(platform, savedFilter, StringComparison.OrdinalIgnoreCase));
                if (restored is null)
                {
                    // A filter missing from the catalog is kept rather than dropped, and the list
                    // is sorted from index 1 so "All platforms" stays first.
                    restored = savedFilter;
                    _knownPlatforms.Add(restored);
                    _knownPlatforms.Sort(1, _knownPlatforms.Count - 1, StringComparer.OrdinalIgnoreCase);
                    // A List<T> raises no change notifications, so the source is cleared and set
                    // again to make the combo box show the added entry.
                    PlatformComboBox.ItemsSource = null;
                    PlatformComboBox.ItemsSource = _knownPlatforms;
                }
                PlatformComboBox.SelectedItem = restored;
            } } catch (IOException exception) { StatusTextBlock.Text = $"Client preferences could not be read: {exception.Message}"; } catch (JsonException exception) { StatusTextBlock.Text = $"Client preferences are invalid: {exception.Message}"; }
        try { _arcadeRenderSettings = ArcadeRenderSettingsStore.Load(); } catch (IOException exception) { StatusTextBlock.Text = $"Arcade render settings could not be read: {exception.Message}"; } catch (JsonException exception) { StatusTextBlock.Text = $"Arcade render settings are invalid: {exception.Message}"; }
        try { _gameCubeRenderSettings = GameCubeRenderSettingsStore.Load(); } catch (IOException exception) { StatusTextBlock.Text = $"GameCube render settings could not be read: {exception.Message}"; } catch (UnauthorizedAccessException exception) { StatusTextBlock.Text = $"GameCube render settings access failed: {exception.Message}"; } catch (JsonException exception) { StatusTextBlock.Text = $"GameCube render settings are invalid: {exception.Message}"; }
        try { _dosDisplaySettings = DosDisplaySettingsStore.Load(); } catch (IOException exception) { StatusTextBlock.Text = $"DOS display settings could not be read: {exception.Message}"; } catch (UnauthorizedAccessException exception) { StatusTextBlock.Text = $"DOS display settings access failed: {exception.Message}"; } catch (JsonException exception) { StatusTextBlock.Text = $"DOS display settings are invalid: {exception.Message}"; }
        DosDefaultFullscreenCheckBox.IsChecked = _dosDisplaySettings.DefaultFullscreen;
        // Each auto-configure runs with showResult false, so no results are shown while the window
        // is still starting.
        AutoConfigureFlycast(showResult: false);
        AutoConfigureSupermodel(showResult: false);
        AutoConfigureMame(showResult: false);
        AutoConfigureDosboxStaging(showResult: false);
        AutoConfigureLibretro(showResult: false);
        AutoConfigureDolphin(showResult: false);
        AutoConfigurePcsx2(showResult: false);
        AutoConfigurePpsspp(showResult: false);
        RefreshInputStatus();
        UpdateArcadeRenderScaleControls();
        UpdateGameCubeResolutionControl();
        ShowPage("library");
        UpdateLibraryEmptyState();
        RootLayout.Loaded += MainWindow_Loaded;
        _suppressPlatformAutoRefresh = false;
        // Fire-and-forget: the constructor does not wait for the previous runtime session to be
        // recovered.
        _ = RecoverActiveRuntimeSessionAsync();
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so the flag limits the automatic connect to a single
        // attempt.
        if (_automaticConnectionAttempted) return;
        _automaticConnectionAttempted = true;
        // It connects only when the restored preferences supplied an endpoint.
        if (!string.IsNullOrWhiteSpace(EndpointTextBox.Text)) await ConnectAndLoadAsync();
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        => await ConnectAndLoadAsync();

    private async Task ConnectAndLoadAsync()
    {
        if (!TryGetConnection(
            out Uri? endpoint,
            out string? token))
        {
            SetConnectionState(false, "连接配置无效");
            return;
        }

        FolioSpaceClient client = new(SharedHttpClient);
        try
        {
            // Runs before the probe, so capabilities cached for another endpoint or token are not
            // reused.
            InvalidateCapabilitiesIfSessionChanged(endpoint!, token);
            SetConnectionState(false, "正在连接…", true);
            StatusTextBlock.Text = "正在连接 FolioSpace…";
            CapabilityProbeResult probe = await client.ProbeAsync(
                endpoint!,
                token);
            if (!probe.IsSuccess)
            {
                SetConnectionState(false, "连接失败");
                // The probe message is passed to the cache fallback, and it goes to the status
                // text only if no cached library could be loaded.
                if (!await TryLoadCachedLibraryAsync(endpoint!, probe.Message))
                {
                    StatusTextBlock.Text = probe.Message;
                }

                return;
            }

            // The flags are set only after a successful probe; a failed probe leaves their
            // previous values.
            _supportsDosArchiveLaunch =
                probe.SupportsCapability("dosArchiveLaunchV1");
            _supportsGameLaunchResolver =
                probe.SupportsCapability("gameLaunchResolver");

            SetConnectionState(true, $"已连接 {endpoint!.Authority}");
            PayloadTextBox.Text = probe.Payload.HasValue
                ? JsonSerializer.Serialize(probe.Payload.Value, IndentedJson)
                : string.Empty;
            // reset: true reloads from the start. Its HttpRequestException and JsonException are
            // also handled by the catch blocks below.
            await LoadGamesAsync(endpoint!, token!, reset: true);
            // Started after the first page of games has loaded and not awaited here.
            StartCoverCacheSynchronization(endpoint!, token!);
            ShowPage("library");
        }
        catch (HttpRequestException exception)
        {
            SetConnectionState(false, "连接失败");
            // Network failures use the same cached-library fallback as a failed probe.
            if (!await TryLoadCachedLibraryAsync(endpoint!, exception.Message))
            {
                StatusTextBlock.Text =
                    "FolioSpace request failed: " + exception.Message;
            }
        }
        catch (JsonException exception)
        {
            // A malformed response has no cache fallback, so only the error is shown.
            StatusTextBlock.Text =
                "FolioSpace returned an unexpected response: " + exception.Message;
            SetConnectionState(false, "响应格式错误");
        }
    }
}
