/*
 * Static resources shared by every MainWindow: one HttpClient, indented JSON options, a default
 * cache root and a semaphore limiting cover requests.
 */
using Microsoft.UI.Xaml;
using System.Text.Json;

namespace VelvoLio.Windows;

/// <summary>
/// Main application window — WinUI 3 shell.
/// </summary>
public sealed partial class MainWindow : Window
{
    private static readonly HttpClient SharedHttpClient = new();
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };
    private static readonly string DefaultCacheRoot = GetDefaultCacheRoot();
    /// <summary>
    /// At most four cover requests run at once; each successful wait needs a matching Release, or
    /// the slots run out.
    /// </summary>
    private static readonly SemaphoreSlim CoverRequestSemaphore = new(initialCount: 4, maxCount: 4);
}
