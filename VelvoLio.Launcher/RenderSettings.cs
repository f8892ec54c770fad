namespace VelvoLio.Launcher;

public sealed record ArcadeRenderScaleOption(int Multiplier)
{
    public override string ToString() => $"{Multiplier}x";
}

public sealed record Model3DisplayAspectOption(Model3DisplayAspect Aspect, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Internal render scales of the Flycast arcade families and Supermodel's Model 3 scale and aspect.
/// </summary>
public sealed record ArcadeRenderSettings(int NaomiScale, int Naomi2Scale, int Model3Scale, Model3DisplayAspect Model3Aspect)
{
    /// <summary>
    /// Used when no saved settings load: every family at 1x and Model 3 stretched to 16:9.
    /// </summary>
    public static ArcadeRenderSettings Default { get; } = new(1, 1, 1, Model3DisplayAspect.Stretch16By9);

    public static IReadOnlyList<ArcadeRenderScaleOption> AvailableScales { get; } =
        [new(1), new(2), new(3), new(4)];

    public static IReadOnlyList<Model3DisplayAspectOption> AvailableModel3Aspects { get; } =
    [
        new(Model3DisplayAspect.Stretch16By9, "16:9 stretched"),
        new(Model3DisplayAspect.Original4By3, "4:3 original")
    ];

    /// <summary>
    /// Atomiswave shares the Naomi scale. Null, unknown names and dashed spellings such as
    /// "naomi-2" resolve to Unsupported.
    /// </summary>
    public static ArcadeRenderFamily ResolveFamily(string? platform)
        => platform?.Trim().ToLowerInvariant() switch
        {
            "naomi" or "atomiswave" => ArcadeRenderFamily.Naomi,
            "naomi2" => ArcadeRenderFamily.Naomi2,
            "model3" => ArcadeRenderFamily.Model3,
            _ => ArcadeRenderFamily.Unsupported
        };

    /// <summary>The saved scale of a family; a value outside the offered scales reads as 1x.</summary>
    public int GetScale(ArcadeRenderFamily family)
    {
        var scale = family switch
        {
            ArcadeRenderFamily.Naomi => NaomiScale,
            ArcadeRenderFamily.Naomi2 => Naomi2Scale,
            ArcadeRenderFamily.Model3 => Model3Scale,
            _ => 1
        };
        // Validated on read, not on write: a saved scale of 8 or 0 reads as 1x, not the nearest
        // offered scale.
        return AvailableScales.Any(option => option.Multiplier == scale) ? scale : 1;
    }

    /// <summary>
    /// The multiplier is stored unchecked; GetScale enforces the offered range. Unsupported
    /// families return this instance unchanged.
    /// </summary>
    public ArcadeRenderSettings WithScale(ArcadeRenderFamily family, int multiplier) => family switch
    {
        ArcadeRenderFamily.Naomi => this with { NaomiScale = multiplier },
        ArcadeRenderFamily.Naomi2 => this with { Naomi2Scale = multiplier },
        ArcadeRenderFamily.Model3 => this with { Model3Scale = multiplier },
        _ => this
    };

    public ArcadeRenderSettings WithModel3Aspect(Model3DisplayAspect aspect) => this with { Model3Aspect = aspect };
}

public sealed record GameCubeResolutionOption(int Multiplier)
{
    public override string ToString() => $"{Multiplier}x";
}

/// <summary>
/// Dolphin's internal resolution as a multiple of the GameCube's native resolution.
/// </summary>
public sealed record GameCubeRenderSettings(int Multiplier)
{
    public static GameCubeRenderSettings Default { get; } = new(1);

    public static IReadOnlyList<GameCubeResolutionOption> AvailableResolutions { get; } =
        [new(1), new(2), new(3), new(4)];

    /// <summary>
    /// Same clamp as arcade scales: 5 or 0 normalizes to 1, while 3 stays 3.
    /// </summary>
    public int NormalizedMultiplier => AvailableResolutions.Any(option => option.Multiplier == Multiplier) ? Multiplier : 1;

    /// <summary>Dolphin's GFX.ini InternalResolution value: N means N times native.</summary>
    public int DolphinInternalResolution => NormalizedMultiplier;

    public GameCubeRenderSettings WithResolution(int multiplier) => this with { Multiplier = multiplier };
}

public sealed record DosDisplaySettings(bool DefaultFullscreen)
{
    public static DosDisplaySettings Default { get; } = new(true);
}

public static class ArcadeRenderSettingsStore
{
    private static string SettingsPath => LauncherDataFiles.UnderDataRoot("Settings", "arcade-render.json");

    /// <summary>
    /// When ReadJson yields null, Default is used; nothing is written back until Save.
    /// </summary>
    public static ArcadeRenderSettings Load() => LauncherDataFiles.ReadJson<ArcadeRenderSettings>(SettingsPath) ?? ArcadeRenderSettings.Default;

    public static void Save(ArcadeRenderSettings settings) => LauncherDataFiles.WriteJson(SettingsPath, settings);
}

public static class GameCubeRenderSettingsStore
{
    private static string SettingsPath => LauncherDataFiles.UnderDataRoot("Settings", "gamecube-render.json");

    public static GameCubeRenderSettings Load() => LauncherDataFiles.ReadJson<GameCubeRenderSettings>(SettingsPath) ?? GameCubeRenderSettings.Default;

    public static void Save(GameCubeRenderSettings settings) => LauncherDataFiles.WriteJson(SettingsPath, settings);
}

public static class DosDisplaySettingsStore
{
    private static string SettingsPath => LauncherDataFiles.UnderDataRoot("Settings", "dos-display.json");

    public static DosDisplaySettings Load() => LauncherDataFiles.ReadJson<DosDisplaySettings>(SettingsPath) ?? DosDisplaySettings.Default;

    public static void Save(DosDisplaySettings settings) => LauncherDataFiles.WriteJson(SettingsPath, settings);
}
