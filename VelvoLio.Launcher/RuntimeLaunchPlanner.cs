/*
 * Chooses the emulator runtime a cached game should launch through, then builds the executable,
 * working directory, argument list and entry file for that launch. Resolve maps the game's
 * platform and emulator hint to a RuntimeKind. CreatePlan validates the cached content and the
 * matching profile, prepares the workspaces each runtime needs, and expands the profile's argument
 * placeholders. It then rewrites that one shared List<string> in place with kiosk-enforced options
 * and fullscreen flags. Each setter removes earlier occurrences and prepends its value, so options
 * applied later land ahead of earlier ones.
 */
using System.Globalization;
using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

public static class RuntimeLaunchPlanner
{
    /// <summary>
    /// Checks run in a fixed order and the first match wins. The per-runtime detectors come first,
    /// then the libretro catalog, then plain string rules on the hint and platform.
    /// </summary>
    public static RuntimeResolution Resolve(FolioSpaceGame game)
    {
        // Both values are compared trimmed and lower-cased. A missing hint or platform stays null,
        // and null never equals any of the literals below, so such a game falls through to later
        // rules.
        var emulatorHint = game.EmulatorHint?.Trim().ToLowerInvariant();
        var platform = game.Platform?.Trim().ToLowerInvariant();

        if (DolphinRuntimeWorkspace.IsGameCube(game))
        {
            return RuntimeResolution.Supported(RuntimeKind.Dolphin);
        }

        if (Pcsx2RuntimeWorkspace.IsPlayStation2(game))
        {
            return RuntimeResolution.Supported(RuntimeKind.Pcsx2);
        }

        if (PpssppRuntimeWorkspace.IsPlayStationPortable(game))
        {
            return RuntimeResolution.Supported(RuntimeKind.Ppsspp);
        }

        // Placed before the Flycast, Supermodel, MAME and DOS rules. A game the libretro catalog
        // covers goes to Libretro even when its hint says "flycast" or "mame".
        if (LibretroCoreCatalog.Resolve(game) is not null)
        {
            return RuntimeResolution.Supported(RuntimeKind.Libretro);
        }

        if (emulatorHint == "flycast" ||
            platform is "dreamcast" or "naomi" or "naomi2" or "atomiswave")
        {
            return RuntimeResolution.Supported(RuntimeKind.Flycast);
        }

        if (emulatorHint == "supermodel" || platform == "model3")
        {
            return RuntimeResolution.Supported(RuntimeKind.Supermodel);
        }

        // "model2" as either hint or platform selects MAME, while "model3" was already routed to
        // Supermodel above.
        if (emulatorHint is "mame" or "arcade" or "model2" ||
            platform is "mame" or "arcade" or "model2")
        {
            return RuntimeResolution.Supported(RuntimeKind.Mame);
        }

        // Checked before the generic DOS rule. A game with platform "dos" and hint "dosbox-pure"
        // is rejected here rather than sent to DOSBox Staging.
        if (emulatorHint == "dosbox-pure")
        {
            return RuntimeResolution.Unsupported(
                "DOSBox Pure is a libretro core and cannot be launched through the standalone DOSBox Staging profile.");
        }

        if (emulatorHint is "dosbox" or "dosbox-staging" ||
            platform == "dos")
        {
            return RuntimeResolution.Supported(RuntimeKind.DosboxStaging);
        }

        // The message shows the raw, untrimmed values, with "unknown" standing in for null.
        return RuntimeResolution.Unsupported(
            $"No Windows runtime is configured for platform '{game.Platform ?? "unknown"}' and emulator hint '{game.EmulatorHint ?? "unknown"}'.");
    }

