/*
 * Prepares, starts, tracks and recovers one emulator runtime session at a time for the selected
 * game, and handles the runtime configure, detect and system-check buttons. A launch plan is built
 * from the game, its cached content and the stored runtime profile, checked by prerequisite and
 * input diagnostics, and kept in _preparedLaunchPlan only when it can launch. StartPreparedRuntime
 * then needs that plan and no active session. A successful start sets _activeRuntimeSessionId, a
 * play timer and a recovery journal entry. MonitorRuntimeExitAsync waits for the process to exit,
 * then clears that state and restores the buttons. After a restart,
 * RecoverActiveRuntimeSessionAsync uses the journal to reattach to a live session or remove a
 * stale one.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using System.Diagnostics;
using System.Text.Json;

namespace VelvoLio.Windows;
public sealed partial class MainWindow
{
    /// <summary>
    /// Shows a modal chooser with the first candidate preselected. Only the primary button returns
    /// a candidate; Cancel or any other dismissal returns null.
    /// </summary>
    private async Task<DosLaunchCandidateOption?> ShowDosStartupChooserAsync(FolioSpaceGame game, IReadOnlyList<DosLaunchCandidateOption> candidates)
    {
        var comboBox = new ComboBox
        {
            Header = "找到多个推测的 DOS 启动程序",
            ItemsSource = candidates,
            SelectedIndex = 0,
            Width = 420,
        };
        // A WinUI 3 ContentDialog needs a XamlRoot to be shown, so it takes the one from this
        // window's content.
        var chooser = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "选择这款游戏要启动的程序",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "FolioSpace 没有明确指出这个 DOS 游戏应启动哪个程序。请选择正确的启动程序。", TextWrapping = TextWrapping.Wrap },
                    comboBox,
                },
            },
            PrimaryButtonText = "启动所选程序",
            SecondaryButtonText = null,
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };

        var result = await chooser.ShowAsync();
        // The `as` cast yields null if the selected item is not a candidate option, so callers
        // must handle null even after the primary button.
        return result == ContentDialogResult.Primary ? comboBox.SelectedItem as DosLaunchCandidateOption : null;
    }

    /// <summary>
    /// Stores the context by game id so that ResolveDosLaunchContext can reuse it on later
    /// prepares. It enables the change and reset buttons and rewrites the content, status and input
    /// texts.
    /// </summary>
    private void ApplyDosLaunchContext(FolioSpaceGame game, DosLaunchContext context)
    {
        _dosLaunchContextByGameId[game.Id] = context;
        ChangeDosStartupButton.IsEnabled = true;
        ResetDosStartupButton.IsEnabled = true;
        // An empty or whitespace install directory shows as the drive root; for example "GAME"
        // shows as C:\GAME.
        var installPath = string.IsNullOrWhiteSpace(context.InstallDirectory) ? "C:\\" : $"C:\\{context.InstallDirectory}";
        // GetValueOrDefault gives null when no warning is recorded for the game, and the check
        // below then leaves out the warning suffix.
        var warning = _dosLaunchMetadataWarningsByGameId.GetValueOrDefault(game.Id);

        ContentStatusTextBlock.Text = $"DOS 启动程序：{context.EntryRelativePath} · 安装位置：{installPath}" + (string.IsNullOrWhiteSpace(warning) ? string.Empty : $" · {warning}");
        // The source label is chosen by precedence: the authoritative entry wins over the
        // compatibility profile, then the automatic fallback, and otherwise the locally saved
        // entry is assumed.
        var source = context.UsesAuthoritativeEntry
            ? "FolioSpace 权威入口"
            : context.UsesCompatibilityProfile
                ? "已验证兼容配置"
            : context.UsesAutomaticFallback
                ? "根目录高置信度启动脚本"
                : "本机保存入口";
        // The compatibility-layout note is added only when both the authoritative entry and the
        // compatibility profile flags are set.
        var compatibility = context.UsesCompatibilityProfile && context.UsesAuthoritativeEntry
            ? "，并应用客户端兼容目录布局"
            : string.Empty;
        StatusTextBlock.Text = $"已采用{source}：{context.EntryRelativePath}{compatibility}";
        if (context.KeymapHints.Count > 0)
        {
            // This appends to the existing input text rather than replacing it, so the hints are
            // added after whatever summary is already shown there.
            InputStatusTextBlock.Text += " 操作提示：" +
                string.Join("；", context.KeymapHints.Select(item => $"{item.Key}：{item.Value}"));
        }
    }

    /// <summary>
    /// Builds one three-column row for a launch check: a 120-pixel bold label, a wrapping value
    /// column that takes the remaining width, and an auto-sized ready marker that is green when
    /// ready and amber otherwise.
    /// </summary>
    private static Grid CreateLaunchCheckRow(string label, string value, bool ready)
    {
        var grid = new Grid
        {
            ColumnSpacing = 12
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelBlock = new TextBlock
        {
            Text = label,
            FontWeight = FontWeights.SemiBold
        };

        var valueBlock = new TextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap
        };
        // Column placement uses the attached property. The label block is left in the default
        // column 0.
        Grid.SetColumn(valueBlock, 1);

        var readyBlock = new TextBlock
        {
            Text = ready ? "就绪" : "请确认",
            Foreground = new SolidColorBrush(ready
                ? global::Windows.UI.Color.FromArgb(255, 78, 155, 95)
                : global::Windows.UI.Color.FromArgb(255, 164, 106, 0))
        };
        Grid.SetColumn(readyBlock, 2);

        grid.Children.Add(labelBlock);
        grid.Children.Add(valueBlock);
        grid.Children.Add(readyBlock);
        return grid;
    }

    /// <summary>
    /// Plans with only the game, its cache and the stored profile, leaving the other planner
    /// options at their defaults. It is true only when the plan is ready and the diagnostics allow
    /// a launch, and it returns the diagnostic summary as the message in either case.
    /// </summary>
    private static bool CanUseInstalledRuntime(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        out string message)
    {
        // RuntimeProfileStore.Load is called on each check, so the current profile is used rather
        // than a cached copy.
        var plan = RuntimeLaunchPlanner.CreatePlan(game, cachedContent, RuntimeProfileStore.Load());
        var diagnostics = RuntimePrerequisiteDiagnostics.Evaluate(game, cachedContent, plan);
        message = diagnostics.Summary;
        return plan.IsReady && diagnostics.CanLaunch;
    }

    /// <summary>
    /// Builds the full launch plan, including the render settings, the primary display resolution
    /// and any matching DOS context. It stores the diagnostics and input status, shows the whole
    /// result as JSON, and returns whether a launchable plan was kept for StartPreparedRuntime.
    /// </summary>
    private bool PrepareRuntime(FolioSpaceGame game, CachedGameContent cachedContent)
    {
        var profile = RuntimeProfileStore.Load();
        var dosLaunchContext = ResolveDosLaunchContext(game, cachedContent);
        var plan = RuntimeLaunchPlanner.CreatePlan(game, cachedContent, profile, true, _arcadeRenderSettings, GetPrimaryDisplayResolution(), _gameCubeRenderSettings, dosLaunchContext, _dosDisplaySettings.DefaultFullscreen);
        var diagnostics = RuntimePrerequisiteDiagnostics.Evaluate(game, cachedContent, plan);
        var inputStatus = GameInputDiagnostics.Evaluate(game, WindowsGameControllerScanner.Scan());
        _preparedDiagnostics = diagnostics;
        _preparedInput = inputStatus;
        PayloadTextBox.Text = JsonSerializer.Serialize(new RuntimePreparationResult(plan, diagnostics, inputStatus), IndentedJson);
        InputStatusTextBlock.Text = FormatInputSummary(inputStatus);
        // DOS games always get an input hint line. When the context carries no keymap hints, the
        // mouse capture shortcut is shown instead.
        if (dosLaunchContext is not null)
        {
            var keymapSummary = dosLaunchContext.KeymapHints.Count > 0
                ? string.Join("；", dosLaunchContext.KeymapHints.Select(item => $"{item.Key}：{item.Value}"))
                : "鼠标释放/捕获：Ctrl+F10";
            InputStatusTextBlock.Text += $" 操作提示：{keymapSummary}";
        }
        // On success the status line shows the input summary. On failure it shows the localized
        // diagnostic summary, which is also copied to the content status.
        StatusTextBlock.Text = diagnostics.CanLaunch
            ? FormatInputSummary(inputStatus)
            : LocalizeDiagnosticMessage(diagnostics.Summary);
        if (!diagnostics.CanLaunch)
        {
            ContentStatusTextBlock.Text = LocalizeDiagnosticMessage(diagnostics.Summary);
        }

        // The plan is kept only when it is ready and the diagnostics pass; otherwise it is set to
        // null, and StartPreparedRuntime then does nothing.
        _preparedLaunchPlan = plan.IsReady && diagnostics.CanLaunch
            ? plan
            : null;
        // Even with a plan, Start stays disabled while another runtime session is active.
        StartRuntimeButton.IsEnabled = _preparedLaunchPlan is not null && string.IsNullOrWhiteSpace(_activeRuntimeSessionId);
        UpdatePrimaryActionState();
        return _preparedLaunchPlan is not null;
    }

    /// <summary>
    /// Returns the saved DOS context only if it was made for the same archive. The verified SHA-1
    /// of the cached main file is used when present, and the game's listed SHA-1 otherwise.
    /// </summary>
    private DosLaunchContext? ResolveDosLaunchContext(FolioSpaceGame game, CachedGameContent cachedContent)
    {
        if (!_dosLaunchContextByGameId.TryGetValue(game.Id, out var context))
        {
            return null;
        }

        var currentSha1 = cachedContent.VerifiedMainSha1 ?? game.Sha1;
        // The hash comparison ignores case, so upper- and lower-case hex match. The `with`
        // expression returns a copy carrying the current fullscreen default and leaves the stored
        // context unchanged.
        return string.Equals(context.ArchiveSha1, currentSha1, StringComparison.OrdinalIgnoreCase)
            ? context with { StartFullscreen = _dosDisplaySettings.DefaultFullscreen }
            : null;
    }

    /// <summary>
    /// Launches the plan kept by PrepareRuntime. It refuses when no plan exists or when a session
    /// is already active, so only one runtime is tracked at a time.
    /// </summary>
    private void StartPreparedRuntime()
    {
        if (_preparedLaunchPlan is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(_activeRuntimeSessionId))
        {
            StartRuntimeButton.IsEnabled = false;
            StatusTextBlock.Text = "Stop the active runtime before starting another game.";
            return;
        }

        var result = RuntimeProcessLauncher.Start(_preparedLaunchPlan);

        // The launcher result is shown whether or not the process started.
        PayloadTextBox.Text = JsonSerializer.Serialize(result, IndentedJson);
        StatusTextBlock.Text = result.Message;
        // The session is tracked only when the launcher reports a start together with both a
        // process id and a session id. Otherwise the buttons stay as they were.
        if (result.Started &&
            result.ProcessId is { } processId &&
            result.SessionId is not null)
        {
            _activeRuntimeSessionId = result.SessionId;
            // Starts local play-time measuring. MonitorRuntimeExitAsync completes this timer on
            // exit only if its session id still matches.
            _activePlaySessionTimer = new RuntimePlaySessionTimer(result.SessionId, _preparedLaunchPlan.GameId);
            StartRuntimeButton.IsEnabled = false;
            PlayGameButton.IsEnabled = false;
            StopRuntimeButton.IsEnabled = true;
            UpdatePrimaryActionState();
            // A failed journal write does not undo the launch. The session stays active and only
            // the status message gains the error, but such a session cannot be recovered after a
            // restart.
            try
            {
                RuntimeSessionJournal.Save(new PersistedRuntimeSession(
                    result.SessionId,
                    _preparedLaunchPlan.GameId,
                    processId,
                    DateTimeOffset.UtcNow));
            }
            catch (IOException exception)
            {
                StatusTextBlock.Text = $"{result.Message} Recovery journal could not be saved: {exception.Message}";
            }
            catch (UnauthorizedAccessException exception)
            {
                StatusTextBlock.Text = $"{result.Message} Recovery journal access failed: {exception.Message}";
            }
            // The monitor task is not awaited, so the UI stays responsive. Its process lookup
            // errors are caught inside the method.
            _ = MonitorRuntimeExitAsync(processId, result.SessionId);
        }
    }

    /// <summary>
    /// Runs at startup to reattach to a session recorded in the journal. A read failure or an
    /// invalid journal only reports the error and leaves the controls untouched.
    /// </summary>
    private async Task RecoverActiveRuntimeSessionAsync()
    {
        PersistedRuntimeSession? persistedSession;
        try
        {
            persistedSession = RuntimeSessionJournal.Load();
        }
        catch (IOException exception)
        {
            StatusTextBlock.Text = $"Runtime recovery journal could not be read: {exception.Message}";
            return;
        }
        catch (JsonException exception)
        {
            StatusTextBlock.Text = $"Runtime recovery journal is invalid: {exception.Message}";
            return;
        }
        catch (UnauthorizedAccessException exception)
        {
            StatusTextBlock.Text = $"Runtime recovery journal access failed: {exception.Message}";
            return;
        }
        // Null means no session was recorded, so there is nothing to recover.
        if (persistedSession is null)
        {
            return;
        }

        var status = await RuntimeProcessController.GetStatusAsync(persistedSession.SessionId);
        PayloadTextBox.Text = JsonSerializer.Serialize(status, IndentedJson);
        // The controller reports the session as running, so the controls are restored. No play
        // timer is recreated, which is why earlier play time goes uncounted.
        if (status.IsRunning)
        {
            RestoreRuntimeControls(persistedSession);
            StatusTextBlock.Text =
                $"Recovered runtime session for game {persistedSession.GameId}; child process {status.ChildProcessId}. " +
                "Time before this restart will not be counted locally.";
            return;
        }

        // The controller cannot see the session and the recorded host process is gone or does not
        // match, so the journal entry is stale and is removed.
        if (!IsRecordedRuntimeHostRunning(persistedSession))
        {
            var cleanupError = TryClearRuntimeJournal(persistedSession.SessionId);
            StatusTextBlock.Text = cleanupError is null
                ? "Removed a stale runtime recovery session. VelvoLio is ready."
                : $"The saved runtime session has ended, but its recovery journal could not be removed: {cleanupError}";
            return;
        }

        // The host process still looks alive even though its control pipe failed, so the controls
        // stay active and Stop can retry.
        RestoreRuntimeControls(persistedSession);
        StatusTextBlock.Text =
            $"Runtime Host process {persistedSession.RuntimeHostProcessId} is still present, but its control pipe could not be reached. " +
            $"Use Stop runtime to retry. {status.Message}";
    }

    /// <summary>
    /// Puts the window back into the running state for a recovered session and waits on the
    /// recorded Runtime Host process id. The timer is cleared, so the exit message will carry no
    /// duration.
    /// </summary>
    private void RestoreRuntimeControls(PersistedRuntimeSession persistedSession)
    {
        _activeRuntimeSessionId = persistedSession.SessionId;
        _activePlaySessionTimer = null;
        StartRuntimeButton.IsEnabled = false;
        PlayGameButton.IsEnabled = false;
        StopRuntimeButton.IsEnabled = true;
        UpdatePrimaryActionState();
        _ = MonitorRuntimeExitAsync(persistedSession.RuntimeHostProcessId, persistedSession.SessionId);
    }

    /// <summary>
    /// Waits for the given process to exit. A process that is already gone, has no waitable handle
    /// or is inaccessible counts as exited, so cleanup still runs.
    /// </summary>
    private async Task MonitorRuntimeExitAsync(int processId, string sessionId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            await process.WaitForExitAsync();
        }
        catch (ArgumentException)
        {
            // The runtime has already exited.
        }
        catch (InvalidOperationException)
        {
            // The operating system no longer exposes a waitable process handle.
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Treat an inaccessible process as no longer observable.
        }

        // If the active session has since changed or already been cleared, this monitor is stale
        // and must not reset the controls of the current session.
        if (!string.Equals(_activeRuntimeSessionId, sessionId, StringComparison.Ordinal))
        {
            return;
        }

        RuntimePlaySessionResult? playSession = null;
        // A play duration is produced only when the timer belongs to this session. After a
        // recovery the timer is null, so no duration is reported.
        if (_activePlaySessionTimer is { } timer && string.Equals(timer.SessionId, sessionId, StringComparison.Ordinal))
        {
            playSession = timer.Complete();
            _activePlaySessionTimer = null;
        }

        // The session id is cleared before the journal cleanup and UI updates, so a later monitor
        // for the same id fails the check above and returns.
        _activeRuntimeSessionId = null;
        var cleanupError = TryClearRuntimeJournal(sessionId);
        StopRuntimeButton.IsEnabled = false;
        // Start is re-enabled only if a prepared plan still exists. Play is enabled only when the
        // selected game has a manifest URL.
        StartRuntimeButton.IsEnabled = _preparedLaunchPlan is not null;
        PlayGameButton.IsEnabled = GamesListView.SelectedItem is FolioSpaceGame { ManifestUrl: not null };
        UpdatePrimaryActionState();
        var exitMessage = playSession is null
            ? "Runtime exited. VelvoLio is ready."
            : $"Runtime exited after {FormatDuration(playSession.AccumulatedSeconds)}. VelvoLio is ready.";
        StatusTextBlock.Text = cleanupError is null
            ? exitMessage
            : $"{exitMessage} Recovery journal cleanup failed: {cleanupError}";
        if (playSession is not null)
        {
            PayloadTextBox.Text = JsonSerializer.Serialize(playSession, IndentedJson);
        }
        // Play statistics are written only when the game that ran is still the selected game.
        if (playSession is not null &&
            GamesListView.SelectedItem is FolioSpaceGame selectedGame &&
            string.Equals(selectedGame.Id, playSession.GameId, StringComparison.Ordinal))
        {
            // The wording depends on MeetsSyncThreshold, but both branches report only the local
            // duration.
            PlayStatsTextBlock.Text = playSession.MeetsSyncThreshold
                ? $"Local session: {FormatDuration(playSession.AccumulatedSeconds)}. Server write-back is disabled until the PUT payload is confirmed."
                : $"Local session: {FormatDuration(playSession.AccumulatedSeconds)}; below the 10-second sync threshold.";
        }
    }

    /// <summary>
    /// Decides whether the recorded host process is still the same process, which guards against
    /// the reuse of a process id. It must not have exited, its name must be VelvoLio.RuntimeHost,
    /// and its start time must lie within two minutes of the recorded start in either direction.
    /// </summary>
    private static bool IsRecordedRuntimeHostRunning(PersistedRuntimeSession persistedSession)
    {
        try
        {
            using var process = Process.GetProcessById(persistedSession.RuntimeHostProcessId);
            // For example, a process that started 90 seconds after the recorded time passes (90 s
            // ≤ 120 s), while one that started 150 seconds before fails. Duration() makes the
            // difference absolute.
            var processStartedAtUtc = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
            return !process.HasExited &&
                string.Equals(
                    process.ProcessName,
                    "VelvoLio.RuntimeHost",
                    StringComparison.OrdinalIgnoreCase) &&
                (processStartedAtUtc - persistedSession.StartedAtUtc).Duration() <=
                    TimeSpan.FromMinutes(2);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null on success or the exception message on an IO, JSON or access failure. Any other
    /// exception type propagates to the caller.
    /// </summary>
    private static string? TryClearRuntimeJournal(string sessionId)
    {
        try
        {
            RuntimeSessionJournal.Clear(sessionId);
            return null;
        }
        catch (Exception exception) when (exception is IOException or
            JsonException or UnauthorizedAccessException)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Asks the controller to stop the active session and leaves the actual cleanup to
    /// MonitorRuntimeExitAsync once the process exits.
    /// </summary>
    private async void StopRuntimeButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_activeRuntimeSessionId))
        {
            StatusTextBlock.Text = "No active runtime session is available to stop.";
            StopRuntimeButton.IsEnabled = false;
            return;
        }

        // The button is disabled during the request to prevent duplicate stops. On success it
        // stays disabled while the process exits; on failure it is re-enabled so the user can
        // retry.
        StopRuntimeButton.IsEnabled = false;
        var result = await RuntimeProcessController.RequestStopAsync(_activeRuntimeSessionId);
        PayloadTextBox.Text = JsonSerializer.Serialize(result, IndentedJson);
        StatusTextBlock.Text = result.Message;
        if (result.Success)
        {
            // This replaces the controller message that was just set.
            StatusTextBlock.Text = "Runtime stop requested. Waiting for it to exit...";
        }
        else
        {
            StopRuntimeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each configure handler passes a runtime kind, a display name and a default argument list to
    /// ConfigureRuntimeAsync. Brace-wrapped tokens such as {entryFile} are passed through as
    /// written.
    /// </summary>
    private async void ConfigureFlycastButton_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureRuntimeAsync(RuntimeKind.Flycast, "Flycast", new[] { "-config", "window:fullscreen=yes", "{entryFile}" });
    }

    private async void ConfigureSupermodelButton_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureRuntimeAsync(RuntimeKind.Supermodel, "Supermodel", new[] { "-fullscreen", "-input-system=xinput", "{entryFile}" });
    }

    private async void ConfigureMameButton_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureRuntimeAsync(RuntimeKind.Mame, "MAME", new[] { "-nowindow", "{romSetName}", "-rompath", "{contentDirectory}" });
    }

    private async void ConfigureDosboxStagingButton_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureRuntimeAsync(RuntimeKind.DosboxStaging, "DOSBox Staging", new[]
        {
            "--fullscreen",
            "-noprimaryconf",
            "-nolocalconf",
            "{dosboxConfig}",
            "{entryFile}"
        });
    }

    private async void ConfigureLibretroButton_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureRuntimeAsync(RuntimeKind.Libretro, "RetroArch/Libretro", new[] { "--fullscreen", "-L", "{libretroCore}", "--config={libretroConfig}", "{entryFile}" });
    }

    private async void ConfigureDolphinButton_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureRuntimeAsync(RuntimeKind.Dolphin, "Dolphin", new[] { "-b", "-e", "{entryFile}", "-u", "{dolphinUserDirectory}" });
    }

    private async void ConfigurePcsx2Button_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureRuntimeAsync(RuntimeKind.Pcsx2, "PCSX2", new[] { "-fullscreen", "-batch", "-portable", "{pcsx2Boot}" });
    }

    private async void ConfigurePpssppButton_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureRuntimeAsync(RuntimeKind.Ppsspp, "PPSSPP", new[] { "--fullscreen", "--pause-menu-exit", "{entryFile}" });
    }

    /// <summary>
    /// Each detect handler runs the matching auto-configure routine with showResult set, so the
    /// outcome is shown to the user.
    /// </summary>
    private void DetectFlycastButton_Click(object sender, RoutedEventArgs e) => AutoConfigureFlycast(showResult: true);
    private void DetectSupermodelButton_Click(object sender, RoutedEventArgs e) => AutoConfigureSupermodel(showResult: true);
    private void DetectMameButton_Click(object sender, RoutedEventArgs e) => AutoConfigureMame(showResult: true);
    private void DetectDosboxStagingButton_Click(object sender, RoutedEventArgs e) => AutoConfigureDosboxStaging(showResult: true);
    private void DetectLibretroButton_Click(object sender, RoutedEventArgs e) => AutoConfigureLibretro(showResult: true);
    private void DetectDolphinButton_Click(object sender, RoutedEventArgs e) => AutoConfigureDolphin(showResult: true);
    private void DetectPcsx2Button_Click(object sender, RoutedEventArgs e) => AutoConfigurePcsx2(showResult: true);
    private void DetectPpssppButton_Click(object sender, RoutedEventArgs e) => AutoConfigurePpsspp(showResult: true);

    /// <summary>
    /// Ensures a profile for every supported runtime and evaluates controller input. For the
    /// selected game it plans and diagnoses only when content is already cached, so it never starts
    /// a download.
    /// </summary>
    private void RunSystemCheckButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var configurationResults = new[]
            {
                RuntimeAutoConfigurator.EnsureFlycastProfile(),
                RuntimeAutoConfigurator.EnsureSupermodelProfile(),
                RuntimeAutoConfigurator.EnsureMameProfile(),
                RuntimeAutoConfigurator.EnsureDosboxStagingProfile(),
                RuntimeAutoConfigurator.EnsureLibretroProfile(),
                RuntimeAutoConfigurator.EnsureDolphinProfile(),
                RuntimeAutoConfigurator.EnsurePcsx2Profile(),
                RuntimeAutoConfigurator.EnsurePpssppProfile()
            };
            // The selected item can be null or some other type; the input evaluation is given null
            // in that case.
            var inputStatus = GameInputDiagnostics.Evaluate(
                GamesListView.SelectedItem as FolioSpaceGame,
                WindowsGameControllerScanner.Scan());
            RuntimeLaunchPlan? selectedPlan = null;
            RuntimePrerequisiteReport? selectedDiagnostics = null;
            bool? selectedCacheAvailable = null;
            RuntimeAutoConfigurationResult? selectedAutoConfiguration = null;
            if (GamesListView.SelectedItem is FolioSpaceGame selectedGame)
            {
                var resolution = RuntimeLaunchPlanner.Resolve(selectedGame);
                // Picks the configuration result for the runtime kind that the selected game
                // resolves to. The result is null if none matches.
                selectedAutoConfiguration = configurationResults.FirstOrDefault(
                    item => item.Kind == resolution.Kind);
                // The nullable flag has three states: null with no selected game, false with no
                // cached content, and true when the content is cached.
                selectedCacheAvailable = _cachedContentByGameId.TryGetValue(
                    selectedGame.Id,
                    out var selectedCache);
                if (selectedCacheAvailable == true && selectedCache is not null)
                {
                    var dosLaunchContext = ResolveDosLaunchContext(selectedGame, selectedCache);
                    // Unlike PrepareRuntime, which always passes true, this passes true only when
                    // a matching DOS context exists.
                    selectedPlan = RuntimeLaunchPlanner.CreatePlan(
                        selectedGame,
                        selectedCache,
                        RuntimeProfileStore.Load(),
                        dosLaunchContext is not null,
                        _arcadeRenderSettings,
                        GetPrimaryDisplayResolution(),
                        _gameCubeRenderSettings,
                        dosLaunchContext,
                        _dosDisplaySettings.DefaultFullscreen);
                    selectedDiagnostics = RuntimePrerequisiteDiagnostics.Evaluate(
                        selectedGame,
                        selectedCache,
                        selectedPlan);
                }
            }
            InputStatusTextBlock.Text = FormatInputSummary(inputStatus);
            // The status line follows a precedence: an unready runtime message first, then missing
            // content, then a failed diagnostic, and otherwise the input summary.
            StatusTextBlock.Text = selectedAutoConfiguration is { IsReady: false } selectedNotReady
                ? selectedNotReady.Message
                : selectedCacheAvailable == false
                    ? "The selected game's content is not prepared. System check did not start a download."
                    : selectedDiagnostics is { CanLaunch: false }
                    ? LocalizeDiagnosticMessage(selectedDiagnostics.Summary)
                    : FormatInputSummary(inputStatus);
            PayloadTextBox.Text = JsonSerializer.Serialize(new SystemReadinessResult(
                configurationResults,
                inputStatus,
                selectedCacheAvailable,
                selectedPlan,
                selectedDiagnostics), IndentedJson);
            // The profile summary is refreshed because the calls above may have written new
            // runtime profiles.
            RefreshRuntimeProfileSummary();
        }
        catch (IOException exception)
        {
            StatusTextBlock.Text = $"System check could not read the runtime profile: {exception.Message}";
        }
        catch (UnauthorizedAccessException exception)
        {
            StatusTextBlock.Text = $"System check could not access the runtime profile: {exception.Message}";
        }
        catch (JsonException exception)
        {
            StatusTextBlock.Text = $"Runtime profile is invalid: {exception.Message}";
        }
    }

    /// <summary>
    /// Delegates to the shared auto-configure routine with the Flycast profile method, which lets
    /// the detect button and other callers share one path.
    /// </summary>
    private void AutoConfigureFlycast(bool showResult)
    {
        AutoConfigureRuntime("Flycast", RuntimeAutoConfigurator.EnsureFlycastProfile, showResult);
    }
}
