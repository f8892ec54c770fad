namespace VelvoLio.Launcher;

/// <summary>
/// The platform names the launcher's routing knows, offered as catalog filters.
/// </summary>
public static class PlatformFilterCatalog
{
    /// <summary>
    /// One name per system that <see cref="RuntimeLaunchPlanner.Resolve"/>, <see cref="LibretroCoreCatalog"/> and the
    /// Dolphin, PCSX2 and PPSSPP workspaces route to a runtime.
    /// </summary>
    public static IReadOnlyList<string> KnownPlatforms { get; } =
    [
        "32x", "arcade", "atomiswave", "cps", "cps1", "cps2", "cps3", "dos", "dreamcast", "gamecube", "gamegear",
        "gb", "gba", "gbc", "mame", "md", "model2", "model3", "n64", "naomi", "naomi2", "neogeo", "neogeocd", "nes",
        "pc98", "pce", "pcecd", "pcfx", "ps1", "ps2", "psp", "saturn", "segacd", "sg1000", "sms", "snes", "supergrafx"
    ];

    /// <summary>Capcom Play System boards: CPS, CPS-1, CPS-2 and CPS-3.</summary>
    public static bool IsCpsFamily(string? platform)
        => Normalize(platform) is "cps" or "cps1" or "cps2" or "cps3";

    /// <summary>An "arcade" or "mame" entry names no board, so more than one arcade runtime may run it.</summary>
    public static bool IsAggregateArcade(string? platform)
        => Normalize(platform) is "arcade" or "mame";

    /// <summary>
    /// Trims, lowercases and removes dashes, so " CPS-2 " and "cps2" compare equal. A null platform
    /// stays null and matches no name.
    /// </summary>
    private static string? Normalize(string? platform)
        => platform?.Trim().ToLowerInvariant().Replace("-", string.Empty, StringComparison.Ordinal);
}
