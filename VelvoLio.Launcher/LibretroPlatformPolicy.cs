/*
 * Turns a game or a resolved core into a LibretroPlatformPolicy, which holds a controller hint for
 * the user and the core options to set. The game overload first calls LibretroCoreCatalog.Resolve,
 * then switches on the descriptor's key, so both catalogs must agree on those keys. Platforms
 * without their own entry fall back to a generic D-pad policy with no options.
 */
namespace VelvoLio.Launcher;

using System;
using System.Collections.Generic;

/// <summary>
/// Platform-specific controller guidance and core option defaults for a libretro core.
/// </summary>
public sealed record LibretroPlatformPolicy(
    string ControllerGuidance,
    IReadOnlyDictionary<string, string> InitialCoreOptions);

/// <summary>
/// Resolves controller guidance and core option defaults for the platform of a
/// libretro core.
/// </summary>
public static class LibretroPlatformPolicyCatalog
{
    /// <summary>
    /// One shared empty dictionary backs every policy that sets no core options, so callers always
    /// receive a non-null map.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoCoreOptions =
        new Dictionary<string, string>();

    private static readonly LibretroPlatformPolicy DPadPolicy = new(
        "RetroArch controller autoconfiguration is enabled. Use the D-pad for primary movement; face, shoulder, Start, and Select buttons follow the connected controller's autoconfig profile.",
        NoCoreOptions);

    /// <summary>
    /// Keys use ordinal, case-sensitive comparison, so they must match the core's option names
    /// exactly; every value is a string, numbers included.
    /// </summary>
    private static readonly LibretroPlatformPolicy GameBoyAdvancePolicy = new(
        "GBA uses one standard RetroPad: D-pad, A/B, L/R, Start, and Select. RetroArch controller autoconfiguration remains enabled.",
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["mgba_allow_opposing_directions"] = "no",
            ["mgba_frameskip"] = "0",
            ["mgba_idle_optimization"] = "Remove Known",
            ["mgba_use_bios"] = "ON",
        });

    /// <summary>
    /// Returned for both "gb" and "gbc", which share the SameBoy core.
    /// </summary>
    private static readonly LibretroPlatformPolicy GameBoyPolicy = new(
        "GB/GBC uses one standard RetroPad: D-pad, A/B, Start, and Select. SameBoy rumble is limited to games that declare rumble support.",
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["sameboy_model"] = "Auto",
            ["sameboy_rtc"] = "sync to system clock",
            ["sameboy_rumble"] = "rumble-enabled games",
        });

    private static readonly LibretroPlatformPolicy PlayStationPolicy = new(
        "PS1 uses the standard RetroPad layout. Analog sticks also drive the D-pad while a title is in digital mode, rumble remains enabled, and specialty controllers such as GunCon or NeGcon require a per-game RetroArch port override.",
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["swanstation_CDROM_ReadSpeedup"] = "1",
            ["swanstation_CDROM_ReadThread"] = "true",
            ["swanstation_CDROM_SeekSpeedup"] = "1",
            ["swanstation_CPU_ExecutionMode"] = "Recompiler",
            ["swanstation_Console_Region"] = "Auto",
            ["swanstation_Controller1_AnalogDPadInDigitalMode"] = "true",
            ["swanstation_Controller1_ForceAnalog"] = "false",
            ["swanstation_Controller_EnableRumble"] = "true",
            ["swanstation_GPU_Renderer"] = "Auto",
            ["swanstation_GPU_ResolutionScale"] = "1",
        });

    /// <summary>
    /// Player 1's pak is fixed to memory here; no rumble or Transfer Pak option is set, matching
    /// the guidance text.
    /// </summary>
    private static readonly LibretroPlatformPolicy Nintendo64Policy = new(
        "N64 uses the left stick for the console analog stick and the right stick for C-buttons. Player 1 starts with a memory pak; rumble or Transfer Pak modes remain per-game choices.",
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["mupen64plus-43screensize"] = "640x480",
            ["mupen64plus-aspect"] = "4:3",
            ["mupen64plus-astick-deadzone"] = "15",
            ["mupen64plus-astick-sensitivity"] = "100",
            ["mupen64plus-pak1"] = "memory",
            ["mupen64plus-rdp-plugin"] = "gliden64",
        });

    private static readonly LibretroPlatformPolicy Pc98Policy = new(
        "PC-98 is a keyboard-and-mouse computer. Keep a keyboard available; F11 toggles mouse capture and F12 opens the NP2kai menu. The right stick maps to the mouse by default, but many games still require keyboard input.",
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["np2kai_model"] = "PC-9801VX",
            ["np2kai_clk_base"] = "2.4576 MHz",
            ["np2kai_clk_mult"] = "4",
            ["np2kai_ExMemory"] = "3",
            ["np2kai_gdc"] = "uPD7220",
            ["np2kai_SNDboard"] = "PC9801-86",
            ["np2kai_inputmouse"] = "ON",
            ["np2kai_stick2mouse"] = "R-stick",
        });

    /// <summary>
    /// Used for the disc-based keys listed in the switch below. It differs from DPadPolicy only in
    /// its guidance text and also sets no options.
    /// </summary>
    private static readonly LibretroPlatformPolicy AnalogDiscPolicy = new(
        "RetroArch controller autoconfiguration is enabled. The left stick and D-pad drive the primary controls; face, shoulder, Start, and Select buttons follow the connected controller profile.",
        NoCoreOptions);

    /// <summary>
    /// Returns null when the catalog finds no core for the game; otherwise it delegates to the
    /// descriptor overload.
    /// </summary>
    public static LibretroPlatformPolicy? Resolve(
        VelvoLio.FolioSpace.FolioSpaceGame game) =>
        LibretroCoreCatalog.Resolve(game) is { } core ? Resolve(core) : null;

    /// <summary>
    /// Matches the descriptor's key exactly and case-sensitively, so "pc-fx" keeps its hyphen here.
    /// Keys such as "nes", "md", "neogeo" or "pce" fall to the default arm and get DPadPolicy.
    /// </summary>
    public static LibretroPlatformPolicy Resolve(LibretroCoreDescriptor core) =>
        core.Platform switch
        {
            "gba" => GameBoyAdvancePolicy,
            "gbc" or "gb" => GameBoyPolicy,
            "ps1" => PlayStationPolicy,
            "n64" => Nintendo64Policy,
            "pc98" => Pc98Policy,
            "saturn" or "segacd" or "pc-fx" or "pcecd" or "neogeocd" => AnalogDiscPolicy,
            _ => DPadPolicy,
        };
}
