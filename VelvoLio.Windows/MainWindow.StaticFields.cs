using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace VelvoLio.Windows;

/// <summary>
/// Main application window — WinUI 3 shell.
/// </summary>
public sealed partial class MainWindow : Window
{
    private static readonly HttpClient SharedHttpClient = new();
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };
    private static readonly string DefaultCacheRoot = GetDefaultCacheRoot();
    private static readonly SemaphoreSlim CoverRequestSemaphore = new(initialCount: 4, maxCount: 4);
}
