/*
 * Builds a controller-readiness report for a game by combining an XInput scan result with
 * per-platform checks. Evaluate works out the libretro policy and the GameCube, PlayStation 2 and
 * PSP flags once. It adds the scan's availability item first, then at most one input-profile item,
 * then runtime-specific guidance, and finally picks a summary. The records carry scan and report
 * data, and the sequential structs mirror the native layout that XInputGetCapabilities fills
 * through XInputNative.
 */
using System.Runtime.InteropServices;
using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

public static class GameInputDiagnostics
{
    public static GameInputReadinessReport Evaluate( FolioSpaceGame? game, GameControllerScanReport controllers )
    {
        List<RuntimeDiagnosticItem> items = [];
        // Null when there is no game; a non-null policy switches the messages below to RetroArch
        // wording.
        LibretroPlatformPolicy? policy = game is null ? null : LibretroPlatformPolicyCatalog.Resolve( game );
        bool gameCube = game is not null && DolphinRuntimeWorkspace.IsGameCube( game );
        bool playStation2 = game is not null && Pcsx2RuntimeWorkspace.IsPlayStation2( game );
        bool playStationPortable = game is not null && PpssppRuntimeWorkspace.IsPlayStationPortable( game );
        // This item is always first, so when the scan is unavailable its warning becomes the
        // report summary.
        items.Add( controllers.IsAvailable ? RuntimeDiagnosticItem.Info( controllers.Summary ) : RuntimeDiagnosticItem.Warning( controllers.Summary ) );
        // Trimmed so padded profile names still match; null when the game or its profile is null.
        string? inputProfile = game?.InputProfile?.Trim();
        // The Initial D check runs before any declared profile is looked at, and the branches are
        // exclusive, so at most one profile item is added.
        if ( FlycastRuntimeWorkspace.IsInitialD( game?.RomSetName ) )
        {
            items.Add( RuntimeDiagnosticItem.Info( "Initial D uses the managed racing profile: left stick steers, RT accelerates, LT brakes, RB shifts up, LB shifts down, D-pad Down changes view, and Menu/Start starts the game." ) );
        }
        else if ( string.Equals( inputProfile, "operatorArcade", StringComparison.OrdinalIgnoreCase ) )
        {
            items.Add( policy is null
                ? RuntimeDiagnosticItem.Warning( "This game uses the operatorArcade profile. Configure gameplay plus Test/Service controls in the selected arcade runtime before cabinet-style operation." )
                : RuntimeDiagnosticItem.Warning( "This game uses the operatorArcade profile. Configure gameplay plus any Test/Service controls in RetroArch before cabinet-style operation." ) );
        }
        else if ( string.Equals( inputProfile, "standard", StringComparison.OrdinalIgnoreCase ) )
        {
            // The device count decides the warning, not IsAvailable. An available scan with zero
            // devices adds an Info item and then this Warning, so this message becomes the
            // summary.
            items.Add( controllers.Devices.Count == 0
                ? RuntimeDiagnosticItem.Warning( "This game uses the standard profile, but no XInput controller is currently connected; keyboard input remains available." )
                : RuntimeDiagnosticItem.Info( policy is not null
                    ? "The standard input profile can use RetroArch controller autoconfiguration."
                    : gameCube
                        ? "The standard input profile can use Dolphin's GameCube controller mapping."
                    : playStation2
                        ? "The standard input profile can use PCSX2's DualShock 2 controller mapping."
                    : playStationPortable
                        ? "The standard input profile can use PPSSPP's PSP controller mapping."
                        : "The standard input profile can use the selected runtime's controller mapping." ) );
        }
        else if ( game is not null )
        {
            // Reached for an unrecognized or missing profile; with no game, no profile item is
            // added at all.
            items.Add( RuntimeDiagnosticItem.Info( policy is null
                ? "FolioSpace did not declare a known input profile; the selected runtime's current mapping will be used."
                : "FolioSpace did not declare a known input profile; RetroArch controller autoconfiguration will be used." ) );
        }

        // These checks are independent, so a game matching more than one gets each guidance item.
        if ( policy is not null )
            items.Add( RuntimeDiagnosticItem.Info( policy.ControllerGuidance ) );
        if ( gameCube )
            items.Add( RuntimeDiagnosticItem.Info( "Configure GameCube Port 1 in Dolphin on first use. VelvoLio preserves Dolphin's saved controller mapping and does not silently replace it." ) );
        if ( playStation2 )
            items.Add( RuntimeDiagnosticItem.Info( "Configure PCSX2 Controller Port 1 as a DualShock 2 on first use. VelvoLio preserves PCSX2's SDL/XInput mapping and does not silently replace it." ) );
        if ( playStationPortable )
            items.Add( RuntimeDiagnosticItem.Info( "Configure PPSSPP controls on first use. A real PSP has one analog stick; VelvoLio preserves PPSSPP's keyboard/XInput mapping and any title-specific remaps." ) );

        // The summary is chosen in this order: the first warning, then policy guidance, then
        // platform text, then the scan summary. For example, a GameCube game with a controller and
        // the standard profile has no warning and no policy, so it gets the Dolphin line.
        string summary = items.FirstOrDefault( item => item.Severity == RuntimeDiagnosticSeverity.Warning )?.Message
            ?? policy?.ControllerGuidance
            ?? ( gameCube
                ? "Dolphin GameCube controller readiness guidance is available."
                : playStation2
                    ? "PCSX2 DualShock 2 controller readiness guidance is available."
                    : playStationPortable
                        ? "PPSSPP PSP controller readiness guidance is available."
                        : controllers.Summary );
        // The report keeps the trimmed profile, not the raw value.
        return new( inputProfile, controllers, summary, items );
    }
}
public sealed record GameControllerDevice( uint Slot, string Kind, bool IsWireless, ushort SupportedButtons );
public sealed record GameControllerScanReport( bool IsAvailable, string Summary, IReadOnlyList<GameControllerDevice> Devices )
{
    public static GameControllerScanReport Success( IReadOnlyList<GameControllerDevice> devices, string summary ) => new( true, summary, devices );
    /// <summary>
    /// Unavailable reports carry an empty device list, so Evaluate sees a device count of 0.
    /// </summary>
    public static GameControllerScanReport Unavailable( string summary ) => new( false, summary, [] );
}
public sealed record GameInputReadinessReport( string? InputProfile, GameControllerScanReport Controllers, string Summary, IReadOnlyList<RuntimeDiagnosticItem> Items );
/// <summary>
/// With sequential layout, field order and widths must match the native XINPUT_CAPABILITIES struct;
/// reordering or resizing fields would corrupt marshaling.
/// </summary>
[StructLayout( LayoutKind.Sequential )]
internal struct XInputCapabilities
{
    internal byte Type;
    internal byte SubType;
    internal ushort Flags;
    internal XInputGamepad Gamepad;
    internal XInputVibration Vibration;
}
[StructLayout( LayoutKind.Sequential )]
internal struct XInputGamepad
{
    internal ushort Buttons;
    internal byte LeftTrigger;
    internal byte RightTrigger;
    internal short ThumbLeftX;
    internal short ThumbLeftY;
    internal short ThumbRightX;
    internal short ThumbRightY;
}
[StructLayout( LayoutKind.Sequential )]
internal struct XInputVibration
{
    internal ushort LeftMotorSpeed;
    internal ushort RightMotorSpeed;
}

internal static partial class XInputNative
{
    /// <summary>
    /// Returns a Win32 status code; the out struct is only meaningful when the call returns zero
    /// (ERROR_SUCCESS).
    /// </summary>
    [LibraryImport( "xinput1_4.dll", EntryPoint = "XInputGetCapabilities" )]
    internal static partial uint GetCapabilities( uint userIndex, uint flags, out XInputCapabilities capabilities );
}
