/*
 * Loads a game card's cover into its Image. It checks an in-memory bitmap map first, then a set of
 * covers known to be missing, and otherwise asks a shared cover cache, with a semaphore limiting
 * how many cache requests run at once.
 */
using Microsoft.UI.Xaml.Controls;
using System.Net;
using System.Runtime.InteropServices;
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;

namespace VelvoLio.Windows;

/// <summary>What the window serializes into its payload box after preparing a runtime.</summary>
public sealed record RuntimePreparationResult(
    RuntimeLaunchPlan Plan,
    RuntimePrerequisiteReport Diagnostics,
    GameInputReadinessReport Input);

/// <summary>What the window serializes into its payload box after a system check.</summary>
public sealed record SystemReadinessResult(
    IReadOnlyList<RuntimeAutoConfigurationResult> ConfigurationResults,
    GameInputReadinessReport Input,
    bool? SelectedCacheAvailable,
    RuntimeLaunchPlan? SelectedPlan,
    RuntimePrerequisiteReport? SelectedDiagnostics);

public sealed partial class MainWindow
{
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorDiskFull = 112;

    private bool IsContentBusy => _contentPreparationCancellation is not null;

    /// <summary>
    /// Only the low 16 bits of the HResult are compared, so a Win32 error wrapped as 0x80070070
    /// gives 112 and counts as disk full.
    /// </summary>
    private static bool IsOutOfStorage(IOException exception)
        => (exception.HResult & 0xFFFF) is ErrorDiskFull or ErrorHandleDiskFull;

    /// <summary>
    /// A game card's cover, through the same cover cache and in-memory images as the inspector.
    /// </summary>
    private async Task LoadGameCardCoverAsync(Image image)
    {
        if (image.DataContext is not FolioSpaceGame game || string.IsNullOrWhiteSpace(game.CoverUrl))
        {
            image.Tag = null;
            image.Source = null;
            return;
        }

        var coverKey = GetCoverCacheKey(game);
        // Storing the key in Tag lets the later check tell whether the image was given another
        // game while the download was awaited.
        image.Tag = coverKey;
        if (_coverImageByKey.TryGetValue(coverKey, out var cachedSource))
        {
            image.Source = cachedSource;
            return;
        }

        image.Source = null;
        // Covers that once returned 404 are not requested again, and without an endpoint, token or
        // cache root there is nothing to fetch.
        if (_missingCoverKeys.Contains(coverKey) || !TryGetCoverCacheContext(out var endpoint, out var token, out var cacheRoot))
            return;

        await CoverRequestSemaphore.WaitAsync();
        try
        {
            var result = await _coverCache.GetOrUpdateAsync(endpoint, game, token, cacheRoot, CancellationToken.None);
            var bitmap = await CreateBitmapImageAsync(result.Cover.Bytes, CancellationToken.None);
            _coverImageByKey[coverKey] = bitmap;
            // The bitmap is cached either way but is only shown when the image still wants this
            // cover.
            if (string.Equals(image.Tag as string, coverKey, StringComparison.Ordinal))
                image.Source = bitmap;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            _missingCoverKeys.Add(coverKey);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or IOException or COMException)
        {
            // A card without its cover stays usable; the inspector reports cover failures.
        }
        finally
        {
            // The semaphore is released on every path so that a failed request does not block
            // later cards.
            CoverRequestSemaphore.Release();
        }
    }
}
