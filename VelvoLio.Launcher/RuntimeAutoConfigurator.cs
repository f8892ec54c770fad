/*
 * Finds emulator executables on disk and keeps one saved launch profile per runtime kind in the
 * profile store. Each public Ensure method loads the store and reuses a saved profile whose
 * executable still exists, rewriting older PCSX2 arguments when needed. Otherwise it runs
 * discovery over a candidate path list and saves the first executable found. Default candidates
 * come from an environment variable, folders beside the application, and external build folders
 * under up to twelve ancestor directories of both the application base directory and the current
 * directory. A Flycast profile that points at the retired build is always rediscovered rather than
 * reused.
 */
namespace VelvoLio.Launcher;

/// <summary>
/// Detects supported emulator runtimes and stores their launch profiles.
/// Saved profiles that still point at an existing executable are kept,
/// and outdated launch arguments are migrated where supported.
/// </summary>
public static class RuntimeAutoConfigurator
{
    /// <summary>
    /// Passing candidatePaths replaces the default candidate list rather than adding to it, and
    /// profilePath is passed unchanged to the store for both loading and saving.
    /// </summary>
    public static RuntimeAutoConfigurationResult EnsureFlycastProfile(
        string? profilePath = null,
        IEnumerable<string>? candidatePaths = null)
    {
        // Discovery is passed as a delegate, so the disk search runs only when the saved profile
        // cannot be reused.
        return EnsureProfile(RuntimeKind.Flycast, "Flycast", profilePath, () => DiscoverFlycast(candidatePaths));
    }

    public static RuntimeAutoConfigurationResult EnsureSupermodelProfile(
        string? profilePath = null,
        IEnumerable<string>? candidatePaths = null)
    {
        return EnsureProfile(RuntimeKind.Supermodel, "Supermodel", profilePath, () => DiscoverSupermodel(candidatePaths));
    }

    public static RuntimeAutoConfigurationResult EnsureMameProfile(
        string? profilePath = null,
        IEnumerable<string>? candidatePaths = null)
    {
        return EnsureProfile(RuntimeKind.Mame, "MAME", profilePath, () => DiscoverMame(candidatePaths));
    }

    public static RuntimeAutoConfigurationResult EnsureDosboxStagingProfile(
        string? profilePath = null,
        IEnumerable<string>? candidatePaths = null)
    {
        return EnsureProfile(RuntimeKind.DosboxStaging, "DOSBox Staging", profilePath, () => DiscoverDosboxStaging(candidatePaths));
    }

    public static RuntimeAutoConfigurationResult EnsureLibretroProfile(
        string? profilePath = null,
        IEnumerable<string>? candidatePaths = null)
    {
        return EnsureProfile(RuntimeKind.Libretro, "RetroArch/Libretro", profilePath, () => DiscoverLibretro(candidatePaths));
    }

    public static RuntimeAutoConfigurationResult EnsureDolphinProfile(
        string? profilePath = null,
        IEnumerable<string>? candidatePaths = null)
    {
        return EnsureProfile(RuntimeKind.Dolphin, "Dolphin", profilePath, () => DiscoverDolphin(candidatePaths));
    }

    public static RuntimeAutoConfigurationResult EnsurePcsx2Profile(
        string? profilePath = null,
        IEnumerable<string>? candidatePaths = null)
    {
        return EnsureProfile(RuntimeKind.Pcsx2, "PCSX2", profilePath, () => DiscoverPcsx2(candidatePaths));
    }

    public static RuntimeAutoConfigurationResult EnsurePpssppProfile(
        string? profilePath = null,
        IEnumerable<string>? candidatePaths = null)
    {
        return EnsureProfile(RuntimeKind.Ppsspp, "PPSSPP", profilePath, () => DiscoverPpsspp(candidatePaths));
    }

