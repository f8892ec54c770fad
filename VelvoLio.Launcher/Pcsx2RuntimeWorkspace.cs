using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

public sealed record Pcsx2LaunchContext(string DataDirectory);

/// <summary>
/// PCSX2's isolated data folder under the data root and the portable settings that point PCSX2 at it.
/// </summary>
public static class Pcsx2RuntimeWorkspace
{
    public static readonly IReadOnlySet<string> SupportedContentExtensions = new HashSet<string>(
        [".iso", ".bin", ".img", ".mdf", ".chd", ".cso", ".zso", ".gz", ".cue", ".elf"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Platform decides first. The emulator hint counts only when no platform is set, so platform
    /// "gamecube" with hint "pcsx2" is not PS2.
    /// </summary>
    public static bool IsPlayStation2(FolioSpaceGame game)
    {
        var platform = game.Platform?.Trim().ToLowerInvariant();
        var emulator = game.EmulatorHint?.Trim().ToLowerInvariant();
        return platform is "ps2" or "playstation2" ||
               (string.IsNullOrWhiteSpace(platform) && emulator is "pcsx2" or "ps2");
    }

    /// <summary>
    /// With <paramref name="prepare"/>, writes inis/PCSX2.ini beside the executable (PCSX2's portable
    /// settings) so BIOS, memory cards, save states and logs live in the data folder.
    /// </summary>
    public static Pcsx2LaunchContext Resolve(string executablePath, bool prepare)
    {
        // The data folder path is returned even without prepare. Only prepare creates folders and
        // touches the ini.
        var dataDirectory = Path.GetFullPath(LauncherDataFiles.UnderDataRoot("PCSX2"));
        if (prepare)
        {
            // The ini belongs beside the executable, so a path with no parent directory cannot be
            // prepared.
            var runtimeDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath))
                ?? throw new ArgumentException("The PCSX2 executable has no parent directory.", nameof(executablePath));
            var folders = new Dictionary<string, string>
            {
                ["Bios"] = Path.Combine(dataDirectory, "bios"),
                ["MemoryCards"] = Path.Combine(dataDirectory, "memcards"),
                ["Savestates"] = Path.Combine(dataDirectory, "sstates"),
                ["Logs"] = Path.Combine(dataDirectory, "logs")
            };
            foreach (var folder in folders.Values)
                Directory.CreateDirectory(folder);

            var iniPath = Path.Combine(runtimeDirectory, "inis", "PCSX2.ini");
            // Existing lines are edited in place so other PCSX2 settings survive. A missing ini
            // starts from an empty list.
            var lines = File.Exists(iniPath) ? File.ReadAllLines(iniPath).ToList() : [];
            // PCSX2 resets a settings file without a settings version, which would drop the folders.
            var ui = DolphinRuntimeWorkspace.FindOrAddSection(lines, "UI");
            var uiEnd = DolphinRuntimeWorkspace.FindSectionEnd(lines, ui);
            DolphinRuntimeWorkspace.SetValue(lines, ui, ref uiEnd, "SettingsVersion", "1", false);
            // Each folder key is set inside [Folders], added if absent, so repeated launches
            // rewrite the same keys instead of appending duplicates.
            var section = DolphinRuntimeWorkspace.FindOrAddSection(lines, "Folders");
            var end = DolphinRuntimeWorkspace.FindSectionEnd(lines, section);
            foreach (var (key, folder) in folders)
                DolphinRuntimeWorkspace.SetValue(lines, section, ref end, key, folder, true);
            // The file always ends with a newline, and it is written on every prepared launch even
            // when nothing changed.
            LauncherDataFiles.WriteText(iniPath, string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }

        return new Pcsx2LaunchContext(dataDirectory);
    }
}
