/*
 * Starts the app and sets up its main window. The constructor attaches an unhandled-exception
 * logger before loading the XAML. Launch creates and activates the window, sizes and centers it on
 * its display's work area, then colors the title bar.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using Windows.UI;

namespace VelvoLio.Windows;

public partial class App : Application
{
    private const string StartupErrorLogName = "VelvoLio.startup-error.log";

    public App()
    {
        UnhandledException += static (_, args) =>
        {
            LogUnhandledException(args.Exception);
        };
        InitializeComponent();
    }

    public static Window MainWindow { get; private set; } = null!;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainWindow = new MainWindow();
        MainWindow.Activate();
        ResizeAndCenterMainWindow(MainWindow);
        var titleBar = MainWindow.AppWindow.TitleBar;
        titleBar.BackgroundColor = Color.FromArgb(255, 251, 250, 247);
        titleBar.ForegroundColor = Color.FromArgb(255, 31, 31, 31);
        titleBar.ButtonBackgroundColor = Color.FromArgb(255, 251, 250, 247);
        titleBar.ButtonForegroundColor = Color.FromArgb(255, 31, 31, 31
        );
    }

    private static void ResizeAndCenterMainWindow(Window window)
    {
        var workArea = DisplayArea.GetFromWindowId(
            window.AppWindow.Id,
            DisplayAreaFallback.Primary).WorkArea;
        // When Content is not a FrameworkElement or its XamlRoot is null, scale falls back to 1.0.
        var scale =
            (window.Content as FrameworkElement)?.XamlRoot?.RasterizationScale
            ?? 1.0;
        // Scale 1.5 asks for 2160 pixels, but a 1920-wide work area caps it at 1872, so the x step
        // below gives X + 24.
        var width = Math.Min(
            (int)Math.Round(1440 * scale),
            workArea.Width - 48);
        var height = Math.Min(
            (int)Math.Round(1024 * scale),
            workArea.Height - 48);
        // Max(0, ...) stops the origin from moving left of or above the work area.
        var x = workArea.X + Math.Max(0, (workArea.Width - width) / 2);
        var y = workArea.Y + Math.Max(0, (workArea.Height - height) / 2);
        window.AppWindow.MoveAndResize(
            new global::Windows.Graphics.RectInt32(x, y, width, height));
    }

    private static void LogUnhandledException(Exception exception)
    {
        try
        {
            var path = Path.Combine(
                AppContext.BaseDirectory,
                StartupErrorLogName);
            // WriteAllText replaces the file, so only the most recent exception is kept.
            File.WriteAllText(
                path,
                $"{DateTimeOffset.UtcNow:O}{Environment.NewLine}{exception}");
        }
        catch
        {
            // Avoid recursive failures while reporting the original exception.
        }
    }
}