    /// <summary>
    /// Returns Ready with the saved profile, Ready with a migrated or newly discovered profile that
    /// has been saved, or NotFound with every path that discovery checked.
    /// </summary>
    private static RuntimeAutoConfigurationResult EnsureProfile(
        RuntimeKind kind,
        string displayName,
        string? profilePath,
        Func<RuntimeDiscoveryResult> discoverRuntime)
    {
        var config = RuntimeProfileStore.Load(profilePath);
        // Only the first stored profile of this kind is considered; any later duplicates are
        // ignored.
        var existing = config.Runtimes.FirstOrDefault(profile => profile.Kind == kind);

        // A null or blank saved path makes IsRetiredFlycastBuild return false, so a missing
        // profile never counts as retired.
        var replacingRetiredFlycastBuild = kind == RuntimeKind.Flycast && IsRetiredFlycastBuild(existing?.ExecutablePath);
        // A saved profile is reused only if its executable file still exists; a missing file falls
        // through to a fresh discovery.
        if (existing != null && File.Exists(existing.ExecutablePath) && !replacingRetiredFlycastBuild)
        {
            var migrated = MigrateConfiguredProfile(existing);
            // Migration returns the same argument list for non-PCSX2 or already-current profiles,
            // so nothing is written back. The comparison ignores case, so arguments that differ
            // only in case are not treated as a change.
            if (!migrated.Arguments.SequenceEqual(existing.Arguments, StringComparer.OrdinalIgnoreCase))
            {
                RuntimeProfileStore.Upsert(migrated, profilePath);
                return RuntimeAutoConfigurationResult.Ready(
                    migrated,
                    profileWasSaved: true,
                    message: $"Migrated the saved {displayName} launch profile to the supported command-line contract.");
            }

            return RuntimeAutoConfigurationResult.Ready(
                existing,
                profileWasSaved: false,
                message: $"{displayName} is already configured.");
        }

        // If discovery fails, the stale saved profile is not removed from the store; the result
        // only reports the missing path.
        var discovery = discoverRuntime();
        if (!discovery.Found || discovery.Profile == null)
        {
            // The leading space lets this text follow the discovery message directly, so both
            // reasons appear in one sentence pair.
            var missingExisting = existing == null
                ? string.Empty
                : $" The configured executable is missing: {existing.ExecutablePath}";
            return RuntimeAutoConfigurationResult.NotFound(
                kind,
                discovery.CheckedPaths,
                discovery.Message + missingExisting);
        }

        // A newly discovered profile is always reported as saved, including when it replaces a
        // retired Flycast build.
        RuntimeProfileStore.Upsert(discovery.Profile, profilePath);
        var message = replacingRetiredFlycastBuild
            ? "Replaced the retired local Flycast build. " + discovery.Message
            : discovery.Message;
        return RuntimeAutoConfigurationResult.Ready(discovery.Profile, profileWasSaved: true, message);
    }

