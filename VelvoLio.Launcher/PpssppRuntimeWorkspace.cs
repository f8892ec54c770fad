/*
 * Works out where PPSSPP's Memory Stick lives and makes installed.txt beside the executable name
 * that folder. Resolve builds both paths from the executable path and the data root. Only with
 * prepare does it create the Memory Stick folder and write installed.txt, and it skips the write
 * when IsInstalledFileReady already finds the same folder on the first line.
 */
using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

public sealed record PpssppLaunchContext(string InstalledFilePath, string MemoryStickDirectory);

/// <summary>
/// PPSSPP's Memory Stick under the data root, selected by the first line of installed.txt beside the executable.
/// </summary>
public static class PpssppRuntimeWorkspace
{
    public static readonly IReadOnlySet<string> SupportedContentExtensions = new HashSet<string>(
        [".iso", ".cso", ".chd", ".pbp", ".elf", ".prx"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The emulator hint counts only when the platform is blank. A platform of " PSP " matches
    /// after trimming, while a platform of "ps2" rejects the game even with a "ppsspp" hint.
    /// </summary>
    public static bool IsPlayStationPortable(FolioSpaceGame game)
    {
        var platform = game.Platform?.Trim().ToLowerInvariant();
        var emulator = game.EmulatorHint?.Trim().ToLowerInvariant();
        return platform is "psp" or "playstationportable" ||
               (string.IsNullOrWhiteSpace(platform) && emulator is "ppsspp" or "psp");
    }

    public static PpssppLaunchContext Resolve(string executablePath, bool prepare)
    {
        var runtimeDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath))
            ?? throw new ArgumentException("The PPSSPP executable has no parent directory.", nameof(executablePath));
        var context = new PpssppLaunchContext(
            Path.Combine(runtimeDirectory, "installed.txt"),
            Path.GetFullPath(LauncherDataFiles.UnderDataRoot("PPSSPP", "memstick")));
        if (prepare)
        {
            Directory.CreateDirectory(context.MemoryStickDirectory);
            if (!IsInstalledFileReady(context.InstalledFilePath, context.MemoryStickDirectory))
                LauncherDataFiles.WriteText(context.InstalledFilePath, context.MemoryStickDirectory + Environment.NewLine);
        }

        return context;
    }

    public static bool IsInstalledFileReady(string installedFilePath, string memoryStickDirectory)
    {
        if (!File.Exists(installedFilePath)) return false;
        // The byte-order mark is stripped so that a file saved with one still matches.
        var firstLine = File.ReadLines(installedFilePath).FirstOrDefault()?.Trim().TrimStart('\uFEFF');
        // Trailing separators and letter case are ignored, so "...\memstick\" equals
        // "...\memstick".
        return !string.IsNullOrWhiteSpace(firstLine) && string.Equals(
            Path.TrimEndingDirectorySeparator(firstLine),
            Path.TrimEndingDirectorySeparator(memoryStickDirectory),
            StringComparison.OrdinalIgnoreCase);
    }
}
