/*
 * Tests RuntimeAutoConfigurator's Ensure*Profile methods against a real profiles.json. Discovery
 * walks the candidate paths in order, a saved profile is kept over new candidates, and stored
 * PCSX2 arguments are rewritten. Not-found results report every path that was checked.
 */
using VelvoLio.Launcher;
using static VelvoLio.Tests.TestSupport;

namespace VelvoLio.Tests.Launcher;

public sealed class RuntimeAutoConfiguratorTests
{
    [Fact]
    public void EnsureProfile_DiscoversThroughCandidatesThenKeepsTheSavedProfile()
    {
        var profiles = Path.Combine(NewDirectory(), "profiles.json");
        var missing = Path.Combine(NewDirectory(), "mame.exe");
        var executable = WriteFile(NewDirectory(), "mame.exe");

        // The first candidate does not exist, so discovery settles on the second and saves it.
        var discovered = RuntimeAutoConfigurator.EnsureMameProfile(profiles, [missing, executable]);
        // A new candidate is ignored once a profile is saved, and the stored path stays the first
        // executable.
        var kept = RuntimeAutoConfigurator.EnsureMameProfile(profiles, [WriteFile(NewDirectory(), "mame.exe")]);

        Assert.True(discovered.IsReady && discovered.WasUpdated);
        Assert.True(kept.IsReady);
        Assert.False(kept.WasUpdated);
        Assert.Equal(executable, Assert.Single(RuntimeProfileStore.Load(profiles).Runtimes).ExecutablePath);
    }

    [Fact]
    public void EnsureProfile_ReportsNotFoundWithTheCheckedPaths()
    {
        var missing = Path.Combine(NewDirectory(), "Dolphin.exe");

        var result = RuntimeAutoConfigurator.EnsureDolphinProfile(Path.Combine(NewDirectory(), "profiles.json"), [missing]);

        Assert.False(result.IsReady);
        Assert.Equal([missing], result.CheckedPaths);
    }

    [Fact]
    public void EnsurePcsx2Profile_MigratesTheRetiredDataPathArguments()
    {
        var profiles = Path.Combine(NewDirectory(), "profiles.json");
        var executable = WriteFile(NewDirectory(), "pcsx2-qt.exe");
        // Seeds a profile that still uses -datapath with its placeholder. The empty candidate list
        // means only the saved profile can be used.
        RuntimeProfileStore.Upsert(new RuntimeProfile(RuntimeKind.Pcsx2, executable, Path.GetDirectoryName(executable)!,
            ["-fullscreen", "-batch", "-datapath", "{pcsx2DataDirectory}", "-nogui", "{pcsx2Boot}"]), profiles);

        var result = RuntimeAutoConfigurator.EnsurePcsx2Profile(profiles, []);

        Assert.True(result.WasUpdated);
        // The -datapath pair becomes a single -portable, and the other arguments keep their order.
        Assert.Equal(["-fullscreen", "-batch", "-portable", "-nogui", "{pcsx2Boot}"],
            Assert.Single(RuntimeProfileStore.Load(profiles).Runtimes).Arguments);
    }
}
