/*
 * Builds a pre-launch report of info, warning and error items for a planned emulator launch,
 * without starting the emulator. Evaluate first rejects a plan that is not ready. It then checks
 * that the runtime executable, main file, entry file and each dependency exist, and passes one
 * shared item list to a single runtime-specific method chosen by the plan's runtime kind. Those
 * methods inspect the runtime folder, the entry extension, the launch arguments, writable
 * workspaces and user-supplied firmware, and they append items instead of throwing. File-system
 * failures of the caught kinds become error items. Small helpers resolve the shared Libretro
 * system folder, parse CUE sheets and test for non-empty files.
 */
using System.IO.Compression;
using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

/// <summary>
/// The class holds no mutable state: each method works only on its arguments and the read-only name
/// tables below, so Evaluate can be called repeatedly for the same plan.
/// </summary>
public static class RuntimePrerequisiteDiagnostics
{
    /// <summary>
    /// Saturn BIOS names, tried in this order inside the shared system directory. The first one
    /// that exists is reported, and its size is not checked.
    /// </summary>
    private static readonly string[] SaturnBiosNames = ["sega_101.bin", "mpr-17933.bin"];
    /// <summary>
    /// Sega CD regional BIOS names. Any one non-empty file clears the error, and each absent or
    /// empty name is listed in a region-coverage warning.
    /// </summary>
    private static readonly string[] SegaCdBiosNames = ["bios_CD_E.bin", "bios_CD_U.bin", "bios_CD_J.bin"];
    /// <summary>
    /// Extensions accepted for Neo Geo CD BIOS candidates, compared ignoring case, when the neocd
    /// folder and all its subfolders are searched.
    /// </summary>
    private static readonly string[] NeoCdBiosExtensions = [".bin", ".rom", ".zip"];
    /// <summary>
    /// PC Engine CD system card names in preference order. The first non-empty file wins, so
    /// syscard3.pce is chosen whenever it is usable, and choosing any other card adds a warning.
    /// </summary>
    private static readonly string[] PceCdSystemCardNames = ["syscard3.pce", "syscard2.pce", "syscard1.pce", "gexpress.pce"];
    /// <summary>
    /// Region folder names under the Dolphin user directory's GC folder, where an optional IPL.bin
    /// is looked for in each.
    /// </summary>
    private static readonly string[] GameCubeIplRegions = ["USA", "EUR", "JAP"];
    /// <summary>
    /// Extensions, compared ignoring case, that a file directly in the PCSX2 bios folder must have
    /// to count as a BIOS candidate.
    /// </summary>
    private static readonly string[] Pcsx2BiosExtensions = [".bin", ".rom0"];

    /// <summary>
    /// Returns a report for the plan's runtime. The generic file checks run before the
    /// runtime-specific ones, so their items come first in the list.
    /// </summary>
    public static RuntimePrerequisiteReport Evaluate(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        RuntimeLaunchPlan plan)
    {
        var items = new List<RuntimeDiagnosticItem>();
        // A plan that is not ready, has no runtime, or has a blank executable path yields exactly
        // one error carrying the plan's own message. All file checks are skipped, because every
        // later check depends on the executable path.
        if (!plan.IsReady || plan.Runtime is null || string.IsNullOrWhiteSpace(plan.ExecutablePath))
        {
            items.Add(RuntimeDiagnosticItem.Error(plan.Message));
            return RuntimePrerequisiteReport.Create(plan.Runtime, items);
        }

        // These generic checks test existence only. A zero-length executable or content file still
        // counts as ready here.
        AddFileCheck(items, plan.ExecutablePath, "Runtime executable");
        AddFileCheck(items, cachedContent.MainFilePath, "Cached main file");
        AddFileCheck(items, cachedContent.EntryFilePath, "Launch entry file");
        foreach (var dependency in cachedContent.DependencyPaths)
        {
            AddFileCheck(items, dependency, "Cached dependency");
        }

        // At most one of these branches runs. A runtime kind that is not listed gets only the
        // generic file checks.
        if (plan.Runtime is RuntimeKind.Flycast)
        {
            AddFlycastDiagnostics(game, cachedContent, plan.ExecutablePath, items);
        }
        else if (plan.Runtime is RuntimeKind.Supermodel)
        {
            AddSupermodelDiagnostics(game, cachedContent, plan.ExecutablePath, items);
        }
        else if (plan.Runtime is RuntimeKind.Mame)
        {
            AddMameDiagnostics(game, cachedContent, plan, items);
        }
        else if (plan.Runtime is RuntimeKind.DosboxStaging)
        {
            AddDosboxStagingDiagnostics(game, cachedContent, plan, items);
        }
        else if (plan.Runtime is RuntimeKind.Libretro)
        {
            AddLibretroDiagnostics(game, cachedContent, plan, items);
        }
        else if (plan.Runtime is RuntimeKind.Dolphin)
        {
            AddDolphinDiagnostics(game, cachedContent, plan, items);
        }
        else if (plan.Runtime is RuntimeKind.Pcsx2)
        {
            AddPcsx2Diagnostics(game, cachedContent, plan, items);
        }
        else if (plan.Runtime is RuntimeKind.Ppsspp)
        {
            AddPpssppDiagnostics(game, cachedContent, plan, items);
        }

        return RuntimePrerequisiteReport.Create(plan.Runtime, items);
    }

    /// <summary>
    /// Checks a PSP launch: platform, bundled asset files, entry extension, the Memory Stick
    /// redirect and its placement, and the required arguments. Only a missing runtime folder or a
    /// failed workspace resolve stops early. A wrong platform adds an error but lets every later
    /// check run.
    /// </summary>
    private static void AddPpssppDiagnostics(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        RuntimeLaunchPlan plan,
        List<RuntimeDiagnosticItem> items)
    {
        if (!PpssppRuntimeWorkspace.IsPlayStationPortable(game))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The PPSSPP profile accepts PlayStation Portable catalog entries only."));
        }

        // GetDirectoryName gives null or empty for a root or bare path. That leaves no folder to
        // combine the asset paths with, so the method stops after one error.
        var runtimeDirectory = Path.GetDirectoryName(plan.ExecutablePath);
        if (string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            items.Add(RuntimeDiagnosticItem.Error("PPSSPP executable has no parent directory."));
            return;
        }

