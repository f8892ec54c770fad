/*
 * Holds the settings-side helpers of the main window. They detect emulator runtime profiles and
 * report the outcome, summarise controller readiness and diagnostic text, manage the PC-98
 * firmware folder, and validate and persist the endpoint, token, cache root and platform filter.
 * Most paths end by writing to StatusTextBlock, the window's shared feedback line. Several
 * handlers disable buttons or set progress bars to indeterminate while work runs. SavePreferences
 * must succeed before a cache rescan starts, because that is where the cache root is checked and
 * stored.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.UI.Xaml;
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using VelvoLio.Windows.Security;
using VelvoLio.Windows.Settings;

namespace VelvoLio.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each runtime wrapper differs only in its display label and the profile-ensuring delegate it
    /// passes to AutoConfigureRuntime.
    /// </summary>
    private void AutoConfigureSupermodel(bool showResult)
        => AutoConfigureRuntime("Supermodel", RuntimeAutoConfigurator.EnsureSupermodelProfile, showResult);

    private void AutoConfigureMame(bool showResult)
        => AutoConfigureRuntime("MAME", RuntimeAutoConfigurator.EnsureMameProfile, showResult);

    private void AutoConfigureDosboxStaging(bool showResult)
        => AutoConfigureRuntime("DOSBox Staging", RuntimeAutoConfigurator.EnsureDosboxStagingProfile, showResult);

    private void AutoConfigureLibretro(bool showResult)
        => AutoConfigureRuntime("RetroArch/Libretro", RuntimeAutoConfigurator.EnsureLibretroProfile, showResult);

    private void AutoConfigureDolphin(bool showResult)
        => AutoConfigureRuntime("Dolphin", RuntimeAutoConfigurator.EnsureDolphinProfile, showResult);

    private void AutoConfigurePcsx2(bool showResult)
        => AutoConfigureRuntime("PCSX2", RuntimeAutoConfigurator.EnsurePcsx2Profile, showResult);

    private void AutoConfigurePpsspp(bool showResult)
        => AutoConfigureRuntime("PPSSPP", RuntimeAutoConfigurator.EnsurePpssppProfile, showResult);

    /// <summary>
    /// Runs one runtime detection, refreshes the profile summary and decides what to show. When
    /// showResult is false the method is quiet: only an actual profile change reaches the status
    /// and payload boxes, and errors are not shown.
    /// </summary>
    private void AutoConfigureRuntime(
        string displayName,
        Func<string?, IEnumerable<string>?, RuntimeAutoConfigurationResult> ensureProfile,
        bool showResult)
    {
        try
        {
            // Both arguments are null, so no explicit path or candidate list is supplied to the
            // configurator.
            var result = ensureProfile(null, null);
            // The summary is refreshed even when nothing changed, so its text follows the profile
            // store as it is now.
            RefreshRuntimeProfileSummary();
            // For example, a quiet call with WasUpdated false leaves the UI untouched, while
            // WasUpdated true shows the message and the result as indented JSON.
            if (showResult || result.WasUpdated)
            {
                StatusTextBlock.Text = result.Message;
                PayloadTextBox.Text = JsonSerializer.Serialize(result, IndentedJson);
            }
        }
        catch (IOException ex)
        {
            // In quiet mode the failure is swallowed, so a background detection never replaces the
            // status line with an error.
            if (showResult)
            {
                StatusTextBlock.Text = displayName + " detection could not update the runtime profile: " + ex.Message;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            if (showResult)
            {
                StatusTextBlock.Text = displayName + " profile access failed: " + ex.Message;
            }
        }
        catch (JsonException ex)
        {
            if (showResult)
            {
                StatusTextBlock.Text = "Runtime profile is invalid: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Lists only the seven runtime kinds this window can auto-configure, sorted by enum order, as
    /// "Kind: path" entries joined with " | ". When there is no such profile it shows the default
    /// profile file location instead.
    /// </summary>
    private void RefreshRuntimeProfileSummary()
    {
        var profiles = RuntimeProfileStore.Load()
            .Runtimes
            .Where(profile => profile.Kind is RuntimeKind.Supermodel or RuntimeKind.Mame or RuntimeKind.DosboxStaging or RuntimeKind.Libretro or RuntimeKind.Dolphin or RuntimeKind.Pcsx2 or RuntimeKind.Ppsspp)
            .OrderBy(profile => profile.Kind)
            .Select(profile => $"{profile.Kind}: {profile.ExecutablePath}")
            .ToArray();
        RuntimeProfilePathTextBlock.Text = profiles.Length == 0
            ? "Profiles: " + RuntimeProfileStore.DefaultPath
            : string.Join(" | ", profiles);
    }

    private void RefreshInputStatus(FolioSpaceGame? game = null)
    {
        // The game parameter defaults to null, so this can be called when nothing is selected.
        var input = GameInputDiagnostics.Evaluate(game, WindowsGameControllerScanner.Scan());
        InputStatusTextBlock.Text = FormatInputSummary(input);
    }

    private static string FormatInputSummary(GameInputReadinessReport input)
    {
        // The checks are ordered. An unreadable controller API takes priority over an empty device
        // list, which takes priority over listing the connected pads.
        if (!input.Controllers.IsAvailable)
        {
            return "Windows 暂时无法读取 XInput 控制器状态；模拟器仍可能识别其他设备。";
        }

        if (input.Controllers.Devices.Count == 0)
        {
            return "未检测到 XInput 手柄；仍可使用键盘，模拟器也可能识别其他类型控制器。";
        }

        // Slots are zero-based, so a pad in slot 0 is shown as pad 1. Names are joined with the
        // Chinese enumeration comma.
        var names = string.Join("、", input.Controllers.Devices.Select(device => $"手柄 {device.Slot + 1}"));
        return $"已连接 {input.Controllers.Devices.Count} 个 XInput 手柄：{names}";
    }

    /// <summary>
    /// Translates known English diagnostic messages for display and returns any unrecognised
    /// message unchanged.
    /// </summary>
    private static string LocalizeDiagnosticMessage(string message)
    {
        const string np2Missing = "NP2kai requires user-supplied PC-98 firmware before launch. Missing: ";
        // The firmware message has variable parts (the missing file list and the target folder),
        // so it is matched by prefix. Only its fixed fragments are replaced, and the variable text
        // is kept.
        if (message.StartsWith(np2Missing, StringComparison.Ordinal))
        {
            return message
                .Replace(np2Missing, "NP2kai 缺少启动所需的 PC-98 固件：", StringComparison.Ordinal)
                .Replace(". Place legally dumped files in ", "。请把从个人硬件合法导出的文件放到：", StringComparison.Ordinal);
        }

        // The other known messages must match exactly, by ordinal comparison and including the
        // final period.
        return message switch
        {
            "GameCube compatibility and graphics behavior vary by title; validate only user-owned dumps against the pinned Dolphin runtime."
                => "GameCube 的兼容性和画面表现因游戏而异；请仅使用个人合法备份，并用项目固定的 Dolphin 版本验证。",
            "This game uses the standard profile, but no XInput controller is currently connected; keyboard input remains available."
                => "当前使用标准控制配置，但没有检测到 XInput 手柄；仍可使用键盘操作。",
            _ => message
        };
    }

    private void OpenPc98FirmwareFolderButton_Click(object sender, RoutedEventArgs e)
        => OpenPc98FirmwareFolder();

    /// <summary>
    /// Creates the firmware folder if needed, writes a placement guide there once, then opens the
    /// folder in the shell.
    /// </summary>
    private void OpenPc98FirmwareFolder()
    {
        var folder = GetPc98FirmwareDirectory();
        try
        {
            Directory.CreateDirectory(folder);
            var guide = Path.Combine(folder, "固件放置说明.txt");
            // The guide is written only when absent, so an existing copy is never overwritten.
            if (!File.Exists(guide))
            {
                File.WriteAllText(
                    guide,
                    "NP2kai PC-98 固件（请从你拥有的硬件合法导出）\r\n\r\n"
                    + "必需：\r\n"
                    + "- bios.rom    MD5 e246140dec5124c5e404869a84caefce\r\n"
                    + "- itf.rom     MD5 e9fc3890963b12cf15d0a2eea5815b72\r\n"
                    + "- sound.rom   MD5 caf90f22197aed6f14c471c21e64658d\r\n"
                    + "- font.bmp    MD5 7da1e5b7c482d4108d22a5b09631d967\r\n"
                    + "  或 FONT.ROM MD5 2af6179d7de4893ea0b705c00e9a98d6\r\n\r\n"
                    + "放好后回到 VelvoLio，重新选择游戏并启动。\r\n");
            }

            // UseShellExecute has the shell open the directory with its default handler rather
            // than starting it as a program.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
            StatusTextBlock.Text = "已打开 PC-98 固件目录：" + folder;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            StatusTextBlock.Text = "无法打开 PC-98 固件目录：" + ex.Message;
        }
    }

    private static bool IsPc98Game(FolioSpaceGame game)
    {
        // The platform is trimmed and lower-cased, so " PC98 " matches. A null platform gives
        // null, which matches no pattern and returns false.
        var platform = game.Platform?.Trim().ToLowerInvariant();
        return platform is "pc98" or "pc9801" or "necpc98";
    }

    private static string GetPc98FirmwareDirectory()
    {
        // The environment variable overrides the data root. Without it, a fixed folder on D: is
        // used when that drive exists, otherwise the local application data folder.
        var dataRoot = Environment.GetEnvironmentVariable("VELVOLIO_DATA_ROOT");
        var dataDirectory = string.IsNullOrWhiteSpace(dataRoot)
            ? Directory.Exists(@"D:\")
                ? @"D:\EMUData\VelvoLio"
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelvoLio")
            : dataRoot;

        // GetFullPath resolves a relative override against the current directory before the np2kai
        // system subfolder is appended.
        return Path.Combine(Path.GetFullPath(dataDirectory), "Libretro", "system", "np2kai");
    }

    private async void RebindCacheButton_Click(object sender, RoutedEventArgs e)
    {
        // SavePreferences validates the cache root and has already set the status text on failure,
        // so the handler just stops.
        if (!SavePreferences())
        {
            return;
        }

        var cacheRoot = CacheRootTextBox.Text.Trim();
        try
        {
            StatusTextBlock.Text = "Scanning " + cacheRoot + "…";
            // Both progress bars go indeterminate and both cache-path buttons are disabled for the
            // duration of the scan.
            DownloadProgressBar.IsIndeterminate = true;
            DownloadsPageProgressBar.IsIndeterminate = true;
            RebindCacheButton.IsEnabled = false;
            BrowseCacheRootButton.IsEnabled = false;
            // The scan runs synchronously on the UI thread; only the inventory file read below is
            // awaited.
            var paths = CacheInventoryScanner.Scan(cacheRoot);
            if (GamesListView.SelectedItem is FolioSpaceGame selected)
            {
                RefreshInputStatus(selected);
            }

            // An empty CacheRoot in the scan result is reported as no game folders found.
            StatusTextBlock.Text = string.IsNullOrWhiteSpace(paths.CacheRoot)
                ? "No game folders were found under that location."
                : "Cache ready at " + paths.CacheRoot + ".";
            // If no inventory file exists yet, a fresh-installation note is shown instead of its
            // contents.
            PayloadTextBox.Text = File.Exists(paths.InventoryPath)
                ? await File.ReadAllTextAsync(paths.InventoryPath)
                : "Fresh installation — no content inventory yet.";
        }
        catch (ArgumentException ex)
        {
            StatusTextBlock.Text = "Choose a full path to a real folder first: " + ex.Message;
        }
        catch (IOException ex) when (IsOutOfStorage(ex))
        {
            StatusTextBlock.Text = "The selected folder does not have enough free space.";
        }
        catch (IOException ex)
        {
            StatusTextBlock.Text = "The folder could not be scanned; check that it is visible to VelvoLio: " + ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            StatusTextBlock.Text = "The folder could not be scanned: " + ex.Message;
        }
        catch (JsonException ex)
        {
            StatusTextBlock.Text = "Content inventory is invalid: " + ex.Message;
        }
        finally
        {
            // Controls are restored only when no other content operation is busy, so a running
            // download keeps its indeterminate bars and disabled buttons.
            if (!IsContentBusy)
            {
                DownloadProgressBar.IsIndeterminate = false;
                DownloadsPageProgressBar.IsIndeterminate = false;
            }

            RebindCacheButton.IsEnabled = !IsContentBusy;
            BrowseCacheRootButton.IsEnabled = !IsContentBusy;
        }
    }

    /// <summary>
    /// Requires a selected game before resolving the connection, and sets every out value on each
    /// return path.
    /// </summary>
    private bool TryGetSelectedGameConnection(
        out Uri? endpoint,
        out string token,
        out FolioSpaceGame? game)
    {
        if (GamesListView.SelectedItem is not FolioSpaceGame selectedGame)
        {
            endpoint = null;
            token = string.Empty;
            game = null;
            StatusTextBlock.Text = "Select a game first.";
            return false;
        }

        game = selectedGame;
        // game stays assigned even if TryGetConnection then fails.
        return TryGetConnection(out endpoint, out token);
    }

    /// <summary>
    /// Checks that the endpoint is an absolute URI, then resolves the token. With remember enabled,
    /// an empty box is filled from the Windows credential store and a non-empty token is saved to
    /// it.
    /// </summary>
    private bool TryGetConnection(out Uri? endpoint, out string token)
    {
        if (!Uri.TryCreate(EndpointTextBox.Text, UriKind.Absolute, out endpoint) || endpoint is null)
        {
            endpoint = null;
            token = string.Empty;
            StatusTextBlock.Text = "Enter an absolute FolioSpace endpoint.";
            return false;
        }

        token = TokenPasswordBox.Password;
        try
        {
            if (RememberTokenCheckBox.IsChecked == true)
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    // A missing stored token becomes an empty string, and that empty string is
                    // also written back to the password box.
                    token = WindowsCredentialStore.ReadFolioSpaceToken(endpoint) ?? string.Empty;
                    TokenPasswordBox.Password = token;
                }
                else
                {
                    WindowsCredentialStore.SaveFolioSpaceToken(endpoint, token);
                }
            }
        }
        catch (Win32Exception ex)
        {
            // A credential store failure makes the whole connection attempt fail, even though the
            // endpoint was valid.
            StatusTextBlock.Text = "Credential Manager failed: " + ex.Message;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null, meaning no filter, for blank text or for the all-platforms entry compared
    /// case-insensitively.
    /// </summary>
    private string? GetPlatformFilter()
    {
        var platform = PlatformComboBox.Text?.Trim();
        return string.IsNullOrWhiteSpace(platform)
            || string.Equals(platform, AllPlatforms, StringComparison.OrdinalIgnoreCase)
            ? null
            : platform;
    }

    /// <summary>
    /// Adds platforms from the game list that are not yet known, ignoring blanks and case. For
    /// example, games on "snes", "SNES" and "pc98" with "snes" already known add only "pc98".
    /// </summary>
    private void UpdateKnownPlatforms(IEnumerable<FolioSpaceGame> games)
    {
        // The current filter is captured before the item source is replaced, so it can be restored
        // afterwards.
        var before = GetPlatformFilter();
        var additions = games
            .Select(game => game.Platform)
            .Where(platform => !string.IsNullOrWhiteSpace(platform))
            .Select(platform => platform!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(platform => !_knownPlatforms.Contains(platform, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        if (additions.Length == 0)
        {
            return;
        }

        _knownPlatforms.AddRange(additions);
        // Sorting starts at index 1 and keeps entry 0 in place. Entry 0 is the item selected below
        // when no filter was set.
        _knownPlatforms.Sort(1, _knownPlatforms.Count - 1, StringComparer.OrdinalIgnoreCase);
        // The previous flag value is restored rather than false, so suppression set by an outer
        // caller stays in force.
        var suppressed = _suppressPlatformAutoRefresh;
        _suppressPlatformAutoRefresh = true;
        try
        {
            // Setting ItemsSource to null first makes the combo box rebind to the same list
            // instance after it was changed in place.
            PlatformComboBox.ItemsSource = null;
            PlatformComboBox.ItemsSource = _knownPlatforms;
            if (before is null)
            {
                PlatformComboBox.SelectedIndex = 0;
            }
            else
            {
                PlatformComboBox.Text = before;
            }
        }
        finally
        {
            _suppressPlatformAutoRefresh = suppressed;
        }
    }

    /// <summary>
    /// Rejects blank or relative paths, and normalises an accepted path with GetFullPath.
    /// </summary>
    private bool TryGetCacheRoot(out string cacheRoot)
    {
        var value = CacheRootTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))
        {
            cacheRoot = string.Empty;
            StatusTextBlock.Text = "Choose an absolute ROM cache location first.";
            return false;
        }

        cacheRoot = Path.GetFullPath(value);
        return true;
    }

    private bool SavePreferences()
    {
        if (!TryGetCacheRoot(out var cacheRoot))
        {
            return false;
        }

        try
        {
            // A blank endpoint is stored as null rather than as an empty string.
            _preferences = new ClientPreferences(
                string.IsNullOrWhiteSpace(EndpointTextBox.Text) ? null : EndpointTextBox.Text.Trim(),
                cacheRoot,
                GetPlatformFilter(),
                RememberTokenCheckBox.IsChecked == true);
            // _preferences is replaced before the save, so it holds the new values even if writing
            // the file fails.
            ClientPreferenceStore.Save(_preferences);
            return true;
        }
        catch (IOException ex)
        {
            StatusTextBlock.Text = "Client preferences could not be saved: " + ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            StatusTextBlock.Text = "Client preference access failed: " + ex.Message;
        }

        return false;
    }

    /// <summary>
    /// A null percentage sets both bars to indeterminate and leaves the percent out of the message.
    /// Phases not listed are labelled as preparing.
    /// </summary>
    private void UpdateDownloadProgress(DownloadProgress progress)
    {
        DownloadProgressBar.IsIndeterminate = progress.Percentage is null;
        DownloadsPageProgressBar.IsIndeterminate = progress.Percentage is null;
        var label = progress.Phase switch
        {
            ContentPreparationPhase.Downloading => "正在下载",
            ContentPreparationPhase.Verifying => "正在校验",
            ContentPreparationPhase.Ready => "已就绪",
            _ => "正在准备"
        };
        if (progress.Percentage is { } percent)
        {
            DownloadProgressBar.Value = percent;
            DownloadsPageProgressBar.Value = percent;
            // The F0 format rounds to a whole number, so 42.6 shows as 43%.
            StatusTextBlock.Text = $"{label} {progress.GameTitle}: {progress.FileName} ({percent:F0}%).";
        }
        else
        {
            StatusTextBlock.Text = $"{label} {progress.GameTitle}: {progress.FileName}.";
        }
        // The downloads page mirrors the main status line exactly.
        DownloadsStatusTextBlock.Text = StatusTextBlock.Text;
    }

    /// <summary>
    /// Uses the same D: drive test as the firmware folder but does not consult the data-root
    /// environment variable.
    /// </summary>
    private static string GetDefaultCacheRoot()
    {
        return Directory.Exists(@"D:\")
            ? @"D:\EMUData\VelvoLio\Cache"
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelvoLio",
                "Cache");
    }

    /// <summary>
    /// Negative input is clamped to zero, and hours appear only from one hour up. For example, 3725
    /// seconds gives 1:02:05, 125 gives 2:05 and 90000 gives 25:00:00, because hours are not
    /// wrapped at a day.
    /// </summary>
    private static string FormatDuration(long totalSeconds)
    {
        var duration = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}:{duration.Minutes:D2}:{duration.Seconds:D2}"
            : $"{duration.Minutes}:{duration.Seconds:D2}";
    }
}
