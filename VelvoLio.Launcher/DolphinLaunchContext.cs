/*
 * Records the Dolphin user directory and whether preparation has already completed.
 */
namespace VelvoLio.Launcher;

public sealed record DolphinLaunchContext(string UserDirectory, bool IsPrepared);