        // The asset files are expected under assets beside the executable, and each missing file
        // becomes its own error.
        AddFileCheck(items, Path.Combine(runtimeDirectory, "assets", "compat.ini"), "PPSSPP compatibility database");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "assets", "lang", "en_US.ini"), "PPSSPP language data");
        AddFileCheck(items, Path.Combine(
            runtimeDirectory,
            "assets",
            "flash0",
            "font",
            "jpn0.pgf"), "PPSSPP open-source HLE font data");

        // An entry with no extension yields an empty string, which shows as '' in the error. The
        // supported list is sorted only for display.
        var extension = Path.GetExtension(cachedContent.EntryFilePath);
        if (!PpssppRuntimeWorkspace.SupportedContentExtensions.Contains(extension))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                $"PPSSPP does not accept the '{extension}' PSP entry format in VelvoLio. Expected: " +
                $"{string.Join(", ", PpssppRuntimeWorkspace.SupportedContentExtensions.OrderBy(value => value))}. Generic archives are intentionally rejected."));
        }
        else
        {
            items.Add(RuntimeDiagnosticItem.Info(
                "PPSSPP PlayStation Portable entry format is supported: " + extension.ToLowerInvariant()));
        }

        PpssppLaunchContext context;
        try
        {
            // Only the four listed exception types are turned into an error item. That error ends
            // the PSP checks, because the resolved context is needed for every remaining step.
            context = PpssppRuntimeWorkspace.Resolve(plan.ExecutablePath, false);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is ArgumentException ||
            exception is NotSupportedException)
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The PPSSPP Memory Stick workspace could not be inspected: " + exception.Message));
            return;
        }

        // The workspace type decides whether installed.txt already points Memory Stick data at the
        // managed directory. A not-ready result is an error that names the file preparation would
        // create.
        if (!PpssppRuntimeWorkspace.IsInstalledFileReady(
            context.InstalledFilePath,
            context.MemoryStickDirectory))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                $"PPSSPP's installed.txt must redirect Memory Stick data to the managed directory. " +
                $"Use Prepare runtime launch to create: {context.InstalledFilePath}"));
        }
        else
        {
            items.Add(RuntimeDiagnosticItem.Info(
                "PPSSPP Memory Stick redirect is ready: " + context.MemoryStickDirectory));
        }

        // The trailing separator makes the prefix test match only paths inside the cache folder.
        // With a cache at C:\c\game, the path C:\c\game\ms is caught, while the sibling
        // C:\c\game2\ms is not.
        var contentRoot = Path.GetFullPath(cachedContent.DirectoryPath).TrimEnd(Path.DirectorySeparatorChar) +
                          Path.DirectorySeparatorChar;
        if (context.MemoryStickDirectory.StartsWith(contentRoot, StringComparison.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The PPSSPP writable Memory Stick directory must not be placed inside the verified ROM cache."));
        }
        else
        {
            // Outside the cache, a missing directory is only a warning, because Prepare runtime
            // launch creates it.
            items.Add(Directory.Exists(context.MemoryStickDirectory)
                ? RuntimeDiagnosticItem.Info("Isolated PPSSPP save/config directory is ready: " + context.MemoryStickDirectory)
                : RuntimeDiagnosticItem.Warning(
                    "The isolated PPSSPP save/config directory will be created by Prepare runtime launch: " +
                    context.MemoryStickDirectory));
        }

        // Both tests only check that the values appear somewhere in the argument list, ignoring
        // case. Their order and position are not checked.
        if (!plan.Arguments.Contains("--pause-menu-exit", StringComparer.OrdinalIgnoreCase) ||
            !plan.Arguments.Contains(cachedContent.EntryFilePath, StringComparer.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The PPSSPP profile must pass the verified entry file and enable clean pause-menu exit handling."));
        }

        // These two closing items are added on every PPSSPP evaluation that gets past the
        // workspace resolve.
        items.Add(RuntimeDiagnosticItem.Info(
            "PPSSPP uses high-level PSP system emulation; no proprietary PSP BIOS is required or distributed."));
        items.Add(RuntimeDiagnosticItem.Warning(
            "PSP compatibility, graphics backend behavior, and title-specific settings vary; validate only user-owned dumps against the pinned PPSSPP runtime."));
    }

    /// <summary>
    /// Checks a PS2 launch: platform, runtime libraries and databases, entry extension,
    /// portable-mode workspace and BIOS, and the batch and entry arguments. A wrong platform or
    /// extension adds an error but does not stop the later checks.
    /// </summary>
    private static void AddPcsx2Diagnostics(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        RuntimeLaunchPlan plan,
        List<RuntimeDiagnosticItem> items)
    {
        if (!Pcsx2RuntimeWorkspace.IsPlayStation2(game))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The PCSX2 profile accepts PlayStation 2 catalog entries only."));
        }

        // Without a parent folder, none of the runtime-relative paths below can be built, so the
        // method stops.
        var runtimeDirectory = Path.GetDirectoryName(plan.ExecutablePath);
        if (string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            items.Add(RuntimeDiagnosticItem.Error("PCSX2 executable has no parent directory."));
            return;
        }

        // Libraries, the Qt platform plugin and the two resource databases are all checked
        // relative to the executable folder.
        AddFileCheck(items, Path.Combine(runtimeDirectory, "Qt6Core.dll"), "PCSX2 Qt runtime library");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "SDL3.dll"), "PCSX2 SDL controller library");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "QtPlugins", "platforms", "qwindows.dll"), "PCSX2 Windows Qt platform plugin");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "resources", "GameIndex.yaml"), "PCSX2 compatibility database");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "resources", "RedumpDatabase.yaml"), "PCSX2 disc verification database");

        // The extension is kept for the entry-marker choice further down, as well as for this
        // format check.
        var extension = Path.GetExtension(cachedContent.EntryFilePath);
        if (!Pcsx2RuntimeWorkspace.SupportedContentExtensions.Contains(extension))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                $"PCSX2 does not accept the '{extension}' PS2 entry format in VelvoLio. Expected: " +
                $"{string.Join(", ", Pcsx2RuntimeWorkspace.SupportedContentExtensions.OrderBy(value => value))}."));
        }
        else
        {
            items.Add(RuntimeDiagnosticItem.Info(
                "PCSX2 PlayStation 2 entry format is supported: " + extension.ToLowerInvariant()));
        }

        // The data-directory, settings and BIOS checks run only when -portable is among the
        // arguments. Without it, only this error is added for them.
        if (FindArgument(plan.Arguments, "-portable") < 0)
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The PCSX2 profile must use the supported -portable mode; PCSX2 2.6 does not support the former -datapath argument."));
        }
        else
        {
            // The data directory comes from the workspace resolver and must lie outside the
            // content cache. It uses the same trailing-separator prefix test as the other
            // runtimes.
            var context = Pcsx2RuntimeWorkspace.Resolve(plan.ExecutablePath, false);
            var contentRoot = Path.GetFullPath(cachedContent.DirectoryPath).TrimEnd(Path.DirectorySeparatorChar) +
                              Path.DirectorySeparatorChar;
            if (context.DataDirectory.StartsWith(contentRoot, StringComparison.OrdinalIgnoreCase))
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    "The PCSX2 writable data directory must not be placed inside the verified ROM cache."));
            }
            else
            {
                items.Add(Directory.Exists(context.DataDirectory)
                    ? RuntimeDiagnosticItem.Info("Isolated PCSX2 data directory is ready: " + context.DataDirectory)
                    : RuntimeDiagnosticItem.Warning("The isolated PCSX2 data directory will be created by Prepare runtime launch: " + context.DataDirectory));
            }

            // The settings file is looked for under inis beside the executable. Its absence is a
            // warning, because preparation generates it.
            var settingsFile = Path.Combine(runtimeDirectory, "inis", "PCSX2.ini");
            items.Add(File.Exists(settingsFile)
                ? RuntimeDiagnosticItem.Info("PCSX2 portable settings redirect BIOS, saves, states, and logs to the D-drive data workspace: " + settingsFile)
                : RuntimeDiagnosticItem.Warning("PCSX2 portable settings will be generated by Prepare runtime launch."));

            var biosDirectory = Path.Combine(context.DataDirectory, "bios");
            string[] biosFiles;
            try
            {
                // Only files directly in the bios folder are considered, filtered first by
                // extension and then by non-zero length. A missing folder gives an empty array,
                // and so produces the same error as an empty folder.
                biosFiles = Directory.Exists(biosDirectory)
                    ? Directory.EnumerateFiles(biosDirectory, "*", SearchOption.TopDirectoryOnly)
                        .Where(path => Pcsx2BiosExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                        .Where(IsNonEmptyFile)
                        .ToArray()
                    : [];
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is ArgumentException ||
                exception is NotSupportedException)
            {
                // An inspection failure is reported and then treated as finding no BIOS, so the
                // missing-BIOS error below follows it.
                items.Add(RuntimeDiagnosticItem.Error("The PCSX2 BIOS directory could not be inspected: " + exception.Message));
                biosFiles = [];
            }

            if (biosFiles.Length == 0)
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    "PCSX2 requires a BIOS dumped from the user's own PlayStation 2 console. Place its main .bin or .rom0 file under: " + biosDirectory));
            }
            else
            {
                // Candidates are only counted here; their contents are not examined.
                items.Add(RuntimeDiagnosticItem.Info(
                    $"Found {biosFiles.Length} user-supplied PS2 BIOS candidate(s); PCSX2 will perform the final validity and region check."));
            }
        }

        // These argument checks run whatever the -portable result was. Only the first -batch and
        // the first entry marker found are used.
        var batchIndex = FindArgument(plan.Arguments, "-batch");
        // The marker depends on the entry extension. For C:\g\a.elf the path must follow -elf; for
        // C:\g\a.iso it must follow --. With arguments -portable, -batch, --, C:\g\a.iso, batch is
        // at index 1 and the marker at index 2, and index 3 matches the entry, so no error is
        // added.
        var entryMarker = string.Equals(extension, ".elf", StringComparison.OrdinalIgnoreCase) ? "-elf" : "--";
        var entryIndex = FindArgument(plan.Arguments, entryMarker);
        // The bounds test stops the read of the next argument from running past the end when the
        // marker is the last argument.
        if (batchIndex < 0 || entryIndex < 0 ||
            entryIndex + 1 >= plan.Arguments.Count ||
            !string.Equals(plan.Arguments[entryIndex + 1], cachedContent.EntryFilePath, StringComparison.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The PCSX2 profile must use -batch and pass the verified entry file with " + entryMarker + "."));
        }

        items.Add(RuntimeDiagnosticItem.Warning(
            "PCSX2 compatibility, renderer behavior, and required settings vary by title; validate only user-owned disc dumps against the pinned runtime."));
    }

    /// <summary>
    /// Linear search that returns the index of the first argument equal to value, ignoring case, or
    /// -1 if none matches. Later duplicates are never seen.
    /// </summary>
    private static int FindArgument(IReadOnlyList<string> arguments, string value)
    {
        for (var index = 0; index < arguments.Count; index++)
        {
            if (string.Equals(arguments[index], value, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Checks a GameCube launch: platform, runtime tools and DSP data, entry format, playlist
    /// contents, the isolated user directory, optional IPL files, and the batch arguments. Only a
    /// missing runtime folder ends the method early.
    /// </summary>
    private static void AddDolphinDiagnostics(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        RuntimeLaunchPlan plan,
        List<RuntimeDiagnosticItem> items)
    {
        // A non-GameCube entry adds an error, but the remaining checks still run.
        if (!DolphinRuntimeWorkspace.IsGameCube(game))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The Dolphin profile currently accepts GameCube catalog entries only; Wii integration is a later milestone."));
        }

        var runtimeDirectory = Path.GetDirectoryName(plan.ExecutablePath);
        if (string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            items.Add(RuntimeDiagnosticItem.Error("Dolphin executable has no parent directory."));
            return;
        }

        // The command-line tool, Qt files and both DSP data files are expected beside or below the
        // executable.
        AddFileCheck(items, Path.Combine(runtimeDirectory, "DolphinTool.exe"), "Dolphin command-line tool");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "Qt6Core.dll"), "Dolphin Qt runtime library");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "QtPlugins", "platforms", "qwindows.dll"), "Dolphin Windows Qt platform plugin");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "Sys", "GC", "dsp_rom.bin"), "Dolphin open-source GameCube DSP ROM data");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "Sys", "GC", "dsp_coef.bin"), "Dolphin open-source GameCube DSP coefficient data");

        var extension = Path.GetExtension(cachedContent.EntryFilePath);
        if (!DolphinRuntimeWorkspace.SupportedContentExtensions.Contains(extension))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                $"Dolphin does not accept the '{extension}' GameCube entry format in VelvoLio. Expected: " +
                $"{string.Join(", ", DolphinRuntimeWorkspace.SupportedContentExtensions.OrderBy(value => value))}."));
        }
        else
        {
            items.Add(RuntimeDiagnosticItem.Info(
                "Dolphin GameCube entry format is supported: " + extension.ToLowerInvariant()));
        }

        // A playlist entry gets an extra pass that checks every disc it lists.
        if (string.Equals(extension, ".m3u", StringComparison.OrdinalIgnoreCase))
        {
            AddDolphinPlaylistDiagnostics(cachedContent, items);
        }

        // Finds the first -u, ignoring case. The user directory is the argument right after it, so
        // a missing -u, a -u in final position, or a blank following argument is an error.
        var userIndex = -1;
        for (var index = 0; index < plan.Arguments.Count; index++)
        {
            if (string.Equals(plan.Arguments[index], "-u", StringComparison.OrdinalIgnoreCase))
            {
                userIndex = index;
                break;
            }
        }

        if (userIndex < 0 || userIndex + 1 >= plan.Arguments.Count ||
            string.IsNullOrWhiteSpace(plan.Arguments[userIndex + 1]))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The Dolphin profile does not pass an isolated user directory with -u."));
        }
        else
        {
            // The directory is made absolute before the cache-prefix test, so a relative path is
            // compared correctly against the absolute cache root.
            var userDirectory = Path.GetFullPath(plan.Arguments[userIndex + 1]);
            var contentRoot = Path.GetFullPath(cachedContent.DirectoryPath).TrimEnd(Path.DirectorySeparatorChar) +
                              Path.DirectorySeparatorChar;
            if (userDirectory.StartsWith(contentRoot, StringComparison.OrdinalIgnoreCase))
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    "The Dolphin writable user directory must not be placed inside the verified ROM cache."));
            }
            else
            {
                items.Add(Directory.Exists(userDirectory)
                    ? RuntimeDiagnosticItem.Info("Isolated Dolphin user directory is ready: " + userDirectory)
                    : RuntimeDiagnosticItem.Warning("The isolated Dolphin user directory will be created by Prepare runtime launch: " + userDirectory));
            }

            // Looks for GC/<region>/IPL.bin under the user directory for each region. Finding none
            // is informational only. This check runs even when the user directory was flagged as
            // being inside the cache.
            var optionalIpls = GameCubeIplRegions
                .Select(region => Path.Combine(userDirectory, "GC", region, "IPL.bin"))
                .Where(File.Exists)
                .ToArray();
            items.Add(optionalIpls.Length == 0
                ? RuntimeDiagnosticItem.Info("A proprietary GameCube IPL is not required for ordinary titles; VelvoLio does not download or distribute one.")
                : RuntimeDiagnosticItem.Info($"Found {optionalIpls.Length} user-supplied optional GameCube IPL file(s)."));
        }

        // Only the presence of -b, -e and the entry path anywhere in the arguments is checked,
        // ignoring case. Their order is not checked.
        if (!plan.Arguments.Contains("-b", StringComparer.OrdinalIgnoreCase) ||
            !plan.Arguments.Contains("-e", StringComparer.OrdinalIgnoreCase) ||
            !plan.Arguments.Contains(cachedContent.EntryFilePath, StringComparer.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The Dolphin profile must use batch launch and pass the verified entry file with -b -e."));
        }

        items.Add(RuntimeDiagnosticItem.Warning(
            "GameCube compatibility and graphics behavior vary by title; validate only user-owned dumps against the pinned Dolphin runtime."));
    }

    /// <summary>
    /// Validates each disc listed in an .m3u entry. Every problem is reported against its own line,
    /// so one bad line does not hide the others.
    /// </summary>
    private static void AddDolphinPlaylistDiagnostics(
        CachedGameContent cachedContent,
        List<RuntimeDiagnosticItem> items)
    {
        // Two forms of the root are kept: the bare form for resolving relative lines, and the
        // separator-terminated form for the containment test.
        var contentRoot = Path.GetFullPath(cachedContent.DirectoryPath);
        var contentRootPrefix = contentRoot.TrimEnd(Path.DirectorySeparatorChar) +
                                Path.DirectorySeparatorChar;
        string[] referencedPaths;
        try
        {
            // Each line is trimmed and stripped of a leading byte-order mark. Blank lines and
            // lines starting with # are then dropped. A read failure of the caught kinds ends the
            // check with one error.
            referencedPaths = File.ReadLines(cachedContent.EntryFilePath)
                .Select(line => line.Trim().TrimStart('\uFEFF'))
                .Where(line => line.Length > 0 && !line.StartsWith('#'))
                .ToArray();
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is ArgumentException ||
            exception is NotSupportedException)
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "GameCube M3U entry could not be read: " + exception.Message));
            return;
        }

        // A playlist that has only comments or blank lines cannot select a disc, so it is an error
        // and there is nothing left to iterate.
        if (referencedPaths.Length == 0)
        {
            items.Add(RuntimeDiagnosticItem.Error("GameCube M3U entry contains no disc image paths."));
            return;
        }

        foreach (var referencedPath in referencedPaths)
        {
            try
            {
                // Forward slashes become the platform separator before combining. An absolute line
                // replaces the root in Path.Combine, and GetFullPath collapses .. segments, so
                // both kinds can fail the prefix test. For a root of C:\c\g, the line ../x.iso
                // resolves to C:\c\x.iso and is rejected.
                var resolvedPath = Path.GetFullPath(Path.Combine(
                    contentRoot,
                    referencedPath.Replace('/', Path.DirectorySeparatorChar)));
                if (!resolvedPath.StartsWith(contentRootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    items.Add(RuntimeDiagnosticItem.Error(
                        "GameCube M3U references a path outside the verified cache directory: " + referencedPath));
                    continue;
                }

                // A listed disc that passes containment but is not on disk is reported, and the
                // loop moves on to the next line.
                if (!File.Exists(resolvedPath))
                {
                    items.Add(RuntimeDiagnosticItem.Error(
                        "GameCube M3U disc image is missing: " + resolvedPath));
                    continue;
                }

                var referencedExtension = Path.GetExtension(resolvedPath);
                // Each referenced disc must have a supported extension. A nested .m3u is rejected
                // explicitly, even if the supported list includes .m3u.
                if (!DolphinRuntimeWorkspace.SupportedContentExtensions.Contains(referencedExtension) ||
                    string.Equals(referencedExtension, ".m3u", StringComparison.OrdinalIgnoreCase))
                {
                    items.Add(RuntimeDiagnosticItem.Error(
                        "GameCube M3U contains an unsupported disc image format: " + referencedPath));
                    continue;
                }

                items.Add(RuntimeDiagnosticItem.Info(
                    "GameCube M3U disc image is ready: " + resolvedPath));
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is ArgumentException ||
                exception is NotSupportedException)
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    $"GameCube M3U contains an invalid path '{referencedPath}': {exception.Message}"));
            }
        }
    }

    /// <summary>
    /// Checks a RetroArch launch. It resolves the core for the game, verifies the core library,
    /// metadata and controller profiles, the entry extension, and the core and config arguments,
    /// then adds platform-specific firmware and content checks that mostly rely on the shared
    /// system directory derived from the config argument.
    /// </summary>
    private static void AddLibretroDiagnostics(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        RuntimeLaunchPlan plan,
        List<RuntimeDiagnosticItem> items)
    {
        // The core is chosen from the game. With no mapping, nothing else can be checked, so the
        // method returns after one error.
        var core = LibretroCoreCatalog.Resolve(game);
        if (core is null)
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "No Libretro core is mapped for this platform."));
            return;
        }

        var runtimeDirectory = Path.GetDirectoryName(plan.ExecutablePath);
        if (string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            items.Add(RuntimeDiagnosticItem.Error("RetroArch executable has no parent directory."));
            return;
        }

        // The core library is expected under cores and its metadata under info, named by swapping
        // the extension. For example, cores/x_libretro.dll is paired with info/x_libretro.info.
        var expectedCorePath = Path.Combine(runtimeDirectory, "cores", core.FileName);
        AddFileCheck(items, expectedCorePath, core.DisplayName + " Libretro core");
        AddFileCheck(
            items,
            Path.Combine(
                runtimeDirectory,
                "info",
                Path.ChangeExtension(core.FileName, ".info")),
            core.DisplayName + " core metadata");
        AddDirectoryCheck(items, Path.Combine(runtimeDirectory, "autoconfig"), "RetroArch controller profiles");

        var extension = Path.GetExtension(cachedContent.EntryFilePath);
        // Unlike the standalone runtimes, a supported extension adds no info item here; only a
        // mismatch is reported.
        if (!core.ContentExtensions.Contains(extension))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                $"{core.DisplayName} does not accept the '{extension}' entry format. Expected: " +
                $"{string.Join(", ", core.ContentExtensions.OrderBy(value => value))}."));
        }

        // Only the presence of the full core path somewhere in the arguments is checked, ignoring
        // case. The message names -L, but the switch itself is not looked for.
        if (!plan.Arguments.Contains(expectedCorePath, StringComparer.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The RetroArch profile does not pass the selected core with -L."));
        }

        // The first argument starting with --config= is used. Its value after the prefix is the
        // isolated config path, and it is also the anchor for the shared system directory in the
        // firmware checks below. Those checks treat a missing config argument as having no system
        // directory.
        var configArgument = plan.Arguments.FirstOrDefault(argument =>
            argument.StartsWith("--config=", StringComparison.OrdinalIgnoreCase));
        if (configArgument is null)
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The RetroArch profile does not pass an isolated --config file."));
        }
        else
        {
            var configPath = configArgument["--config=".Length..];
            items.Add(File.Exists(configPath)
                ? RuntimeDiagnosticItem.Info("Isolated Libretro save/state configuration is ready: " + configPath)
                : RuntimeDiagnosticItem.Warning("The isolated Libretro save/state configuration will be created by Prepare runtime launch."));

            // Core options are reported only when the platform policy defines initial options. The
            // options file is expected as core-options.cfg in the same folder as the config file.
            var platformPolicy = LibretroPlatformPolicyCatalog.Resolve(core);
            if (platformPolicy.InitialCoreOptions.Count > 0)
            {
                var configDirectory = Path.GetDirectoryName(configPath);
                var coreOptionsPath = configDirectory is not null
                    ? Path.Combine(configDirectory, "core-options.cfg")
                    : null;
                items.Add(coreOptionsPath is not null && File.Exists(coreOptionsPath)
                    ? RuntimeDiagnosticItem.Info($"Per-game {core.DisplayName} compatibility options are ready and existing user edits will be preserved: {coreOptionsPath}")
                    : RuntimeDiagnosticItem.Warning($"Per-game {core.DisplayName} compatibility options will be seeded by Prepare runtime launch."));
            }
        }

        if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Info(
                "RetroArch will safely expose the supported ROM entry from the catalog ZIP to the selected core."));
        }

        // Platform codes are compared with == and pattern constants, so they match only in the
        // exact lower-case spelling used here.
        if (core.Platform == "nes" &&
            string.Equals(extension, ".fds", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Warning(
                "Famicom Disk System content requires a user-supplied disksys.rom in the shared Libretro system directory."));
        }

        if (core.Platform == "snes")
        {
            items.Add(RuntimeDiagnosticItem.Warning(
                "Some SNES enhancement-chip or Satellaview titles require user-supplied firmware; ordinary cartridge titles do not."));
        }

        if (core.Platform == "gba")
        {
            items.Add(RuntimeDiagnosticItem.Info(
                "mGBA provides high-level GBA BIOS services; an optional user-dumped gba_bios.bin can be placed in the shared Libretro system directory for hardware-accurate boot behavior."));
        }

        if (core.Platform is "gb" or "gbc")
        {
            items.Add(RuntimeDiagnosticItem.Info(
                "SameBoy includes its open-source boot ROM implementation; no proprietary Game Boy BIOS is required."));
        }

        if (core.Platform == "ps1")
        {
            AddPlayStationDiagnostics(cachedContent, extension, configArgument, items);
        }

        // N64 entries get a header check on the ROM file, then general compatibility warnings. A
        // 64DD disk (.ndd) also gets a firmware warning, and its extension skips the header check.
        if (core.Platform == "n64")
        {
            AddNintendo64HeaderDiagnostics(
                cachedContent.EntryFilePath,
                extension,
                items);
            items.Add(RuntimeDiagnosticItem.Warning(
                "N64 graphics and timing compatibility varies by title and renderer; validate user-owned content with the packaged Mupen64Plus-Next defaults."));
            if (string.Equals(extension, ".ndd", StringComparison.OrdinalIgnoreCase))
            {
                items.Add(RuntimeDiagnosticItem.Warning(
                    "64DD disk content requires a user-supplied IPL.n64 under the shared Libretro system directory's Mupen64plus folder."));
            }
        }

        if (core.Platform == "pc98")
        {
            AddPc98Diagnostics(game, cachedContent, plan, configArgument, items);
        }

        // CUE track checks run only for these three disc platforms, and only when the entry itself
        // is a .cue file. PS1 CUE entries are handled in AddPlayStationDiagnostics instead.
        if (new[] { "segacd", "neogeocd", "pcecd" }.Contains(core.Platform) &&
            string.Equals(extension, ".cue", StringComparison.OrdinalIgnoreCase))
        {
            AddDiscCueDiagnostics(cachedContent, core.DisplayName, items);
        }

        if (core.Platform == "neogeo")
        {
            // A non-empty neogeo.zip prepared as a dependency takes precedence. Only when none is
            // found is the shared system/fbneo copy considered, and that copy must also be
            // non-empty.
            var dependencyBios = FindPreparedDependency(cachedContent, "neogeo.zip");
            var systemDirectory = ResolveSharedLibretroSystemDirectory(configArgument);
            var sharedBios = systemDirectory is null
                ? null
                : Path.Combine(systemDirectory, "fbneo", "neogeo.zip");
            // ??= leaves a found dependency untouched; otherwise it assigns the shared path if
            // usable, or null.
            dependencyBios ??= sharedBios is not null && IsNonEmptyFile(sharedBios)
                ? sharedBios
                : null;
            // The error names the expected shared path when the system directory is known, and a
            // generic location otherwise.
            items.Add(dependencyBios is not null
                ? RuntimeDiagnosticItem.Info("Neo Geo BIOS dependency is ready: " + dependencyBios)
                : RuntimeDiagnosticItem.Error("Neo Geo requires a compatible neogeo.zip in the resolved manifest or at " +
                  (sharedBios ?? "the shared Libretro system/fbneo directory") + "."));
        }

        if (core.Platform == "saturn")
        {
            // Without a config argument there is no system directory, so the BIOS is reported
            // missing. Otherwise the first listed name that exists wins, whatever its size.
            var systemDirectory = ResolveSharedLibretroSystemDirectory(configArgument);
            var foundBios = systemDirectory is null
                ? null
                : SaturnBiosNames.Select(name => Path.Combine(systemDirectory, name)).FirstOrDefault(File.Exists);
            items.Add(foundBios is not null
                ? RuntimeDiagnosticItem.Info("Saturn BIOS is ready: " + foundBios)
                : RuntimeDiagnosticItem.Error(
                    "Beetle Saturn requires sega_101.bin or mpr-17933.bin in " +
                    (systemDirectory ?? "the shared Libretro system directory") + "."));
        }

        if (core.Platform == "pc-fx")
        {
            // PC-FX needs a single fixed file name in the system directory; existence is enough.
            var systemDirectory = ResolveSharedLibretroSystemDirectory(configArgument);
            var expectedBios = systemDirectory is null
                ? null
                : Path.Combine(systemDirectory, "pcfx.rom");
            items.Add(expectedBios is not null && File.Exists(expectedBios)
                ? RuntimeDiagnosticItem.Info("PC-FX BIOS is ready: " + expectedBios)
                : RuntimeDiagnosticItem.Error(
                    "Beetle PC-FX requires pcfx.rom in " +
                    (systemDirectory ?? "the shared Libretro system directory") + "."));
        }

        if (core.Platform == "segacd")
        {
            var systemDirectory = ResolveSharedLibretroSystemDirectory(configArgument);
            // Only non-empty files count as present. A null system directory gives an empty array
            // and therefore the error branch.
            var presentBios = systemDirectory is null
                ? Array.Empty<string>()
                : SegaCdBiosNames
                    .Select(name => Path.Combine(systemDirectory, name))
                    .Where(IsNonEmptyFile)
                    .ToArray();
            if (presentBios.Length == 0)
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    $"PicoDrive Sega CD requires a user-supplied regional BIOS ({string.Join(", ", SegaCdBiosNames)}) in {systemDirectory ?? "the shared Libretro system directory"}."));
            }
            else
            {
                items.Add(RuntimeDiagnosticItem.Info(
                    "Sega CD BIOS is ready: " + string.Join(", ", presentBios)));
                // systemDirectory cannot be null here, because a null directory leaves presentBios
                // empty and takes the error branch. For example, with only bios_CD_U.bin present,
                // the ready item lists it and the warning asks for bios_CD_E.bin and
                // bios_CD_J.bin.
                var missingRegions = SegaCdBiosNames
                    .Where(name => !IsNonEmptyFile(Path.Combine(systemDirectory!, name)))
                    .ToArray();
                if (missingRegions.Length > 0)
                {
                    items.Add(RuntimeDiagnosticItem.Warning(
                        "Region coverage is incomplete. Add " + string.Join(", ", missingRegions) +
                        " to launch discs from every Sega CD/Mega CD region."));
                }
            }
        }

        if (core.Platform == "neogeocd")
        {
            var systemDirectory = ResolveSharedLibretroSystemDirectory(configArgument);
            var biosDirectory = systemDirectory is null ? null : Path.Combine(systemDirectory, "neocd");
            // The search covers the neocd folder and all its subfolders. The core itself decides
            // which file is usable, so only an extension and a non-zero size are required here.
            var biosCandidate = FindNeoCdBiosCandidate(biosDirectory);
            items.Add(biosCandidate is not null
                ? RuntimeDiagnosticItem.Info("Neo Geo CD BIOS candidate is ready: " + biosCandidate)
                : RuntimeDiagnosticItem.Error(
                    "NeoCD requires at least one user-supplied .bin, .rom, or .zip BIOS in " +
                    (biosDirectory ?? "the shared Libretro system/neocd directory") +
                    ". The core identifies supported BIOS files by content."));
        }

        if (core.Platform == "pcecd")
        {
            var systemDirectory = ResolveSharedLibretroSystemDirectory(configArgument);
            // Cards are tried in table order, and the first non-empty file is selected.
            var biosCandidate = systemDirectory is null
                ? null
                : PceCdSystemCardNames
                    .Select(name => Path.Combine(systemDirectory, name))
                    .FirstOrDefault(IsNonEmptyFile);
            if (biosCandidate is null)
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    $"Beetle SuperGrafx requires a user-supplied PC Engine CD System Card ({string.Join(", ", PceCdSystemCardNames)}) in {systemDirectory ?? "the shared Libretro system directory"}. Most Super CD-ROM2 games use syscard3.pce (expected MD5: 38179df8f4ac870017db21ebcbf53114)."));
            }
            else
            {
                items.Add(RuntimeDiagnosticItem.Info("PC Engine CD System Card BIOS is ready: " + biosCandidate));
                // Given the table order, this warning appears only when syscard3.pce is absent or
                // empty and another card was selected.
                if (!string.Equals(Path.GetFileName(biosCandidate), "syscard3.pce", StringComparison.OrdinalIgnoreCase))
                {
                    items.Add(RuntimeDiagnosticItem.Warning(
                        "A legacy/special PC Engine CD System Card is installed. Most Super CD-ROM2 games require syscard3.pce."));
                }
            }
        }

        if (core.Platform is "pce" or "supergrafx")
        {
            items.Add(RuntimeDiagnosticItem.Info(
                "PC Engine/TurboGrafx-16 and SuperGrafx HuCard content does not require a BIOS."));
        }
    }

    /// <summary>
    /// Returns the first non-empty file with an accepted extension anywhere under the folder, in
    /// file-system enumeration order. It returns null for a blank or missing folder, or after a
    /// caught enumeration error.
    /// </summary>
    private static string? FindNeoCdBiosCandidate(string? biosDirectory)
    {
        if (string.IsNullOrWhiteSpace(biosDirectory) || !Directory.Exists(biosDirectory))
        {
            return null;
        }

        try
        {
            return Directory.EnumerateFiles(biosDirectory, "*", SearchOption.AllDirectories)
                .FirstOrDefault(path =>
                    NeoCdBiosExtensions.Contains(
                        Path.GetExtension(path),
                        StringComparer.OrdinalIgnoreCase) &&
                    IsNonEmptyFile(path));
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Derives the shared system folder as a sibling of the config file's folder. For example,
    /// --config=C:\w\games\42\retroarch.cfg gives C:\w\games\42, whose parent is C:\w\games, so the
    /// result is C:\w\games\system. If that folder has no parent, system is placed inside it. The
    /// method returns null with no config argument or when the path has no directory part.
    /// </summary>
    private static string? ResolveSharedLibretroSystemDirectory(string? configArgument)
    {
        if (configArgument is null)
        {
            return null;
        }

        var configDirectory = Path.GetDirectoryName(configArgument["--config=".Length..]);
        return configDirectory is null
            ? null
            : Path.Combine(Directory.GetParent(configDirectory)?.FullName ?? configDirectory, "system");
    }

    /// <summary>
    /// Checks PC-98 firmware in the np2kai subfolder of the shared system directory. One catalog
    /// entry also gets a boot-disk and prepared-launch check.
    /// </summary>
    private static void AddPc98Diagnostics(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        RuntimeLaunchPlan plan,
        string? configArgument,
        List<RuntimeDiagnosticItem> items)
    {
        // Without a config argument the firmware location is unknown, so nothing is added, not
        // even the closing controls hint.
        if (configArgument is null)
        {
            return;
        }

        var libretroSystemDirectory = ResolveSharedLibretroSystemDirectory(configArgument);
        var systemDirectory = libretroSystemDirectory is null
            ? null
            : Path.Combine(libretroSystemDirectory, "np2kai");
        if (systemDirectory is null)
        {
            items.Add(RuntimeDiagnosticItem.Warning(
                "The shared NP2kai firmware directory could not be resolved from the isolated configuration path."));
            return;
        }

        // Each of the three ROMs must be a non-empty file. The font is satisfied by either file
        // name. All gaps are gathered into a single error.
        var requiredNames = new[] { "bios.rom", "itf.rom", "sound.rom" };
        var missing = requiredNames
            .Where(name => !IsNonEmptyFile(Path.Combine(systemDirectory, name)))
            .ToList();
        if (!IsNonEmptyFile(Path.Combine(systemDirectory, "font.bmp")) &&
            !IsNonEmptyFile(Path.Combine(systemDirectory, "FONT.ROM")))
        {
            missing.Add("font.bmp or FONT.ROM");
        }

        items.Add(missing.Count > 0
            ? RuntimeDiagnosticItem.Error(
                $"NP2kai requires user-supplied PC-98 firmware before launch. Missing: {string.Join(", ", missing)}. " +
                $"Place legally dumped files in {systemDirectory}.")
            : RuntimeDiagnosticItem.Info("Required user-supplied NP2kai firmware is ready in " + systemDirectory + "."));

        // The title is reduced to lower-case letters and digits before matching, so spacing,
        // punctuation and case in the catalog title do not matter. The special entry is recognised
        // by its exact catalog id or by a fragment of this normalized title.
        var normalizedTitle = new string(game.Title.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        if (string.Equals(game.Id, "18611", StringComparison.Ordinal) ||
            normalizedTitle.Contains("yuno", StringComparison.Ordinal))
        {
            // That entry also needs a non-empty boot-disk image in the np2kai folder. The plan's
            // entry, not the cached entry, is then checked: only a non-empty .cmd file counts as
            // ready, and anything else gets a warning asking for preparation.
            var bootDisk = Path.Combine(systemDirectory, "dos62_system.fdi");
            if (!IsNonEmptyFile(bootDisk))
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    "This YU-NO hard-disk image requires the user-supplied DOS 6.2 boot disk at " +
                    bootDisk + " for one-click batch startup."));
            }
            else if (string.Equals(Path.GetExtension(plan.EntryFilePath), ".cmd", StringComparison.OrdinalIgnoreCase) &&
                     IsNonEmptyFile(plan.EntryFilePath))
            {
                items.Add(RuntimeDiagnosticItem.Info(
                    "YU-NO one-click startup is ready: a private DOS boot-disk copy will run YUNO.BAT while mounting " +
                    cachedContent.EntryFilePath + " as the game hard disk."));
            }
            else
            {
                items.Add(RuntimeDiagnosticItem.Warning(
                    "Prepare runtime launch to generate the private YU-NO DOS boot shortcut."));
            }
        }

        items.Add(RuntimeDiagnosticItem.Info(
            "NP2kai supports disk swapping through RetroArch disk control. F11 toggles mouse capture and F12 opens the NP2kai menu."));
    }

    /// <summary>
    /// Adds PS1 checks: CUE track containment and existence, notes for compressed and PBP entries,
    /// and a search for a user-supplied BIOS when a config argument exists.
    /// </summary>
    private static void AddPlayStationDiagnostics(
        CachedGameContent cachedContent,
        string extension,
        string? configArgument,
        List<RuntimeDiagnosticItem> items)
    {
        if (string.Equals(extension, ".cue", StringComparison.OrdinalIgnoreCase))
        {
            // An empty reference list adds an error, and the loop that follows then does nothing.
            // Each listed track is resolved against the content folder and must stay inside it.
            var referencedFiles = ReadCueReferences(cachedContent.EntryFilePath);
            if (referencedFiles.Count == 0)
            {
                items.Add(RuntimeDiagnosticItem.Error("PS1 CUE entry contains no readable FILE track references."));
            }

            foreach (var trackFile in referencedFiles)
            {
                try
                {
                    var resolvedPath = Path.GetFullPath(Path.Combine(cachedContent.DirectoryPath, trackFile));
                    var contentRootPrefix = Path.GetFullPath(cachedContent.DirectoryPath).TrimEnd(
                        Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (!resolvedPath.StartsWith(contentRootPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        items.Add(RuntimeDiagnosticItem.Error(
                            "PS1 CUE references a file outside the verified cache directory: " + trackFile));
                        continue;
                    }

                    AddFileCheck(items, resolvedPath, "PS1 CUE track image");
                }
                catch (Exception exception) when (
                    exception is IOException ||
                    exception is UnauthorizedAccessException ||
                    exception is ArgumentException ||
                    exception is NotSupportedException)
                {
                    items.Add(RuntimeDiagnosticItem.Error(
                        $"PS1 CUE contains an invalid track path '{trackFile}': {exception.Message}"));
                }
            }
        }

        // Matches exactly the four spellings listed and only adds a warning about multi-file
        // archives.
        if (extension is ".zip" or ".ZIP" or ".7z" or ".7Z")
        {
            items.Add(RuntimeDiagnosticItem.Warning(
                "Compressed PS1 content is accepted for single-file PBP/ISO/BIN images. Multi-file CUE/BIN archives should be exposed as explicit manifest files by FolioSpace."));
        }

        if (string.Equals(extension, ".pbp", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Warning(
                "SwanStation accepts unencrypted PBP images; encrypted or malformed packages remain a per-title compatibility gate."));
        }

        // The system folder is derived in the same way as in ResolveSharedLibretroSystemDirectory.
        // BIOS names are tried in order and the first file that exists is reported. Having none is
        // a warning, not an error.
        if (configArgument is not null)
        {
            var configDirectory = Path.GetDirectoryName(configArgument["--config=".Length..]);
            var systemDirectory = configDirectory is null
                ? null
                : Path.Combine(Directory.GetParent(configDirectory)?.FullName ?? configDirectory, "system");
            var biosNames = new[] { "psxonpsp660.bin", "scph5500.bin", "scph5501.bin", "scph5502.bin", "ps1_rom.bin" };
            var foundBios = systemDirectory is null
                ? null
                : biosNames.Select(name => Path.Combine(systemDirectory, name)).FirstOrDefault(File.Exists);
            items.Add(foundBios is null
                ? RuntimeDiagnosticItem.Warning("A user-dumped PS1 BIOS was not found. SwanStation will use its bundled OpenBIOS; some titles may work better with region-matched firmware.")
                : RuntimeDiagnosticItem.Info("Found user-supplied PS1 BIOS: " + foundBios));
        }
    }

    /// <summary>
    /// Shared CUE check for disc platforms, labelled with the given name. Unlike the PS1 path, it
    /// returns right after the empty-reference error and computes the cache prefix once.
    /// </summary>
    private static void AddDiscCueDiagnostics(
        CachedGameContent cachedContent,
        string platformName,
        List<RuntimeDiagnosticItem> items)
    {
        // Unreadable and empty sheets look the same here, because ReadCueReferences returns an
        // empty list for both.
        var referencedFiles = ReadCueReferences(cachedContent.EntryFilePath);
        if (referencedFiles.Count == 0)
        {
            items.Add(RuntimeDiagnosticItem.Error(platformName + " CUE entry contains no readable FILE track references."));
            return;
        }

        var contentRootPrefix = Path.GetFullPath(cachedContent.DirectoryPath).TrimEnd(
            Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var trackFile in referencedFiles)
        {
            try
            {
                // Track names are taken relative to the cache folder. An absolute name or one with
                // .. segments can resolve outside it and is then rejected instead of being
                // checked.
                var resolvedPath = Path.GetFullPath(Path.Combine(cachedContent.DirectoryPath, trackFile));
                if (!resolvedPath.StartsWith(contentRootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    items.Add(RuntimeDiagnosticItem.Error(
                        platformName + " CUE references a file outside the verified cache directory: " + trackFile));
                    continue;
                }

                AddFileCheck(items, resolvedPath, platformName + " CUE track image");
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is ArgumentException ||
                exception is NotSupportedException)
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    $"{platformName} CUE contains an invalid track path '{trackFile}': {exception.Message}"));
            }
        }
    }

    /// <summary>
    /// Collects the file names from FILE lines of a CUE sheet, in sheet order, keeping duplicates.
    /// Lines that do not begin with FILE followed by a space, ignoring case and leading or trailing
    /// whitespace, are ignored.
    /// </summary>
    private static List<string> ReadCueReferences(string cuePath)
    {
        var references = new List<string>();
        try
        {
            foreach (var rawLine in File.ReadLines(cuePath))
            {
                var line = rawLine.Trim();
                if (!line.StartsWith("FILE ", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Slicing from index 5 is safe because the line is known to start with the four
                // letters of FILE and a space.
                var remainder = line[5..].TrimStart();
                string value;
                if (remainder.StartsWith('"'))
                {
                    // A closingQuote of -1 (unterminated) or 1 (empty quotes) skips the line. For
                    // the remainder "Track 01.bin" BINARY, the closing quote is at index 13 and
                    // the value is Track 01.bin.
                    var closingQuote = remainder.IndexOf('"', startIndex: 1);
                    if (closingQuote <= 1)
                    {
                        continue;
                    }

                    value = remainder[1..closingQuote];
                }
                else
                {
                    // Unquoted names end at the first space or tab, so FILE track.bin BINARY
                    // yields track.bin. A name containing spaces must be quoted to be read whole.
                    var separator = remainder.IndexOfAny([' ', '\t']);
                    value = separator < 0 ? remainder : remainder[..separator];
                }

                if (!string.IsNullOrWhiteSpace(value))
                {
                    references.Add(value);
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is ArgumentException ||
            exception is NotSupportedException)
        {
            // A caught read failure discards any references already found and returns an empty
            // list, which callers report as a sheet with no FILE references.
            return [];
        }

        return references;
    }

    /// <summary>
    /// Checks a DOS launch: platform, entry type, configuration isolation switches, how the entry
    /// or generated configuration is passed, a manifest dosbox.conf, runtime files, and whether the
    /// entry already sits in a writable workspace.
    /// </summary>
    private static void AddDosboxStagingDiagnostics(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        RuntimeLaunchPlan plan,
        List<RuntimeDiagnosticItem> items)
    {
        // A non-dos platform is only a warning. A null platform is shown as unknown.
        var platform = game.Platform?.Trim();
        if (!string.Equals(platform, "dos", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Warning(
                "DOSBox Staging is intended for IBM-compatible DOS content; this catalog entry uses platform '" +
                (platform ?? "unknown") + "'."));
        }

        // Without an entry path, none of the argument or workspace checks can run.
        if (string.IsNullOrWhiteSpace(plan.EntryFilePath))
        {
            items.Add(RuntimeDiagnosticItem.Error("DOSBox Staging launch plan has no entry executable."));
            return;
        }

        // The extension is lower-cased before comparison, so GAME.EXE passes.
        var entryExtension = Path.GetExtension(plan.EntryFilePath).ToLowerInvariant();
        if (entryExtension != ".exe" && entryExtension != ".com" && entryExtension != ".bat")
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "DOSBox Staging requires an explicit EXE, COM, or BAT entry. ZIP/DOSZ packages must expose a safe extracted entry in the FolioSpace manifest."));
        }

        if (!plan.Arguments.Contains("-noprimaryconf", StringComparer.OrdinalIgnoreCase) ||
            !plan.Arguments.Contains("-nolocalconf", StringComparer.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The DOSBox Staging profile must isolate primary and implicit local configuration with -noprimaryconf and -nolocalconf."));
        }

        // The generated configuration is recognised by its file name alone, at any position in the
        // argument list.
        var generatedConfigurationArgument = plan.Arguments.FirstOrDefault(argument =>
            string.Equals(Path.GetFileName(argument), "dosbox.generated.conf", StringComparison.OrdinalIgnoreCase));
        // The entry must appear in the arguments, unless the game is archive-backed and a
        // generated configuration argument is present. In that case, leaving the entry out of the
        // arguments is accepted.
        if (!plan.Arguments.Contains(plan.EntryFilePath, StringComparer.OrdinalIgnoreCase) &&
            (!FolioSpaceDosContract.IsArchiveBacked(game) || generatedConfigurationArgument is null))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The DOSBox Staging profile does not pass the prepared entry executable."));
        }

        if (FolioSpaceDosContract.IsArchiveBacked(game))
        {
            // Archive-backed games also need that generated file to exist on disk and a -conf
            // switch somewhere in the arguments.
            if (generatedConfigurationArgument is null || !File.Exists(generatedConfigurationArgument) ||
                !plan.Arguments.Contains("-conf", StringComparer.OrdinalIgnoreCase))
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    "The archive-backed DOS launch plan has no controlled generated configuration."));
            }
        }

        // A dosbox.conf shipped as the main file, the entry or any dependency must be passed on.
        // The arguments need -conf and at least one argument whose file name is dosbox.conf. The
        // full path is not compared with the manifest copy.
        var manifestLaunchConfiguration = new[] { cachedContent.MainFilePath, cachedContent.EntryFilePath }
            .Concat(cachedContent.DependencyPaths)
            .FirstOrDefault(path => string.Equals(Path.GetFileName(path), "dosbox.conf", StringComparison.OrdinalIgnoreCase));
        if (manifestLaunchConfiguration is not null &&
            (!plan.Arguments.Contains("-conf", StringComparer.OrdinalIgnoreCase) ||
             plan.Arguments.All(argument => !string.Equals(
                 Path.GetFileName(argument),
                 "dosbox.conf",
                 StringComparison.OrdinalIgnoreCase))))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The prepared DOSBox Staging plan omitted the manifest-provided dosbox.conf file."));
        }

        var runtimeDirectory = Path.GetDirectoryName(plan.ExecutablePath);
        if (string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            items.Add(RuntimeDiagnosticItem.Error("DOSBox Staging executable has no parent directory."));
            return;
        }

        // The SDL library, the manual and the resources folder are checked beside the executable.
        AddFileCheck(items, Path.Combine(runtimeDirectory, "SDL2.dll"), "DOSBox Staging SDL2 runtime library");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "doc", "manual.txt"), "DOSBox Staging manual");
        AddDirectoryCheck(items, Path.Combine(runtimeDirectory, "resources"), "DOSBox Staging resources");
        // The entry counts as prepared when its path contains one of the two workspace folder
        // names bounded by separators, for example C:\x\.velvolio-dos\GAME.EXE. A source entry
        // straight from the cache gets a warning instead.
        var writableDosWorkspaceMarker =
            $"{Path.DirectorySeparatorChar}.velvolio-dos{Path.DirectorySeparatorChar}";
        var writableDosArchiveWorkspaceMarker =
            $"{Path.DirectorySeparatorChar}.velvolio-dos-archive{Path.DirectorySeparatorChar}";
        items.Add(plan.EntryFilePath.Contains(writableDosWorkspaceMarker, StringComparison.OrdinalIgnoreCase) ||
                  plan.EntryFilePath.Contains(writableDosArchiveWorkspaceMarker, StringComparison.OrdinalIgnoreCase)
            ? RuntimeDiagnosticItem.Info("Writable DOS workspace is ready: " + Path.GetDirectoryName(plan.EntryFilePath))
            : RuntimeDiagnosticItem.Warning(
                "Writable DOS content is created only by Prepare runtime launch; this non-mutating check is validating the source entry."));
        items.Add(RuntimeDiagnosticItem.Warning(
            "Game-specific CPU, video, audio, MIDI, and controller compatibility still requires acceptance testing with user-owned DOS content."));
    }

    /// <summary>
    /// Checks an arcade launch: the resolved set name and its argument, archive format, ROM search
    /// folder, known device dependencies, and CHD placement under the set folder.
    /// </summary>
    private static void AddMameDiagnostics(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        RuntimeLaunchPlan plan,
        List<RuntimeDiagnosticItem> items)
    {
        // The set name comes from the planner, using the cached content and the catalog ROM-set
        // name. A blank result is an error, and it also skips the CHD placement check below.
        var machine = RuntimeLaunchPlanner.ResolveMameSetName(cachedContent, game.RomSetName);
        if (string.IsNullOrWhiteSpace(machine))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "MAME could not determine a machine name from the ROM archive filename or catalog metadata."));
        }
        else if (!plan.Arguments.Contains(machine, StringComparer.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The MAME runtime profile does not pass the resolved machine name '" + machine + "' to mame.exe."));
        }
        else
        {
            items.Add(RuntimeDiagnosticItem.Info(
                "MAME machine name resolved from the prepared archive: " + machine + "."));
        }

        var extension = Path.GetExtension(cachedContent.EntryFilePath);
        if (!string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".7z", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "MAME arcade entries must remain ZIP or 7Z ROM-set archives."));
        }

        // The content folder must exist and must appear as an argument. The -rompath switch itself
        // is not looked for.
        if (!Directory.Exists(cachedContent.DirectoryPath))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "MAME ROM search directory is missing: " + cachedContent.DirectoryPath));
        }
        else if (!plan.Arguments.Contains(cachedContent.DirectoryPath, StringComparer.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "The MAME runtime profile does not pass the prepared content directory as -rompath."));
        }
        else
        {
            items.Add(RuntimeDiagnosticItem.Info(
                "MAME ROM search directory is ready: " + cachedContent.DirectoryPath));
        }

        if (cachedContent.DependencyPaths.Count > 0)
        {
            items.Add(RuntimeDiagnosticItem.Info(
                $"MAME will search the prepared directory for {cachedContent.DependencyPaths.Count} parent, BIOS, device, or disk dependency file(s)."));
        }

        // Each known required device archive that the workspace reports as missing becomes its own
        // error. This runs even when the set name is blank.
        var missingDevices = MameRuntimeWorkspace.FindMissingKnownRequiredArchives(machine, cachedContent);
        foreach (var device in missingDevices)
        {
            items.Add(RuntimeDiagnosticItem.Error(
                $"MAME 0.288 requires device archive '{device}' for '{machine}', but the FolioSpace package did not prepare it. The server manifest must include this device set as a dependency."));
        }

        if (!string.IsNullOrWhiteSpace(machine))
        {
            // Each CHD dependency must sit directly in the set-named folder. With DirectoryPath
            // C:\c\g and set abc, C:\c\g\abc\disk.chd passes and C:\c\g\disk.chd is an error.
            var machineDirectory = Path.Combine(cachedContent.DirectoryPath, machine);
            foreach (var dependency in cachedContent.DependencyPaths.Where(path =>
                         string.Equals(Path.GetExtension(path), ".chd", StringComparison.OrdinalIgnoreCase)))
            {
                if (!string.Equals(Path.GetDirectoryName(dependency), machineDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    items.Add(RuntimeDiagnosticItem.Error(
                        "MAME CHD must be stored under the ROM-set directory '" + machineDirectory + "': " + dependency));
                }
            }
        }

        items.Add(RuntimeDiagnosticItem.Warning(
            "The ROM set, parent/BIOS/device files, and CHDs must match the packaged MAME version; catalog routing alone cannot prove driver or set compatibility."));
        // Model 2 entries add an extra warning about completeness of the manifest dependencies.
        if (string.Equals(game.Platform, "model2", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Warning(
                "Model 2 uses MAME in this build. The catalog manifest must include every parent, BIOS, and device ROM reported by the packaged MAME version."));
        }
    }

    /// <summary>
    /// Checks a Model 3 launch: platform, ZIP entry, a non-empty game database, and the SDL
    /// libraries beside the executable.
    /// </summary>
    private static void AddSupermodelDiagnostics(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        string executablePath,
        List<RuntimeDiagnosticItem> items)
    {
        var runtimeDirectory = Path.GetDirectoryName(executablePath);
        if (string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            items.Add(RuntimeDiagnosticItem.Error("Supermodel executable has no parent directory."));
            return;
        }

        // The comparison uses the trimmed platform, while the message shows the original value.
        var platform = game.Platform?.Trim();
        if (!string.Equals(platform, "model3", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Warning(
                "Supermodel is intended for Model 3 content; this catalog entry uses platform '" +
                (game.Platform ?? "unknown") + "'."));
        }

        if (!string.Equals(Path.GetExtension(cachedContent.EntryFilePath), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "Supermodel requires the launch entry to remain a MAME-format ZIP archive."));
        }

        // The game database must be non-empty, which is stricter than the existence-only
        // AddFileCheck used for the libraries below.
        var gamesDatabasePath = Path.Combine(runtimeDirectory, "Config", "Games.xml");
        if (IsNonEmptyFile(gamesDatabasePath))
        {
            items.Add(RuntimeDiagnosticItem.Info("Found Supermodel game database: " + gamesDatabasePath));
        }
        else
        {
            items.Add(RuntimeDiagnosticItem.Error(
                "Supermodel Config\\Games.xml is missing or empty: " + gamesDatabasePath));
        }

        AddFileCheck(items, Path.Combine(runtimeDirectory, "SDL2.dll"), "Supermodel SDL2 runtime library");
        AddFileCheck(items, Path.Combine(runtimeDirectory, "SDL2_net.dll"), "Supermodel SDL2_net runtime library");
        items.Add(RuntimeDiagnosticItem.Warning(
            "Model 3 ROM-set compatibility must be confirmed with a user-owned non-merged set; catalog routing alone does not prove boot compatibility."));
    }

    /// <summary>
    /// Checks a Flycast launch. Arcade platforms need a BIOS archive and an archive completeness
    /// check. Dreamcast gets an optional BIOS lookup. Any other platform adds nothing beyond the
    /// generic checks.
    /// </summary>
    private static void AddFlycastDiagnostics(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        string executablePath,
        List<RuntimeDiagnosticItem> items)
    {
        var runtimeDirectory = Path.GetDirectoryName(executablePath);
        if (string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            items.Add(RuntimeDiagnosticItem.Error("Flycast executable has no parent directory."));
            return;
        }

        // Only the three arcade platforms map to a required BIOS archive; every other platform
        // maps to null.
        var platform = game.Platform?.Trim().ToLowerInvariant();
        var requiredBios = platform switch
        {
            "naomi" => "naomi.zip",
            "naomi2" => "naomi2.zip",
            "atomiswave" => "awbios.zip",
            _ => null
        };

        if (requiredBios is not null)
        {
            // A prepared dependency with the exact file name wins over a copy in the runtime's
            // data folder or root.
            var bios = FindPreparedDependency(cachedContent, requiredBios) ??
                       FindFlycastDataFile(runtimeDirectory, requiredBios);
            if (bios is null)
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    $"{game.Platform} requires {requiredBios} in the resolved manifest, '{runtimeDirectory}', or its 'data' folder."));
            }
            else
            {
                items.Add(RuntimeDiagnosticItem.Info("Found " + game.Platform + " BIOS dependency: " + bios));
            }

            // Arcade platforms return here, so the Dreamcast branch below never sees them.
            AddFlycastArcadeArchiveDiagnostics(game, cachedContent, items);
            return;
        }

        if (platform == "dreamcast")
        {
            var bios = FindFlycastDataFile(runtimeDirectory, "dc_boot.bin") ??
                       FindFlycastDataFile(runtimeDirectory, "dc_bios.bin");
            // A missing Dreamcast BIOS is only a warning. dc_boot.bin is preferred over
            // dc_bios.bin, and each is looked for in data first, then in the runtime root.
            items.Add(bios is null
                ? RuntimeDiagnosticItem.Warning("Dreamcast BIOS was not found. Flycast can use HLE BIOS for most titles, but some games require a user-dumped real BIOS.")
                : RuntimeDiagnosticItem.Info("Found Dreamcast BIOS: " + bios));
        }
    }

    /// <summary>
    /// Opens a ZIP entry read-only and counts its file entries to spot a set that cannot boot
    /// alone. Non-ZIP entries are skipped silently.
    /// </summary>
    private static void AddFlycastArcadeArchiveDiagnostics(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        List<RuntimeDiagnosticItem> items)
    {
        if (!string.Equals(Path.GetExtension(cachedContent.EntryFilePath), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            using var archive = ZipFile.OpenRead(cachedContent.EntryFilePath);
            // Directory entries in a ZIP have an empty Name, so only file entries are counted.
            var romCount = archive.Entries.Count(entry => !string.IsNullOrEmpty(entry.Name));
            // A ZIP with one ROM and no dependencies is flagged. One ROM plus a dependency, or two
            // ROMs with none, passes.
            if (romCount <= 1 && cachedContent.DependencyPaths.Count == 0)
            {
                items.Add(RuntimeDiagnosticItem.Error(
                    $"The {game.Platform} ZIP contains only {romCount} ROM file and the manifest declares no dependencies. " +
                    "This looks like an incomplete split/clone ROM set; FolioSpace must include its parent ROM set or CHD as manifest dependencies before Flycast can launch it."));
            }
            else
            {
                items.Add(RuntimeDiagnosticItem.Info(
                    $"Flycast arcade archive exposes {romCount} ROM files and {cachedContent.DependencyPaths.Count} manifest dependencies."));
            }
        }
        catch (InvalidDataException exception)
        {
            items.Add(RuntimeDiagnosticItem.Error("Flycast entry ZIP is invalid: " + exception.Message));
        }
        catch (IOException exception)
        {
            items.Add(RuntimeDiagnosticItem.Error("Flycast entry ZIP could not be inspected: " + exception.Message));
        }
    }

    /// <summary>
    /// Returns the first non-empty copy of the file, looking in the data subfolder before the
    /// runtime root, or null if neither exists.
    /// </summary>
    private static string? FindFlycastDataFile(string runtimeDirectory, string fileName)
    {
        var dataPath = Path.Combine(runtimeDirectory, "data", fileName);
        if (IsNonEmptyFile(dataPath))
        {
            return dataPath;
        }

        var rootPath = Path.Combine(runtimeDirectory, fileName);
        return IsNonEmptyFile(rootPath) ? rootPath : null;
    }

    /// <summary>
    /// Returns the first dependency whose file name matches, ignoring case, and that is a non-empty
    /// file, or null. Folders are not part of the match.
    /// </summary>
    private static string? FindPreparedDependency(CachedGameContent content, string fileName)
    {
        return content.DependencyPaths.FirstOrDefault(path =>
            string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase) &&
            IsNonEmptyFile(path));
    }

    /// <summary>
    /// Reads the first four bytes of a cartridge image and reports which of three known byte orders
    /// they match, or an error if none does.
    /// </summary>
    private static void AddNintendo64HeaderDiagnostics(
        string entryFilePath,
        string extension,
        List<RuntimeDiagnosticItem> items)
    {
        // Other extensions, such as .ndd, skip the header check. The pattern lists the lower- and
        // upper-case spelling of each extension.
        if (extension is not (".n64" or ".N64" or ".v64" or ".V64" or ".z64" or ".Z64" or ".bin" or ".BIN" or ".u1" or ".U1"))
        {
            return;
        }

        try
        {
            using var stream = new FileStream(
                entryFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            // The four bytes are read into a stack buffer. A read returning fewer bytes is treated
            // as a file too short to hold a header.
            Span<byte> magic = stackalloc byte[4];
            if (stream.Read(magic) != magic.Length)
            {
                items.Add(RuntimeDiagnosticItem.Error("N64 image is too short to contain a valid ROM header."));
                return;
            }

            // The buffer is compared against three fixed sequences, each paired with the
            // byte-order label used in the message. Any other value is reported as unrecognized.
            var endianness = magic.SequenceEqual(new byte[] { 0x80, 0x37, 0x12, 0x40 })
                ? "big-endian (z64)"
                : magic.SequenceEqual(new byte[] { 0x37, 0x80, 0x40, 0x12 })
                    ? "byte-swapped (v64)"
                    : magic.SequenceEqual(new byte[] { 0x40, 0x12, 0x37, 0x80 })
                        ? "little-endian (n64)"
                        : null;

            items.Add(endianness is null
                ? RuntimeDiagnosticItem.Error("N64 image header magic is not recognized; the file may be mislabeled or corrupt.")
                : RuntimeDiagnosticItem.Info($"N64 image header is valid: {endianness}."));
        }
        catch (IOException exception)
        {
            items.Add(RuntimeDiagnosticItem.Error("N64 image header could not be read: " + exception.Message));
        }
        catch (UnauthorizedAccessException exception)
        {
            items.Add(RuntimeDiagnosticItem.Error("N64 image header could not be read: " + exception.Message));
        }
    }

    /// <summary>
    /// A path counts only if it is an existing file with a length above zero. A directory or a
    /// zero-byte file fails.
    /// </summary>
    private static bool IsNonEmptyFile(string path)
    {
        return File.Exists(path) && new FileInfo(path).Length > 0;
    }

    /// <summary>
    /// Existence-only check: a zero-length file still reports as ready. The label starts both
    /// messages.
    /// </summary>
    private static void AddFileCheck(List<RuntimeDiagnosticItem> items, string path, string label)
    {
        items.Add(File.Exists(path)
            ? RuntimeDiagnosticItem.Info(label + " is ready: " + path)
            : RuntimeDiagnosticItem.Error(label + " is missing: " + path));
    }

    /// <summary>
    /// Directory counterpart of AddFileCheck. Its labels are plural nouns, so the messages use
    /// "are".
    /// </summary>
    private static void AddDirectoryCheck(List<RuntimeDiagnosticItem> items, string path, string label)
    {
        items.Add(Directory.Exists(path)
            ? RuntimeDiagnosticItem.Info(label + " are ready: " + path)
            : RuntimeDiagnosticItem.Error(label + " are missing: " + path));
    }
}
