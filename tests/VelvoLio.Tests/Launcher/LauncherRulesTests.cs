/*
 * Each test builds game records with the shared Game helper and drives one launcher component
 * against real files in temporary directories or the shared DataRoot.
 */
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using static VelvoLio.Tests.TestSupport;

namespace VelvoLio.Tests.Launcher;

/// <summary>
/// Catalog routing, input guidance, MAME device archives and Dolphin's managed settings.
/// </summary>
public sealed class LauncherRulesTests
{
    /// <summary>
    /// An empty platform counts as invalid metadata. A zip for psp still routes to PPSSPP, but its
    /// format is refused. Vectrex has no route at all.
    /// </summary>
    [Theory]
    [InlineData("gba", "game.gba", CatalogCompatibilityState.CatalogReady, RuntimeKind.Libretro)]
    [InlineData("vectrex", "game.vec", CatalogCompatibilityState.UnsupportedPlatform, RuntimeKind.Unsupported)]
    [InlineData("psp", "game.zip", CatalogCompatibilityState.UnsupportedFormat, RuntimeKind.Ppsspp)]
    [InlineData("", "game.iso", CatalogCompatibilityState.InvalidMetadata, RuntimeKind.Unsupported)]
    public void CatalogCompatibility_RoutesAndValidatesTheEntry(string platform, string fileName, CatalogCompatibilityState state, RuntimeKind runtime)
    {
        var evaluation = CatalogCompatibilityAnalyzer.Evaluate(Game("201", platform, fileName));

        Assert.Equal(state, evaluation.State);
        Assert.Equal(runtime, evaluation.Runtime);
    }

    [Fact]
    public void GameInput_DescribesInitialDRacingAndTheStandardProfile()
    {
        // The controller list is unavailable, and its message is expected to become the
        // diagnostics summary.
        var noController = GameControllerScanReport.Unavailable("XInput is not available.");
        var connected = GameControllerScanReport.Success([new GameControllerDevice(0, "Gamepad", false, 0xFFFF)], "1 controller.");

        // The naomi2 set with rom set name initdexp is expected to get the racing-profile
        // guidance.
        var racing = GameInputDiagnostics.Evaluate(Game("202", "naomi2", "initdexp.zip", romSetName: "initdexp"), connected);
        var standardAlone = GameInputDiagnostics.Evaluate(Game("203", "ps2", "game.iso", inputProfile: "standard"), noController);
        // With a controller connected, the summary switches to the PCSX2 DualShock 2 guidance.
        var standard = GameInputDiagnostics.Evaluate(Game("203", "ps2", "game.iso", inputProfile: "standard"), connected);

        Assert.Contains(racing.Items, item => item.Message.StartsWith("Initial D uses the managed racing profile", StringComparison.Ordinal));
        Assert.Equal("XInput is not available.", standardAlone.Summary);
        Assert.Contains(standardAlone.Items, item => item.Message.Contains("no XInput controller is currently connected", StringComparison.Ordinal));
        Assert.Equal("PCSX2 DualShock 2 controller readiness guidance is available.", standard.Summary);
    }

    [Fact]
    public void Mame_ReportsAKnownDeviceArchiveUntilTheManifestPreparesIt()
    {
        var executable = WriteFile(NewDirectory(), "mame.exe");
        var cache = NewDirectory();
        var entry = WriteFile(cache, "galaga.zip");
        var game = Game("204", "arcade", "galaga.zip");
        var profiles = new RuntimeProfileDocument([RuntimeAutoConfigurator.DiscoverMame([executable]).Profile!]);
        // A local helper that plans and checks one content set against the single MAME profile.
        RuntimePrerequisiteReport Check(CachedGameContent content)
            => RuntimePrerequisiteDiagnostics.Evaluate(game, content, RuntimeLaunchPlanner.CreatePlan(game, content, profiles));

        // Only namco51.zip is cached beside galaga.zip, so namco54 is reported as missing and
        // launch is blocked.
        var missing = Check(Content("204", entry, WriteFile(cache, "namco51.zip")));
        // Reuses the namco51.zip written above and adds namco54.zip beside it.
        var complete = Check(Content("204", entry, Path.Combine(cache, "namco51.zip"), WriteFile(cache, "namco54.zip")));

        Assert.False(missing.CanLaunch);
        Assert.Contains("'namco54'", missing.Summary);
        Assert.True(complete.CanLaunch, complete.Summary);
    }

    [Fact]
    public void Dolphin_KeepsTheUsersOwnSettingsAndControllerMapping()
    {
        var config = Path.Combine(DataRoot, "Dolphin", "User", "Config");
        // These Dolphin.ini keys belong to the user: analytics on, windowed, and render to main.
        // Only Fullscreen is expected to change.
        WriteFile(config, "Dolphin.ini", "[Analytics]\nEnabled = True\n[Display]\nFullscreen = False\nRenderToMain = True\n");
        WriteFile(config, "GCPadNew.ini", "[GCPad1]\nDevice = SDL/0/Controller\n");

        // Preparing is expected to add managed keys to the existing ini rather than replace it,
        // and to leave GCPadNew.ini exactly as written.
        DolphinRuntimeWorkspace.Resolve(prepare: true);

        var ini = File.ReadAllText(Path.Combine(config, "Dolphin.ini"));
        Assert.Contains("Enabled = True", ini);
        Assert.Contains("RenderToMain = True", ini);
        Assert.Contains("Fullscreen = True", ini);
        Assert.Contains("PermissionAsked = True", ini);
        Assert.Equal("[GCPad1]\nDevice = SDL/0/Controller\n", File.ReadAllText(Path.Combine(config, "GCPadNew.ini")));
    }
}
