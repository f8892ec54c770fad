using System.IO.Compression;
using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

/// <summary>
/// ContentExtensions is checked against Path.GetExtension results, which include the dot, e.g.
/// ".cue".
/// </summary>
public sealed record LibretroCoreDescriptor(
    string Platform,
    string DisplayName,
    string FileName,
    IReadOnlySet<string> ContentExtensions);

/// <summary>
/// ContentOverridePath is null unless a ZIP entry was exposed or a boot command file exists.
/// </summary>
public sealed record LibretroLaunchContext(string CorePath, string ConfigurationPath, string? ContentOverridePath);

/// <summary>
/// The per-game RetroArch configuration under &lt;data root&gt;/Libretro, beside the shared "system" firmware folder.
/// </summary>
public static class LibretroRuntimeWorkspace
{
    public static LibretroLaunchContext Resolve(
        FolioSpaceGame game,
        CachedGameContent content,
        string executablePath,
        bool prepare)
    {
        // Throws when no core is mapped for the game.
        var core = LibretroCoreCatalog.Resolve(game)
            ?? throw new InvalidOperationException("No Libretro core is mapped for this platform.");
        var runtimeDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath))
            ?? throw new ArgumentException("The RetroArch executable has no parent directory.", nameof(executablePath));
        var libretroRoot = Path.GetFullPath(LauncherDataFiles.UnderDataRoot("Libretro"));
        var systemDirectory = Path.Combine(libretroRoot, "system");
        var configDirectory = LauncherDataFiles.GameFolder("Libretro", game.Id);
        var configPath = Path.Combine(configDirectory, "retroarch.cfg");
        var coreOptionsPath = Path.Combine(configDirectory, "core-options.cfg");

        string? contentOverride = null;
        // Without prepare nothing is written; only an existing boot command file can still set the
        // override.
        if (prepare)
        {
            Directory.CreateDirectory(systemDirectory);
            // These keys are rewritten on every preparation, while the player's other lines are
            // kept.
            WriteConfigValues(configPath, new Dictionary<string, string>
            {
                ["system_directory"] = systemDirectory,
                ["savefile_directory"] = Path.Combine(configDirectory, "saves"),
                ["savestate_directory"] = Path.Combine(configDirectory, "states"),
                ["global_core_options"] = "true",
                ["core_options_path"] = coreOptionsPath,
                ["libretro_info_path"] = Path.Combine(runtimeDirectory, "info"),
                ["joypad_autoconfig_dir"] = Path.Combine(runtimeDirectory, "autoconfig"),
                ["input_autodetect_enable"] = "true",
                ["video_fullscreen"] = "true"
            }, overwrite: true);
            // Core options are seeded only once: existing keys keep the player's values, and only
            // missing ones are added.
            WriteConfigValues(coreOptionsPath, LibretroPlatformPolicyCatalog.Resolve(core).InitialCoreOptions, overwrite: false);
            if (string.Equals(Path.GetExtension(content.EntryFilePath), ".zip", StringComparison.OrdinalIgnoreCase))
                contentOverride = ExposeZipEntry(content.EntryFilePath, core, Path.Combine(configDirectory, "content"));
        }

        // For this game the override becomes the NP2kai command file, using the exposed image or
        // the original entry as the hard disk. Without a command file the earlier override stays.
        if (core.Platform == "pc98" && IsYuNo(game))
            contentOverride = PrepareYuNoBoot(contentOverride ?? content.EntryFilePath, Path.Combine(systemDirectory, "np2kai"), configDirectory, prepare) ?? contentOverride;

        return new LibretroLaunchContext(GetCorePath(executablePath, core), configPath, contentOverride);
    }

    /// <summary>The core's file in the runtime's cores folder.</summary>
    internal static string GetCorePath(string executablePath, LibretroCoreDescriptor core)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(executablePath))!, "cores", core.FileName);

    /// <summary>
    /// Matches by id, or by a title that contains "yuno" once non-alphanumerics are dropped and it
    /// is lower-cased, so spaces or dashes between the letters still match.
    /// </summary>
    private static bool IsYuNo(FolioSpaceGame game)
        => string.Equals(game.Id, "18611", StringComparison.Ordinal) ||
           new string((game.Title ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray())
               .Contains("yuno", StringComparison.Ordinal);

    /// <summary>
    /// Copies the user's DOS boot disk into the game's folder, so the emulator never writes to the shared
    /// firmware, and writes an NP2kai command file that boots it with the game image (extracted from a ZIP) as the hard disk.
    /// </summary>
    private static string? PrepareYuNoBoot(string hardDiskImage, string firmwareDirectory, string configDirectory, bool prepare)
    {
        var commandFile = Path.Combine(configDirectory, "yuno.cmd");
        var bootDisk = Path.Combine(firmwareDirectory, "dos62_system.fdi");
        // Without the boot disk in firmware nothing is written, and an earlier command file is
        // still returned if it exists.
        if (prepare && File.Exists(bootDisk))
        {
            var privateBootDisk = Path.Combine(configDirectory, "dos62_system.fdi");
            Directory.CreateDirectory(configDirectory);
            // An existing private copy holds the emulator's writes and is kept.
            if (!File.Exists(privateBootDisk))
                File.Copy(bootDisk, privateBootDisk);
            LauncherDataFiles.WriteText(commandFile, $"np2kai \"{privateBootDisk}\" \"{hardDiskImage}\"{Environment.NewLine}");
        }

        return File.Exists(commandFile) ? commandFile : null;
    }

    /// <summary>Extracts the first entry whose extension the core accepts (other than archives) beside the config.</summary>
    private static string? ExposeZipEntry(string zipPath, LibretroCoreDescriptor core, string targetDirectory)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // An entry with an empty Name is a directory. Nested archives are skipped, and the
            // first match in archive order wins.
            var entry = archive.Entries.FirstOrDefault(item =>
                item.Name.Length > 0 &&
                Path.GetExtension(item.Name) is var extension &&
                core.ContentExtensions.Contains(extension) &&
                !string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".7z", StringComparison.OrdinalIgnoreCase));
            if (entry is null)
                return null;

            // Only the file name is used, so folders inside the ZIP are flattened into the target
            // directory.
            var name = Path.GetFileName(entry.Name);
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..")
                throw new IOException($"The ZIP entry name '{entry.FullName}' is not a safe file name.");
            var target = Path.Combine(targetDirectory, name);
            Directory.CreateDirectory(targetDirectory);
            // The copy is overwritten each time, so it follows the current ZIP.
            entry.ExtractToFile(target, overwrite: true);
            return target;
        }
        catch (InvalidDataException exception)
        {
            // Rethrown as IOException, with the original kept as the inner exception.
            throw new IOException($"The catalog ZIP could not be read: {exception.Message}", exception);
        }
    }

    /// <summary>Sets <c>key = "value"</c> lines of a RetroArch-style config, keeping every other line.</summary>
    private static void WriteConfigValues(string path, IReadOnlyDictionary<string, string> values, bool overwrite)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var written = new HashSet<string>(StringComparer.Ordinal);
        // Keys compare exactly. Lines without '=' (comments and blanks) pass through unchanged.
        for (var index = 0; index < lines.Count; index++)
        {
            var separator = lines[index].IndexOf('=');
            if (separator < 0) continue;
            var key = lines[index][..separator].Trim();
            if (!values.TryGetValue(key, out var value)) continue;
            // A key found in the file counts as written even without overwrite, so it keeps its
            // value and is not appended again. Every matching line is replaced, duplicates
            // included.
            written.Add(key);
            if (overwrite) lines[index] = $"{key} = \"{value}\"";
        }

        // Missing keys are appended in dictionary order, with each value in quotes.
        lines.AddRange(values.Where(item => !written.Contains(item.Key)).Select(item => $"{item.Key} = \"{item.Value}\""));
        LauncherDataFiles.WriteText(path, string.Join(Environment.NewLine, lines) + Environment.NewLine);
    }
}
