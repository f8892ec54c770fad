using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

/// <summary>
/// The managed Flycast controller mapping for the Initial D racing sets.
/// </summary>
public static class FlycastRuntimeWorkspace
{
    private const string RacingMappingName = "VelvoLio Initial D racing";

    /// <summary>
    /// A null or blank name is not a racing set. The match is on an "initd" prefix, ignoring case
    /// and surrounding whitespace.
    /// </summary>
    public static bool IsInitialD(string? romSetName)
        => romSetName?.Trim().StartsWith("initd", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Writes Flycast's per-game arcade mapping (mappings/&lt;api&gt;_&lt;device&gt;_&lt;game&gt;_arcade.cfg) for
    /// an XInput controller: left stick steers, RT accelerates, LT brakes, RB/LB shift up/down, D-pad Down
    /// changes view and Start starts. A mapping the player saved under that name is left alone.
    /// </summary>
    public static void PrepareRacingInput(FolioSpaceGame game, CachedGameContent content, string executablePath)
    {
        var setName = RuntimeLaunchPlanner.ResolveMameSetName(content, game.RomSetName);
        if (!IsInitialD(setName))
            return;

        var runtimeDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath))
            ?? throw new ArgumentException("The Flycast executable has no parent directory.", nameof(executablePath));
        // The file name follows Flycast's per-game arcade mapping pattern for an XInput
        // controller, with the set name in lower case.
        var mappingPath = Path.Combine(runtimeDirectory, "mappings", $"SDL_XInput Controller_{setName.ToLowerInvariant()}_arcade.cfg");
        // The mapping name marks ownership. A file without it is the player's and is kept; a file
        // with it is rewritten on every launch.
        if (File.Exists(mappingPath) && !File.ReadAllText(mappingPath).Contains(RacingMappingName, StringComparison.Ordinal))
            return;

        // SDL game controller codes: buttons A=0 .. Start=6, LB=9, RB=10, D-pad Down=12; axes LeftX=0, LT=4, RT=5.
        LauncherDataFiles.WriteText(mappingPath, string.Join(Environment.NewLine,
        [
            "[analog]",
            "bind0 = 0-:btn_analog_left",
            "bind1 = 0+:btn_analog_right",
            "bind2 = 4+:btn_trigger_left",
            "bind3 = 5+:btn_trigger_right",
            "",
            "[digital]",
            "bind0 = 6:btn_start",
            "bind1 = 9:btn_y",
            "bind2 = 10:btn_x",
            "bind3 = 12:btn_a",
            "",
            "[emulator]",
            "dead_zone = 10",
            "mapping_name = " + RacingMappingName,
            "version = 3",
            ""
        ]));
    }
}
