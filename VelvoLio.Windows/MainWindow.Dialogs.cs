/*
 * Handles the main window's pickers and dialogs. The folder picker saves a new ROM cache location,
 * discards all prepared content and launch state, and restores content for the selected game. The
 * executable picker stores a runtime profile and refreshes the summary and input status. The
 * details dialog shows the game's metadata alongside the current status texts. The launch check
 * gathers warnings from the prepared diagnostics and input, and lets the user confirm or cancel.
 */
using Microsoft.UI.Text;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using WinRT.Interop;
using Windows.Storage.Pickers;
using Windows.UI;

namespace VelvoLio.Windows;

public sealed partial class MainWindow : Window
{
    private async void ChooseCacheRootButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // A desktop WinUI picker must be tied to the window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var folder = await picker.PickSingleFolderAsync();
        // A cancelled picker returns null, so the current location and state stay unchanged.
        if (folder is null)
        {
            return;
        }

        CacheRootTextBox.Text = folder.Path;
        // If preferences are not saved, the old cache state is left in place.
        if (!SavePreferences())
        {
            return;
        }
        // Cancels any running preparation, then clears content and DOS contexts keyed by game id
        // and the prepared plan. Both buttons are disabled so nothing prepared for the previous
        // location can be started.
        _contentPreparationCancellation?.Cancel();
        _cachedContentByGameId.Clear();
        _dosLaunchContextByGameId.Clear();
        _preparedLaunchPlan = null;
        PrepareRuntimeButton.IsEnabled = false;
        StartRuntimeButton.IsEnabled = false;

        StatusTextBlock.Text = $"ROM cache location saved: {folder.Path}";
        // Restores content for the selected game from the newly chosen location.
        if (GamesListView.SelectedItem is FolioSpaceGame game)
        {
            await RestoreCachedContentAsync(game);
        }
    }

    /// <summary>
    /// The runtime directory is the folder of the chosen executable. The profile goes through
    /// RuntimeProfileStore.Upsert, and the returned document is shown as indented JSON.
    /// </summary>
    private async Task ConfigureRuntimeAsync(RuntimeKind kind, string displayName, IReadOnlyList<string> arguments)
    {
        var picker = new FileOpenPicker { FileTypeFilter = { ".exe" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var executable = await picker.PickSingleFileAsync();
        if (executable is null)
        {
            return;
        }

        try
        {
            // GetDirectoryName returns null for a root path, and throwing IOException sends that
            // case to the matching catch below.
            var runtimePath = Path.GetDirectoryName(executable.Path)
                ?? throw new IOException($"The selected executable has no parent directory: {executable.Path}");
            var document = RuntimeProfileStore.Upsert(
                new RuntimeProfile(kind, executable.Path, runtimePath, arguments));
            PayloadTextBox.Text = JsonSerializer.Serialize(document, IndentedJson);
            StatusTextBlock.Text = $"{displayName} runtime configured: {executable.Path}";
            RefreshRuntimeProfileSummary();
            RefreshInputStatus(GamesListView.SelectedItem as FolioSpaceGame);
            // Preparation is enabled only when the selected game already has cached content;
            // otherwise the button keeps its current state.
            if (GamesListView.SelectedItem is FolioSpaceGame selectedGame
                && _cachedContentByGameId.ContainsKey(selectedGame.Id))
            {
                PrepareRuntimeButton.IsEnabled = true;
            }
        }
        catch (IOException exception)
        {
            // Only IO, access and JSON failures are caught and reported in the status line; other
            // exceptions propagate.
            StatusTextBlock.Text = $"Runtime profile could not be saved: {exception.Message}";
        }
        catch (UnauthorizedAccessException exception)
        {
            StatusTextBlock.Text = $"Runtime profile access failed: {exception.Message}";
        }
        catch (JsonException exception)
        {
            StatusTextBlock.Text = $"Runtime profile is invalid: {exception.Message}";
        }
    }

    private async void GameDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (GamesListView.SelectedItem is not FolioSpaceGame game)
        {
            return;
        }

        var details = new StackPanel { Spacing = 12, MinWidth = 460 };
        details.Children.Add(new TextBlock
        {
            Text = game.Platform ?? "未知平台",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold
        });
        details.Children.Add(new TextBlock { Text = $"文件：{game.FileName ?? "未提供"}", TextWrapping = TextWrapping.Wrap });
        details.Children.Add(new TextBlock
        {
            Text = $"格式：{game.Format ?? "未提供"} · 运行时：{game.EmulatorHint ?? "自动选择"}",
            TextWrapping = TextWrapping.Wrap
        });
        // These lines copy the status texts as they are when the dialog opens and do not update
        // while it is shown.
        details.Children.Add(new TextBlock { Text = ContentStatusTextBlock.Text, TextWrapping = TextWrapping.Wrap });
        details.Children.Add(new TextBlock { Text = InputStatusTextBlock.Text, TextWrapping = TextWrapping.Wrap });
        details.Children.Add(new TextBlock { Text = PlayStatsTextBlock.Text, TextWrapping = TextWrapping.Wrap });

        // A ContentDialog in WinUI needs a XamlRoot to know where it is displayed.
        var dialog = new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = game.Title,
            Content = details,
            CloseButtonText = "关闭"
        };
        await dialog.ShowAsync();
    }

    private async Task<bool> ConfirmLaunchAfterDegradedProbeAsync(FolioSpaceGame game)
    {
        // With nothing prepared, there is nothing to warn about, so launch proceeds without a
        // dialog.
        if (_preparedDiagnostics is null || _preparedInput is null)
        {
            return true;
        }

        // Only warnings count. Messages are deduplicated ordinally after localization, so two
        // warnings with the same localized text produce one line.
        var items = _preparedDiagnostics.Items
            .Concat(_preparedInput.Items)
            .Where(item => item.Severity == RuntimeDiagnosticSeverity.Warning)
            .Select(item => LocalizeDiagnosticMessage(item.Message))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (items.Length == 0)
        {
            return true;
        }

        var summary = new StackPanel { Spacing = 14, MinWidth = 460 };
        // The runtime and content rows always show as passed; the controller row passes only when
        // at least one device is present.
        summary.Children.Add(CreateLaunchCheckRow("运行环境", _preparedLaunchPlan?.Runtime?.ToString() ?? "未配置", true));
        summary.Children.Add(CreateLaunchCheckRow("游戏内容", "本地文件完整", true));
        summary.Children.Add(CreateLaunchCheckRow("控制器", FormatInputSummary(_preparedInput), _preparedInput.Controllers.Devices.Count > 0));
        var details = new TextBlock
        {
            Text = string.Join(Environment.NewLine, items),
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 0xA4, 0x6A, 0x00)),
            MaxWidth = 520
        };
        summary.Children.Add(details);

        var dialog = new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = $"启动检查 · {game.Title}",
            Content = summary,
            PrimaryButtonText = "仍然启动",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        // The primary button is the default, so Enter launches. Closing or cancelling gives a
        // non-primary result, which returns false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
