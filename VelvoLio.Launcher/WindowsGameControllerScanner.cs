/*
 * Polls XInput slots 0 to 3 and reports each connected controller with its kind, its wireless bit
 * and its current buttons. A missing DLL or entry point becomes an unavailable report.
 */
namespace VelvoLio.Launcher;

/// <summary>
/// Reads the four XInput controller slots; where xinput1_4.dll cannot be loaded the scan is unavailable.
/// </summary>
public static class WindowsGameControllerScanner
{
    private const uint ErrorSuccess = 0;
    private const ushort WirelessFlag = 0x0002;

    public static GameControllerScanReport Scan()
    {
        try
        {
            List<GameControllerDevice> devices = [];
            for (uint slot = 0; slot < 4; slot++)
            {
                // Any result other than success, such as an empty slot, skips that slot.
                if (XInputNative.GetCapabilities(slot, 0, out var capabilities) != ErrorSuccess) continue;
                devices.Add(new(slot, capabilities.SubType switch { 1 => "Gamepad", 2 => "Wheel", 3 => "ArcadeStick", var other => $"SubType {other}" },
                    (capabilities.Flags & WirelessFlag) != 0, capabilities.Gamepad.Buttons));
            }

            // Slots are shown counting from one, so controllers in slots 0 and 2 read "slot(s) 1,
            // 3".
            return GameControllerScanReport.Success(devices, devices.Count == 0
                ? "No XInput controller is connected."
                : $"{devices.Count} XInput controller(s) connected in slot(s) {string.Join(", ", devices.Select(device => device.Slot + 1))}.");
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return GameControllerScanReport.Unavailable("XInput (xinput1_4.dll) is not available, so connected controllers cannot be checked.");
        }
    }
}