    /// <summary>
    /// Runs ordered checks and returns an Unavailable plan at the first failure.
    /// prepareWritableContent gates the DOS workspace, Flycast racing input and MAME input steps.
    /// Libretro, Dolphin, PCSX2 and PPSSPP always resolve their workspaces and receive the flag as
    /// an argument.
    /// </summary>
    public static RuntimeLaunchPlan CreatePlan(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        RuntimeProfileDocument profiles,
        bool prepareWritableContent = false,
        ArcadeRenderSettings? arcadeRenderSettings = null,
        RuntimeDisplayResolution? supermodelDisplayResolution = null,
        GameCubeRenderSettings? gameCubeRenderSettings = null,
        DosLaunchContext? dosLaunchContext = null,
        bool dosFullscreen = true)
    {
        // Exact, case-sensitive match: content cached for "Abc" is refused for a game whose Id is
        // "abc".
        if (!string.Equals(game.Id, cachedContent.GameId, StringComparison.Ordinal))
        {
            return RuntimeLaunchPlan.Unavailable(game.Id, "The cached content belongs to another game.");
        }

        // Both paths must exist, even when they point at the same file.
        if (!File.Exists(cachedContent.MainFilePath) || !File.Exists(cachedContent.EntryFilePath))
        {
            return RuntimeLaunchPlan.Unavailable(game.Id, "The cached main or entry file is missing. Prepare the content again.");
        }

        var resolution = Resolve(game);
        if (!resolution.IsSupported)
        {
            return RuntimeLaunchPlan.Unavailable(game.Id, resolution.Message);
        }

        // Only the first profile of the resolved kind is used; later profiles of the same kind are
        // ignored.
        var runtime = profiles.Runtimes.FirstOrDefault(item => item.Kind == resolution.Kind);
        if (runtime is null)
        {
            return RuntimeLaunchPlan.Unavailable(
                game.Id,
                $"No '{resolution.Kind}' profile exists. Add it to {RuntimeProfileStore.DefaultPath}.");
        }

        if (string.IsNullOrWhiteSpace(runtime.ExecutablePath) || !File.Exists(runtime.ExecutablePath))
        {
            return RuntimeLaunchPlan.Unavailable(
                game.Id,
                $"The configured {resolution.Kind} executable was not found: {runtime.ExecutablePath}");
        }

        // Without a configured directory this falls back to the executable's folder, or to the
        // process's current directory when GetDirectoryName returns null.
        var workingDirectory = string.IsNullOrWhiteSpace(runtime.WorkingDirectory)
            ? Path.GetDirectoryName(runtime.ExecutablePath) ?? Environment.CurrentDirectory
            : runtime.WorkingDirectory;
        if (!Directory.Exists(workingDirectory))
        {
            return RuntimeLaunchPlan.Unavailable(game.Id, $"The configured working directory was not found: {workingDirectory}");
        }

        // Starts as the cached content, but the DOS step may swap in prepared workspace content.
        // Every later step, including placeholder expansion, reads launchContent.
        var launchContent = cachedContent;
        string? dosboxConfigurationPath = null;
        var suppressDirectDosEntryArgument = false;
        // Workspace preparation happens only for DOSBox Staging when writable content is
        // requested. Otherwise the cached files are launched directly with the earlier working
        // directory.
        if (resolution.Kind == RuntimeKind.DosboxStaging && prepareWritableContent)
        {
            // An archive-backed DOS game cannot be prepared without a context describing its
            // extraction and startup program.
            if (FolioSpaceDosContract.IsArchiveBacked(game) && dosLaunchContext is null)
            {
                return RuntimeLaunchPlan.Unavailable(
                    game.Id,
                    "The DOS archive requires a verified extraction workspace and startup-program selection.");
            }

            var result = DosContentWorkspace.Prepare(cachedContent, dosLaunchContext);
            if (!result.IsReady || result.Content is null)
            {
                return RuntimeLaunchPlan.Unavailable(game.Id, result.Message);
            }

            launchContent = result.Content;
            // The DOS workspace's own working directory wins; the prepared content folder is the
            // fallback.
            workingDirectory = result.WorkingDirectory ?? launchContent.DirectoryPath;
            dosboxConfigurationPath = result.ConfigurationPath;
            // Carried into ExpandArguments, where it drops a bare {entryFile} token so the DOS
            // configuration decides what starts.
            suppressDirectDosEntryArgument = result.SuppressDirectEntryArgument;
        }

        LibretroLaunchContext? libretroContext = null;
        if (resolution.Kind == RuntimeKind.Libretro)
        {
            try
            {
                libretroContext = LibretroRuntimeWorkspace.Resolve(game, launchContent, runtime.ExecutablePath, prepareWritableContent);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
            {
                return RuntimeLaunchPlan.Unavailable(game.Id, $"The Libretro launch workspace could not be resolved: {exception.Message}");
            }
        }

        DolphinLaunchContext? dolphinContext = null;
        if (resolution.Kind == RuntimeKind.Dolphin)
        {
            try
            {
                dolphinContext = DolphinRuntimeWorkspace.Resolve(prepareWritableContent, gameCubeRenderSettings ?? GameCubeRenderSettings.Default);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return RuntimeLaunchPlan.Unavailable(game.Id, $"The Dolphin user workspace could not be resolved: {exception.Message}");
            }
        }

        Pcsx2LaunchContext? pcsx2Context = null;
        if (resolution.Kind == RuntimeKind.Pcsx2)
        {
            try
            {
                pcsx2Context = Pcsx2RuntimeWorkspace.Resolve(runtime.ExecutablePath, prepareWritableContent);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return RuntimeLaunchPlan.Unavailable(game.Id, $"The PCSX2 data workspace could not be resolved: {exception.Message}");
            }
        }

        // No context is stored for PPSSPP. Exceptions of the listed types from this call become an
        // Unavailable plan.
        if (resolution.Kind == RuntimeKind.Ppsspp)
        {
            try
            {
                PpssppRuntimeWorkspace.Resolve(runtime.ExecutablePath, prepareWritableContent);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return RuntimeLaunchPlan.Unavailable(game.Id, $"The PPSSPP Memory Stick workspace could not be resolved: {exception.Message}");
            }
        }

        if (resolution.Kind == RuntimeKind.Flycast && prepareWritableContent)
        {
            try
            {
                FlycastRuntimeWorkspace.PrepareRacingInput(game, launchContent, runtime.ExecutablePath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return RuntimeLaunchPlan.Unavailable(game.Id, $"The Flycast racing input workspace could not be prepared: {exception.Message}");
            }
        }

        MameLaunchContext? mameContext = null;
        // Only a writable launch gets a MAME context, so -ctrlrpath and -ctrlr are added only
        // then.
        if (resolution.Kind == RuntimeKind.Mame && prepareWritableContent)
        {
            try
            {
                mameContext = MameRuntimeWorkspace.Resolve(game, launchContent, synchronizeInputProfile: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
            {
                return RuntimeLaunchPlan.Unavailable(game.Id, $"The MAME input workspace could not be prepared: {exception.Message}");
            }
        }

        // Placeholders are filled from launchContent, so a prepared DOS workspace's paths are the
        // ones used.
        var arguments = ExpandArguments(
            runtime.Arguments,
            game,
            launchContent,
            libretroContext,
            dolphinContext,
            pcsx2Context,
            dosboxConfigurationPath,
            suppressDirectDosEntryArgument);
        if (resolution.Kind == RuntimeKind.Flycast)
        {
            // Any profile entry for the BIOS path is replaced with the content directory.
            SetFlycastConfiguration(arguments, "config:Dreamcast.BiosPath", launchContent.DirectoryPath);
        }

        if (resolution.Kind == RuntimeKind.Mame)
        {
            // -numscreens 1 collapses dual-monitor games to a single screen; -view0 selects the preferred
            // single-screen view for the set when one is known. Any existing occurrence of either option is
            // replaced so the kiosk's value is the one MAME sees.
            SetOptionValue(arguments, "-numscreens", "1");
            var preferredView = MameRuntimeWorkspace.GetPreferredSingleScreenView(
                ResolveMameSetName(launchContent, game.RomSetName));
            if (!string.IsNullOrWhiteSpace(preferredView))
            {
                SetOptionValue(arguments, "-view0", preferredView);
            }
        }

        if (mameContext is not null)
        {
            SetOptionValue(arguments, "-ctrlrpath", mameContext.ControllerDirectory);
            SetOptionValue(arguments, "-ctrlr", mameContext.ControllerProfileName);
        }

        // Missing settings fall back to the defaults, so the arcade render rules always run with
        // concrete values.
        ApplyArcadeRenderSettings(
            game,
            resolution.Kind,
            arguments,
            arcadeRenderSettings ?? ArcadeRenderSettings.Default,
            supermodelDisplayResolution ?? RuntimeDisplayResolution.Default);
        // A DOS launch context's StartFullscreen choice wins over the dosFullscreen parameter,
        // which defaults to true.
        EnsureFullscreenArguments(resolution.Kind, arguments, dosLaunchContext?.StartFullscreen ?? dosFullscreen);
        // A libretro content override replaces the entry file, the same choice Expand makes for
        // {entryFile}.
        var entryFilePath = libretroContext?.ContentOverridePath ?? launchContent.EntryFilePath;
        return RuntimeLaunchPlan.Ready(game.Id, resolution.Kind, runtime.ExecutablePath, workingDirectory, arguments, entryFilePath);
    }

    /// <summary>
    /// Only two cases change anything: Flycast running a Naomi or Naomi2 title, and Supermodel
    /// running a Model 3 title. Every other kind and family pair leaves the arguments untouched.
    /// </summary>
    private static void ApplyArcadeRenderSettings(
        FolioSpaceGame game,
        RuntimeKind kind,
        List<string> arguments,
        ArcadeRenderSettings settings,
        RuntimeDisplayResolution supermodelDisplayResolution)
    {
        var family = ArcadeRenderSettings.ResolveFamily(game.Platform);
        if (kind == RuntimeKind.Flycast && family is ArcadeRenderFamily.Naomi or ArcadeRenderFamily.Naomi2)
        {
            // The render height is the scale times 480. For example, a scale of 2 gives
            // "config:rend.Resolution=960", and 3 gives 1440.
            var baseHeight = settings.GetScale(family) * 480;
            SetFlycastConfiguration(arguments, "config:rend.Resolution", baseHeight.ToString(CultureInfo.InvariantCulture));
            return;
        }

        if (kind == RuntimeKind.Supermodel && family == ArcadeRenderFamily.Model3)
        {
            SetSupermodelSupersampling(arguments, settings.GetScale(family));
            SetSupermodelResolution(arguments, supermodelDisplayResolution);
            SetSupermodelStretch(arguments, settings.Model3Aspect == Model3DisplayAspect.Stretch16By9);
        }
    }

    /// <summary>
    /// Walks backwards from the second-to-last token, so index + 1 is in range when the scan starts
    /// and removals do not shift tokens not yet visited. Each "-config" token followed by "key=..."
    /// (case-insensitive) is dropped as a pair, then one fresh pair is prepended. Example: ["x",
    /// "-config", "k=1"] with key "k" and value "2" becomes ["-config", "k=2", "x"].
    /// </summary>
    private static void SetFlycastConfiguration(List<string> arguments, string key, string value)
    {
        for (var index = arguments.Count - 2; index >= 0; index -= 1)
        {
            if (string.Equals(arguments[index], "-config", StringComparison.OrdinalIgnoreCase) &&
                arguments[index + 1].StartsWith($"{key}=", StringComparison.OrdinalIgnoreCase))
            {
                arguments.RemoveAt(index + 1);
                arguments.RemoveAt(index);
            }
        }

        arguments.InsertRange(0, ["-config", $"{key}={value}"]);
    }

    /// <summary>
    /// Every "-ss=" token is removed before the single new one is prepended. A profile's own
    /// "-ss=4" cannot outlive a kiosk scale of 2.
    /// </summary>
    private static void SetSupermodelSupersampling(List<string> arguments, int scale)
    {
        for (var index = arguments.Count - 1; index >= 0; index -= 1)
        {
            if (arguments[index].StartsWith("-ss=", StringComparison.OrdinalIgnoreCase))
            {
                arguments.RemoveAt(index);
            }
        }

        arguments.Insert(0, $"-ss={scale}");
    }

    private static void SetSupermodelResolution(List<string> arguments, RuntimeDisplayResolution displayResolution)
    {
        for (var index = arguments.Count - 1; index >= 0; index -= 1)
        {
            if (arguments[index].StartsWith("-res=", StringComparison.OrdinalIgnoreCase))
            {
                arguments.RemoveAt(index);
            }
        }

        // Undersized resolutions are replaced by the 1920x1080 default. For example, 800x400
        // becomes "-res=1920,1080" because its height is under 480.
        var normalized = displayResolution.Normalize();
        arguments.Insert(0, $"-res={normalized.Width},{normalized.Height}");
    }

    /// <summary>
    /// Same remove-then-prepend pattern as the other Supermodel setters, keyed on the
    /// "-input-system=" prefix.
    /// </summary>
    private static void SetSupermodelInputSystem(List<string> arguments, string inputSystem)
    {
        for (var index = arguments.Count - 1; index >= 0; index -= 1)
        {
            if (arguments[index].StartsWith("-input-system=", StringComparison.OrdinalIgnoreCase))
            {
                arguments.RemoveAt(index);
            }
        }

        arguments.Insert(0, "-input-system=" + inputSystem);
    }

    /// <summary>
    /// The flag is always stripped first, so the kiosk's aspect setting decides it even if the
    /// profile already contains "-stretch".
    /// </summary>
    private static void SetSupermodelStretch(List<string> arguments, bool enabled)
    {
        arguments.RemoveAll(argument => string.Equals(argument, "-stretch", StringComparison.OrdinalIgnoreCase));
        if (enabled)
        {
            arguments.Insert(0, "-stretch");
        }
    }

    /// <summary>
    /// Adds each runtime's own fullscreen switch. Dolphin gets none, and kinds without a case are
    /// left unchanged.
    /// </summary>
    private static void EnsureFullscreenArguments(RuntimeKind kind, List<string> arguments, bool dosFullscreen)
    {
        switch (kind)
        {
            case RuntimeKind.Flycast:
                // Only a value of yes or true counts as already present; otherwise a "-config
                // window:fullscreen=yes" pair is prepended.
                if (!arguments.Any(argument =>
                    string.Equals(argument, "window:fullscreen=yes", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(argument, "window:fullscreen=true", StringComparison.OrdinalIgnoreCase)))
                {
                    arguments.InsertRange(0, ["-config", "window:fullscreen=yes"]);
                }

                break;
            case RuntimeKind.Supermodel:
                // Supermodel launches are also forced onto the xinput input system here, replacing
                // any profile choice.
                SetSupermodelInputSystem(arguments, "xinput");
                PrependIfMissing(arguments, "-fullscreen");
                break;
            case RuntimeKind.Mame:
                // Either spelling, "-nowindow" or "-now", satisfies the check, and both are
                // compared case-insensitively.
                if (!arguments.Contains("-nowindow", StringComparer.OrdinalIgnoreCase) &&
                    !arguments.Contains("-now", StringComparer.OrdinalIgnoreCase))
                {
                    arguments.Insert(0, "-nowindow");
                }

                break;
            case RuntimeKind.DosboxStaging:
                // Unlike the other kinds, DOSBox's flag is removed unconditionally. A profile's
                // "--fullscreen" is dropped when the player chose windowed mode.
                arguments.RemoveAll(argument => string.Equals(argument, "--fullscreen", StringComparison.OrdinalIgnoreCase));
                if (dosFullscreen)
                {
                    arguments.Insert(0, "--fullscreen");
                }

                break;
            case RuntimeKind.Libretro:
            case RuntimeKind.Ppsspp:
                PrependIfMissing(arguments, "--fullscreen");
                break;
            case RuntimeKind.Pcsx2:
                PrependIfMissing(arguments, "-fullscreen");
                break;
            case RuntimeKind.Dolphin:
                break;
        }
    }

    /// <summary>
    /// The match is case-insensitive, so "-FullScreen" already present prevents a second copy.
    /// </summary>
    private static void PrependIfMissing(List<string> arguments, string fullscreenArgument)
    {
        if (!arguments.Contains(fullscreenArgument, StringComparer.OrdinalIgnoreCase))
        {
            arguments.Insert(0, fullscreenArgument);
        }
    }

    private static void SetOptionValue(List<string> arguments, string option, string value)
    {
        // A player's own profile may contain the same option, and the kiosk's value must not be
        // overridden by a stale duplicate. Remove every occurrence first, then prepend once.
        for (var index = arguments.Count - 1; index >= 0; index -= 1)
        {
            // The option token and the token after it, taken as its value, are removed together.
            // Example: ["-ctrlr", "a", "-x"] with value "b" becomes ["-ctrlr", "b", "-x"].
            if (string.Equals(arguments[index], option, StringComparison.OrdinalIgnoreCase))
            {
                arguments.RemoveAt(index);
                // When the option is the last token there is no value to remove, so only the
                // option itself goes.
                if (index < arguments.Count)
                {
                    arguments.RemoveAt(index);
                }
            }
        }

        arguments.InsertRange(0, [option, value]);
    }

    /// <summary>
    /// Three placeholders are handled as whole tokens because they can expand to zero or two
    /// arguments. {dosboxConfig} becomes "-conf path" or nothing, a suppressed {entryFile} becomes
    /// nothing, and {pcsx2Boot} becomes two tokens. All other tokens go through Expand's substring
    /// replacement.
    /// </summary>
    private static List<string> ExpandArguments(
        IReadOnlyList<string> profileArguments,
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        LibretroLaunchContext? libretro,
        DolphinLaunchContext? dolphin,
        Pcsx2LaunchContext? pcsx2,
        string? dosboxConfigurationPath,
        bool suppressDirectDosEntryArgument)
    {
        var expanded = new List<string>();

        foreach (var argument in profileArguments)
        {
            if (string.Equals(argument, "{dosboxConfig}", StringComparison.Ordinal))
            {
                // An explicit configuration path wins. Otherwise the first of the main file, entry
                // file and dependency paths whose file name is "dosbox.conf" (case-insensitive) is
                // used.
                var configurationPath = dosboxConfigurationPath ?? new[]
                    {
                        cachedContent.MainFilePath,
                        cachedContent.EntryFilePath
                    }
                    .Concat(cachedContent.DependencyPaths)
                    .FirstOrDefault(path => string.Equals(Path.GetFileName(path), "dosbox.conf", StringComparison.OrdinalIgnoreCase));

                if (configurationPath is not null)
                {
                    expanded.Add("-conf");
                    expanded.Add(configurationPath);
                }

                continue;
            }

            // Only a token that is exactly "{entryFile}" is dropped. A longer token containing it
            // is still expanded normally by Expand.
            if (suppressDirectDosEntryArgument && string.Equals(argument, "{entryFile}", StringComparison.Ordinal))
            {
                continue;
            }

            if (string.Equals(argument, "{pcsx2Boot}", StringComparison.Ordinal))
            {
                // An ".elf" entry boots as "-elf path"; any other entry is passed after "--" as
                // "-- path".
                expanded.Add(string.Equals(Path.GetExtension(cachedContent.EntryFilePath), ".elf", StringComparison.OrdinalIgnoreCase)
                    ? "-elf"
                    : "--");
                expanded.Add(cachedContent.EntryFilePath);
                continue;
            }

            expanded.Add(Expand(argument, game, cachedContent, libretro, dolphin, pcsx2));
        }

        return expanded;
    }

    /// <summary>
    /// Replacements run in order, case-sensitively, and may occur anywhere inside a token.
    /// "{content}" does not match inside "{contentDirectory}" because of its closing brace.
    /// Placeholders whose context is absent become empty strings, so "{libretroCore}" expands to ""
    /// outside libretro launches.
    /// </summary>
    private static string Expand(
        string argument,
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        LibretroLaunchContext? libretro,
        DolphinLaunchContext? dolphin,
        Pcsx2LaunchContext? pcsx2)
    {
        return argument
            .Replace("{content}", cachedContent.MainFilePath, StringComparison.Ordinal)
            .Replace("{entryFile}", libretro?.ContentOverridePath ?? cachedContent.EntryFilePath, StringComparison.Ordinal)
            .Replace("{contentDirectory}", cachedContent.DirectoryPath, StringComparison.Ordinal)
            .Replace("{gameId}", game.Id, StringComparison.Ordinal)
            .Replace("{romSetName}", ResolveMameSetName(cachedContent, game.RomSetName), StringComparison.Ordinal)
            .Replace("{libretroCore}", libretro?.CorePath ?? string.Empty, StringComparison.Ordinal)
            .Replace("{libretroConfig}", libretro?.ConfigurationPath ?? string.Empty, StringComparison.Ordinal)
            .Replace("{dolphinUserDirectory}", dolphin?.UserDirectory ?? string.Empty, StringComparison.Ordinal)
            .Replace("{pcsx2DataDirectory}", pcsx2?.DataDirectory ?? string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// MAME receives the ROM set as its entry argument. Resolution order:
    /// <list type="number">
    ///   <item>A zip/7z archive → the archive file name without extension.</item>
    ///   <item>Otherwise the trimmed catalog <c>romSetName</c>, or an empty string when none is known.</item>
    /// </list>
    /// </summary>
    public static string ResolveMameSetName(CachedGameContent cachedContent, string? catalogRomSetName = null)
    {
        // Only all-lower or all-upper extensions are recognised. A ".Zip" entry falls through to
        // the catalog name.
        var extension = Path.GetExtension(cachedContent.EntryFilePath);
        if (extension == ".zip" || extension == ".ZIP" || extension == ".7z" || extension == ".7Z")
        {
            return Path.GetFileNameWithoutExtension(cachedContent.EntryFilePath);
        }

        // A null or whitespace-only catalog name yields an empty string.
        var catalog = catalogRomSetName?.Trim();
        return string.IsNullOrEmpty(catalog) ? string.Empty : catalog;
    }
}

/// <summary>
/// Kind is RuntimeKind.Unsupported whenever IsSupported is false. Message carries either the
/// selected runtime or the reason for refusal.
/// </summary>
public sealed record RuntimeResolution(RuntimeKind Kind, bool IsSupported, string Message)
{
    public static RuntimeResolution Supported(RuntimeKind kind)
    {
        return new RuntimeResolution(kind, true, $"Selected runtime: {kind}.");
    }

    public static RuntimeResolution Unsupported(string message)
    {
        return new RuntimeResolution(RuntimeKind.Unsupported, false, message);
    }
}

/// <summary>
/// Width and height of the display Supermodel renders to, passed as "-res=Width,Height".
/// </summary>
public sealed record RuntimeDisplayResolution(int Width, int Height)
{
    public static RuntimeDisplayResolution Default { get; } = new(1920, 1080);

    public RuntimeDisplayResolution Normalize()
    {
        // Either dimension under the 640x480 floor replaces the whole value with 1920x1080. For
        // example, 1280x720 is kept, while 600x800 becomes the default.
        return Width < 640 || Height < 480 ? Default : this;
    }
}