    private static RuntimeProfile MigrateConfiguredProfile(RuntimeProfile profile)
    {
        // Rewrite only older PCSX2 launch-only settings and preserve any
        // other additive arguments.
        if (profile.Kind != RuntimeKind.Pcsx2)
            return profile;

        // A profile that has -portable, -batch and {pcsx2Boot} and no -datapath is left as is. The
        // position of {pcsx2Boot} and the presence of -fullscreen are not checked.
        if (profile.Arguments.Contains("-portable", StringComparer.OrdinalIgnoreCase)
            && profile.Arguments.Contains("-batch", StringComparer.OrdinalIgnoreCase)
            && profile.Arguments.Contains("{pcsx2Boot}", StringComparer.Ordinal)
            && !profile.Arguments.Contains("-datapath", StringComparer.OrdinalIgnoreCase))
            return profile;

        // Copies every argument the rebuilt list does not manage itself, keeping their order, so
        // user-added options survive.
        var migrated = new List<string>();
        for (var index = 0; index < profile.Arguments.Count; index++)
        {
            var argument = profile.Arguments[index];

            // -datapath is dropped together with the value that follows it. If it is the last
            // argument, only the flag itself is dropped.
            if (string.Equals(argument, "-datapath", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 < profile.Arguments.Count)
                    index++;
                continue;
            }

            // These tokens are removed because the rebuilt list adds its own mode flags and ends
            // with {pcsx2Boot}. Dropping them here prevents duplicates and old entry-file forms.
            if (string.Equals(argument, "-fullscreen", StringComparison.OrdinalIgnoreCase)
                || string.Equals(argument, "-batch", StringComparison.OrdinalIgnoreCase)
                || string.Equals(argument, "-portable", StringComparison.OrdinalIgnoreCase)
                || string.Equals(argument, "-elf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(argument, "--", StringComparison.Ordinal)
                || string.Equals(argument, "{pcsx2Boot}", StringComparison.Ordinal)
                || string.Equals(argument, "{entryFile}", StringComparison.Ordinal))
            {
                continue;
            }

            migrated.Add(argument);
        }

        // Example: ["-batch", "-datapath", "D:\data", "-nogui", "{entryFile}"] leaves ["-nogui"]
        // and becomes ["-fullscreen", "-batch", "-portable", "-nogui", "{pcsx2Boot}"]. The with
        // expression keeps the profile's other properties.
        return profile with
        {
            Arguments = ["-fullscreen", "-batch", "-portable", .. migrated, "{pcsx2Boot}"]
        };
    }

    /// <summary>
    /// Placeholder tokens in braces are stored in the profile exactly as written here.
    /// </summary>
    public static RuntimeDiscoveryResult DiscoverFlycast(IEnumerable<string>? candidatePaths = null)
    {
        return DiscoverRuntime(
            RuntimeKind.Flycast,
            "Flycast",
            ["-config", "window:fullscreen=yes", "{entryFile}"],
            candidatePaths ?? GetDefaultFlycastCandidates());
    }

    public static RuntimeDiscoveryResult DiscoverSupermodel(IEnumerable<string>? candidatePaths = null)
    {
        return DiscoverRuntime(
            RuntimeKind.Supermodel,
            "Supermodel",
            ["-fullscreen", "-input-system=xinput", "{entryFile}"],
            candidatePaths ?? GetDefaultSupermodelCandidates());
    }

    /// <summary>
    /// MAME takes a ROM set name plus a rompath directory rather than a single entry file.
    /// </summary>
    public static RuntimeDiscoveryResult DiscoverMame(IEnumerable<string>? candidatePaths = null)
    {
        return DiscoverRuntime(
            RuntimeKind.Mame,
            "MAME",
            ["-nowindow", "{romSetName}", "-rompath", "{contentDirectory}"],
            candidatePaths ?? GetDefaultMameCandidates());
    }

    public static RuntimeDiscoveryResult DiscoverDosboxStaging(IEnumerable<string>? candidatePaths = null)
    {
        return DiscoverRuntime(
            RuntimeKind.DosboxStaging,
            "DOSBox Staging",
            // Start fullscreen and ignore DOSBox's per-user and current-
            // directory configuration files.
            ["--fullscreen", "-noprimaryconf", "-nolocalconf", "{dosboxConfig}", "{entryFile}"],
            candidatePaths ?? GetDefaultDosboxStagingCandidates());
    }

    public static RuntimeDiscoveryResult DiscoverLibretro(IEnumerable<string>? candidatePaths = null)
    {
        return DiscoverRuntime(
            RuntimeKind.Libretro,
            "RetroArch/Libretro",
            // The launcher passes a dedicated config, never the user-level one.
            ["--fullscreen", "-L", "{libretroCore}", "--config={libretroConfig}", "{entryFile}"],
            candidatePaths ?? GetDefaultLibretroCandidates());
    }

    public static RuntimeDiscoveryResult DiscoverDolphin(IEnumerable<string>? candidatePaths = null)
    {
        return DiscoverRuntime(
            RuntimeKind.Dolphin,
            "Dolphin",
            // -b runs without Dolphin's main window; -u points Dolphin at a
            // dedicated user directory.
            ["-b", "-e", "{entryFile}", "-u", "{dolphinUserDirectory}"],
            candidatePaths ?? GetDefaultDolphinCandidates());
    }

    public static RuntimeDiscoveryResult DiscoverPcsx2(IEnumerable<string>? candidatePaths = null)
    {
        return DiscoverRuntime(
            RuntimeKind.Pcsx2,
            "PCSX2",
            // Keep portable/batch mode and place the boot option last.
            ["-fullscreen", "-batch", "-portable", "{pcsx2Boot}"],
            candidatePaths ?? GetDefaultPcsx2Candidates());
    }

    public static RuntimeDiscoveryResult DiscoverPpsspp(IEnumerable<string>? candidatePaths = null)
    {
        return DiscoverRuntime(
            RuntimeKind.Ppsspp,
            "PPSSPP",
            ["--fullscreen", "--pause-menu-exit", "{entryFile}"],
            candidatePaths ?? GetDefaultPpssppCandidates());
    }

    /// <summary>
    /// Walks the candidates in order and stops at the first existing executable. The returned
    /// checked paths run up to and include that hit.
    /// </summary>
    private static RuntimeDiscoveryResult DiscoverRuntime(
        RuntimeKind kind,
        string displayName,
        IReadOnlyList<string> arguments,
        IEnumerable<string> candidatePaths)
    {
        var checkedPaths = new List<string>();
        foreach (var raw in candidatePaths)
        {
            // Blank candidates, such as an unset environment variable, are skipped without being
            // recorded as checked.
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            string exe;
            // Environment variables are expanded first, then relative paths resolve against the
            // current directory. A malformed path is skipped silently and is not recorded.
            try { exe = Path.GetFullPath(Environment.ExpandEnvironmentVariables(raw)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            // Duplicates are found without regard to case, so the same file listed by both the
            // environment override and a default location is checked only once.
            if (checkedPaths.Contains(exe, StringComparer.OrdinalIgnoreCase))
                continue;
            checkedPaths.Add(exe);

            if (!File.Exists(exe))
                continue;

            // The executable's own folder becomes the profile's working directory. A candidate is
            // rejected if that folder cannot be found.
            var executableDirectory = Path.GetDirectoryName(exe);
            if (string.IsNullOrWhiteSpace(executableDirectory) || !Directory.Exists(executableDirectory))
                continue;

            return RuntimeDiscoveryResult.Success(
                new RuntimeProfile(kind, exe, executableDirectory, arguments),
                checkedPaths,
                $"Detected {displayName}: {exe}");
        }

        // Reached when the list is empty or nothing in it exists. The checked paths let callers
        // show where the search looked.
        return RuntimeDiscoveryResult.NotFound(
            checkedPaths,
            $"{displayName} was not found in the configured, bundled, or project build locations.");
    }

    /// <summary>
    /// Unlike the other runtimes, Flycast checks project build folders before the bundled runtime
    /// folders.
    /// </summary>
    private static IEnumerable<string> GetDefaultFlycastCandidates()
    {
        var environment = Environment.GetEnvironmentVariable("VELVOLIO_FLYCAST_PATH");
        if (!string.IsNullOrWhiteSpace(environment))
            yield return environment;

        // Example: with base directory C:\app\bin this yields
        // C:\app\bin\external\build\flycast-2.6\flycast.exe, then the same path under C:\app and
        // under C:\. The case-insensitive Distinct drops ancestors shared with the current
        // directory.
        foreach (var root in EnumerateParentDirectories(AppContext.BaseDirectory)
                     .Concat(EnumerateParentDirectories(Environment.CurrentDirectory))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return Path.Combine(root, "external", "build", "flycast-2.6", "flycast.exe");
        }

        // Bundled locations come last here, so a project build found under any ancestor takes
        // precedence.
        yield return Path.Combine(AppContext.BaseDirectory, "runtime", "flycast", "flycast.exe");
        yield return Path.Combine(AppContext.BaseDirectory, "flycast.exe");
    }

    /// <summary>
    /// Detects the retired build by path suffix after turning forward slashes into backslashes and
    /// trimming trailing backslashes. For example, D:/src/flycast-vs2026/Release/flycast.exe
    /// matches.
    /// </summary>
    private static bool IsRetiredFlycastBuild(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
            return false;

        return executablePath.Replace('/', '\\').TrimEnd('\\')
            .EndsWith(@"\flycast-vs2026\Release\flycast.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Supermodel checks the environment override, then bundled folders, then three build or source
    /// locations under each ancestor.
    /// </summary>
    private static IEnumerable<string> GetDefaultSupermodelCandidates()
    {
        var environment = Environment.GetEnvironmentVariable("VELVOLIO_SUPERMODEL_PATH");
        if (!string.IsNullOrWhiteSpace(environment))
            yield return environment;

        yield return Path.Combine(AppContext.BaseDirectory, "runtime", "supermodel", "Supermodel.exe");
        yield return Path.Combine(AppContext.BaseDirectory, "Supermodel.exe");

        foreach (var root in EnumerateParentDirectories(AppContext.BaseDirectory)
                     .Concat(EnumerateParentDirectories(Environment.CurrentDirectory))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Under each ancestor, the build output is checked before the two source-tree
            // locations.
            yield return Path.Combine(root, "external", "build", "supermodel", "Supermodel.exe");
            yield return Path.Combine(root, "external", "src", "supermodel", "bin", "Supermodel.exe");
            yield return Path.Combine(root, "external", "src", "supermodel", "Supermodel.exe");
        }
    }

    /// <summary>
    /// Same order as Supermodel: override, bundled, then build and source folders under each
    /// ancestor.
    /// </summary>
    private static IEnumerable<string> GetDefaultMameCandidates()
    {
        var environment = Environment.GetEnvironmentVariable("VELVOLIO_MAME_PATH");
        if (!string.IsNullOrWhiteSpace(environment))
            yield return environment;

        yield return Path.Combine(AppContext.BaseDirectory, "runtime", "mame", "mame.exe");
        yield return Path.Combine(AppContext.BaseDirectory, "mame.exe");

        foreach (var root in EnumerateParentDirectories(AppContext.BaseDirectory)
                     .Concat(EnumerateParentDirectories(Environment.CurrentDirectory))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return Path.Combine(root, "external", "build", "mame", "mame.exe");
            yield return Path.Combine(root, "external", "src", "mame", "mame.exe");
        }
    }

    /// <summary>
    /// The second ancestor candidate points into a release build folder inside the source tree.
    /// </summary>
    private static IEnumerable<string> GetDefaultDosboxStagingCandidates()
    {
        var environment = Environment.GetEnvironmentVariable("VELVOLIO_DOSBOX_STAGING_PATH");
        if (!string.IsNullOrWhiteSpace(environment))
            yield return environment;

        yield return Path.Combine(AppContext.BaseDirectory, "runtime", "dosbox-staging", "dosbox.exe");
        yield return Path.Combine(AppContext.BaseDirectory, "dosbox.exe");

        foreach (var root in EnumerateParentDirectories(AppContext.BaseDirectory)
                     .Concat(EnumerateParentDirectories(Environment.CurrentDirectory))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return Path.Combine(root, "external", "build", "dosbox-staging", "dosbox.exe");
            yield return Path.Combine(root, "external", "src", "dosbox-staging", "build", "release", "dosbox.exe");
        }
    }

    /// <summary>
    /// Under each ancestor, the runtime folder is checked before the versioned RetroArch-Win64
    /// folder.
    /// </summary>
    private static IEnumerable<string> GetDefaultLibretroCandidates()
    {
        var environment = Environment.GetEnvironmentVariable("VELVOLIO_RETROARCH_PATH");
        if (!string.IsNullOrWhiteSpace(environment))
            yield return environment;

        yield return Path.Combine(AppContext.BaseDirectory, "runtime", "libretro", "retroarch.exe");
        yield return Path.Combine(AppContext.BaseDirectory, "retroarch.exe");

        foreach (var root in EnumerateParentDirectories(AppContext.BaseDirectory)
                     .Concat(EnumerateParentDirectories(Environment.CurrentDirectory))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return Path.Combine(root, "external", "build", "libretro", "runtime", "retroarch.exe");
            yield return Path.Combine(root, "external", "build", "retroarch-1.22.2", "RetroArch-Win64", "retroarch.exe");
        }
    }

    /// <summary>
    /// Dolphin has a single build location under each ancestor, checked after the override and
    /// bundled folders.
    /// </summary>
    private static IEnumerable<string> GetDefaultDolphinCandidates()
    {
        var environment = Environment.GetEnvironmentVariable("VELVOLIO_DOLPHIN_PATH");
        if (!string.IsNullOrWhiteSpace(environment))
            yield return environment;

        yield return Path.Combine(AppContext.BaseDirectory, "runtime", "dolphin", "Dolphin.exe");
        yield return Path.Combine(AppContext.BaseDirectory, "Dolphin.exe");

        foreach (var root in EnumerateParentDirectories(AppContext.BaseDirectory)
                     .Concat(EnumerateParentDirectories(Environment.CurrentDirectory))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return Path.Combine(root, "external", "build", "dolphin", "Dolphin.exe");
        }
    }

    /// <summary>
    /// Looks for the pcsx2-qt executable in the override, bundled and build locations, in that
    /// order.
    /// </summary>
    private static IEnumerable<string> GetDefaultPcsx2Candidates()
    {
        var environment = Environment.GetEnvironmentVariable("VELVOLIO_PCSX2_PATH");
        if (!string.IsNullOrWhiteSpace(environment))
            yield return environment;

        yield return Path.Combine(AppContext.BaseDirectory, "runtime", "pcsx2", "pcsx2-qt.exe");
        yield return Path.Combine(AppContext.BaseDirectory, "pcsx2-qt.exe");

        foreach (var root in EnumerateParentDirectories(AppContext.BaseDirectory)
                     .Concat(EnumerateParentDirectories(Environment.CurrentDirectory))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return Path.Combine(root, "external", "build", "pcsx2", "pcsx2-qt.exe");
        }
    }

    /// <summary>
    /// Looks for the 64-bit PPSSPP Windows executable in the override, bundled and build locations,
    /// in that order.
    /// </summary>
    private static IEnumerable<string> GetDefaultPpssppCandidates()
    {
        var environment = Environment.GetEnvironmentVariable("VELVOLIO_PPSSPP_PATH");
        if (!string.IsNullOrWhiteSpace(environment))
            yield return environment;

        yield return Path.Combine(AppContext.BaseDirectory, "runtime", "ppsspp", "PPSSPPWindows64.exe");
        yield return Path.Combine(AppContext.BaseDirectory, "PPSSPPWindows64.exe");

        foreach (var root in EnumerateParentDirectories(AppContext.BaseDirectory)
                     .Concat(EnumerateParentDirectories(Environment.CurrentDirectory))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return Path.Combine(root, "external", "build", "ppsspp", "PPSSPPWindows64.exe");
        }
    }

    /// <summary>
    /// Yields the start directory and then its parents, at most twelve entries. For example, C:\a\b
    /// yields C:\a\b, then C:\a, then C:\.
    /// </summary>
    private static IEnumerable<string> EnumerateParentDirectories(string startPath)
    {
        DirectoryInfo? directory;
        // Because this is an iterator, the path check runs on first enumeration, and a malformed
        // start path yields no directories rather than throwing.
        try { directory = new DirectoryInfo(Path.GetFullPath(startPath)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { yield break; }
        var depth = 0;
        // The depth cap bounds the search on very deep paths. The parent of a root directory is
        // null, which also ends the loop.
        while (directory != null && depth < 12)
        {
            yield return directory.FullName;
            depth++;
            directory = directory.Parent;
        }
    }
}
