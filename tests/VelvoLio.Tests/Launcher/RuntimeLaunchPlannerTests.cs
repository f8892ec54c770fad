/*
 * Each test lays out a runtime folder holding the executable and the support files its checks look
 * for. It then discovers a profile with RuntimeAutoConfigurator, plans one game, and compares the
 * exact argument list. Most tests also inspect files the planner writes under the shared DataRoot
 * or beside the executable, and expect the prerequisite report to allow launch.
 */
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using static VelvoLio.Tests.TestSupport;

namespace VelvoLio.Tests.Launcher;

/// <summary>
/// Each runtime's plan from RuntimeLaunchPlanner.CreatePlan and its check by RuntimePrerequisiteDiagnostics.
/// </summary>
public sealed class RuntimeLaunchPlannerTests
{
    /// <summary>
    /// Fails early if discovery found nothing or the plan is not ready, so later assertions can
    /// rely on both. Writable content preparation is always requested.
    /// </summary>
    private static (RuntimeLaunchPlan Plan, RuntimePrerequisiteReport Report) PlanAndCheck(
        FolioSpaceGame game,
        CachedGameContent content,
        RuntimeDiscoveryResult discovery,
        ArcadeRenderSettings? arcade = null,
        GameCubeRenderSettings? gameCube = null)
    {
        Assert.True(discovery.Found, discovery.Message);
        var plan = RuntimeLaunchPlanner.CreatePlan(
            game, content, new RuntimeProfileDocument([discovery.Profile!]), prepareWritableContent: true, arcade, null, gameCube);
        Assert.True(plan.IsReady, plan.Message);
        return (plan, RuntimePrerequisiteDiagnostics.Evaluate(game, content, plan));
    }

    /// <summary>
    /// Creates a runtime root containing each listed file, where names ending in a slash become
    /// empty folders, and returns the executable's path.
    /// </summary>
    private static string Runtime(string executable, params string[] files)
    {
        var root = NewDirectory();
        foreach (var file in files)
        {
            if (file.EndsWith('/')) Directory.CreateDirectory(Path.Combine(root, file));
            else WriteFile(root, file);
        }

        return WriteFile(root, executable);
    }

    [Fact]
    public void Flycast_InitialDOnNaomi2_ScalesRenderAndWritesRacingMapping()
    {
        var executable = Runtime("flycast.exe", "data/naomi2.zip");
        // The zip holds two ROM files. The rom set name initd is passed separately on the game
        // record.
        var entry = WriteZip(NewDirectory(), "initd.zip", ("epr-23300.ic11", "a"), ("mpr-23301.ic17s", "b"));
        var game = Game("101", "naomi2", "initd.zip", romSetName: "initd");

        var (plan, report) = PlanAndCheck(game, Content("101", entry), RuntimeAutoConfigurator.DiscoverFlycast([executable]),
            ArcadeRenderSettings.Default.WithScale(ArcadeRenderFamily.Naomi2, 2));

        // Scale 2 for Naomi2 is expected as rend.Resolution=960. The BIOS path is the content's
        // folder, and the entry comes last.
        Assert.Equal(
            ["-config", "config:rend.Resolution=960", "-config", "config:Dreamcast.BiosPath=" + Path.GetDirectoryName(entry), "-config", "window:fullscreen=yes", entry],
            plan.Arguments);
        Assert.True(report.CanLaunch, report.Summary);
        // Exactly one mapping file ending in initd_arcade.cfg must appear in the mappings folder
        // beside the executable.
        Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(executable)!, "mappings"), "*initd_arcade.cfg"));
    }

    [Fact]
    public void Supermodel_Model3_AppliesScaleAspectAndDisplayResolution()
    {
        var executable = Runtime("Supermodel.exe", "Config/Games.xml", "SDL2.dll", "SDL2_net.dll");
        var entry = WriteFile(NewDirectory(), "scud.zip");
        var game = Game("102", "model3", "scud.zip");
        // Scale 2 and the original 4:3 aspect for Model 3.
        var settings = ArcadeRenderSettings.Default.WithScale(ArcadeRenderFamily.Model3, 2).WithModel3Aspect(Model3DisplayAspect.Original4By3);

        var (plan, report) = PlanAndCheck(game, Content("102", entry), RuntimeAutoConfigurator.DiscoverSupermodel([executable]), settings);

        // Expected: XInput input, a fixed -res=1920,1080, the scale as -ss=2, then fullscreen
        // before the entry.
        Assert.Equal(["-input-system=xinput", "-res=1920,1080", "-ss=2", "-fullscreen", entry], plan.Arguments);
        Assert.True(report.CanLaunch, report.Summary);
    }

    [Fact]
    public void Mame_DualScreenSet_UsesSingleScreenViewAndManagedControllerProfile()
    {
        var executable = Runtime("mame.exe");
        var entry = WriteFile(NewDirectory(), "punchout.zip");
        var game = Game("103", "arcade", "punchout.zip");

        var (plan, report) = PlanAndCheck(game, Content("103", entry), RuntimeAutoConfigurator.DiscoverMame([executable]));

        var controllers = Path.Combine(DataRoot, "MAME", "ctrlr");
        // MAME receives the set name rather than the file path, plus -rompath set to the entry's
        // folder. The managed controller profile velvolio is read from DataRoot/MAME/ctrlr.
        Assert.Equal(
            ["-ctrlr", "velvolio", "-ctrlrpath", controllers, "-view0", "Screen 1 Standard", "-numscreens", "1",
             "-nowindow", "punchout", "-rompath", Path.GetDirectoryName(entry)!],
            plan.Arguments);
        Assert.True(File.Exists(Path.Combine(controllers, "velvolio.cfg")));
        Assert.True(report.CanLaunch, report.Summary);
    }

    [Theory]
    [InlineData("GAME.EXE")]
    [InlineData("Game.Exe")]
    public void DosboxStaging_PlainProgram_RunsAWritableCopyWithItsConfiguration(string program)
    {
        var executable = Runtime("dosbox.exe", "SDL2.dll", "doc/manual.txt", "resources/");
        var cache = NewDirectory();
        // The program and a dosbox.conf sit side by side in the cache.
        var entry = WriteFile(cache, program);
        var configuration = WriteFile(cache, "dosbox.conf", "[cpu]\ncycles=auto\n");
        var game = Game("104", "dos", program);

        var (plan, report) = PlanAndCheck(game, Content("104", entry, configuration), RuntimeAutoConfigurator.DiscoverDosboxStaging([executable]));

        // The writable copy lives in the unverified folder of game 104's DOS workspace, which also
        // serves as the working directory.
        var workspace = Path.Combine(DataRoot, "DOS", "game-104", ".velvolio-dos", "unverified");
        // Both the configuration and the program are the workspace copies, not the cached
        // originals.
        Assert.Equal(
            ["--fullscreen", "-noprimaryconf", "-nolocalconf", "-conf", Path.Combine(workspace, "dosbox.conf"), Path.Combine(workspace, program)],
            plan.Arguments);
        Assert.Equal(workspace, plan.WorkingDirectory);
        Assert.True(report.CanLaunch, report.Summary);
    }

    [Fact]
    public void Libretro_GbaZip_ExposesRomAndSeedsCoreOptionsKeepingUserEdits()
    {
        var executable = Runtime("retroarch.exe", "cores/mgba_libretro.dll", "info/mgba_libretro.info", "autoconfig/");
        // The zip also carries a readme, so the planner must pick out the .gba file.
        var entry = WriteZip(NewDirectory(), "game.zip", ("readme.txt", "r"), ("game.gba", "rom"));
        var game = Game("105", "gba", "game.zip");
        var discovery = RuntimeAutoConfigurator.DiscoverLibretro([executable]);

        var (plan, report) = PlanAndCheck(game, Content("105", entry), discovery);

        var configDirectory = Path.Combine(DataRoot, "Libretro", "game-105");
        // The ROM is exposed as a plain file under the game's Libretro content folder.
        var exposed = Path.Combine(configDirectory, "content", "game.gba");
        Assert.Equal(
            ["--fullscreen", "-L", Path.Combine(Path.GetDirectoryName(executable)!, "cores", "mgba_libretro.dll"),
             "--config=" + Path.Combine(configDirectory, "retroarch.cfg"), exposed],
            plan.Arguments);
        Assert.Equal("rom", File.ReadAllText(exposed));
        // Arguments[3] is --config= followed by a path. Slicing off those nine characters leaves
        // the config file path, whose system_directory must point at the shared Libretro system
        // folder.
        Assert.Contains($"system_directory = \"{Path.Combine(DataRoot, "Libretro", "system")}\"", File.ReadAllText(plan.Arguments[3][9..]));
        Assert.True(report.CanLaunch, report.Summary);

        var coreOptions = Path.Combine(configDirectory, "core-options.cfg");
        // Simulates a user edit to the seeded core options.
        File.WriteAllText(coreOptions, File.ReadAllText(coreOptions).Replace("mgba_frameskip = \"0\"", "mgba_frameskip = \"2\""));
        // Planning again must keep the edited frameskip value and still hold the seeded
        // mgba_use_bios option.
        PlanAndCheck(game, Content("105", entry), discovery);
        var options = File.ReadAllText(coreOptions);
        Assert.Contains("mgba_frameskip = \"2\"", options);
        Assert.Contains("mgba_use_bios = \"ON\"", options);
    }

    [Fact]
    public void Libretro_YuNoZip_BootsTheExtractedHardDiskImage()
    {
        var executable = Runtime("retroarch.exe", "cores/np2kai_libretro.dll");
        // A system image placed in the shared np2kai system folder.
        WriteFile(Path.Combine(DataRoot, "Libretro", "system", "np2kai"), "dos62_system.fdi", "boot");
        var entry = WriteZip(NewDirectory(), "yuno.zip", ("YUNO.HDI", "disk"));

        var (plan, _) = PlanAndCheck(Game("18611", "pc98", "yuno.zip"), Content("18611", entry), RuntimeAutoConfigurator.DiscoverLibretro([executable]));

        var configDirectory = Path.Combine(DataRoot, "Libretro", "game-18611");
        // The last argument is a .cmd file named after the zip, not the disk image itself.
        Assert.Equal(Path.Combine(configDirectory, "yuno.cmd"), plan.Arguments[^1]);
        // The .cmd quotes the full path of the extracted YUNO.HDI.
        Assert.Contains($"\"{Path.Combine(configDirectory, "content", "YUNO.HDI")}\"", File.ReadAllText(plan.Arguments[^1]));
    }

    [Fact]
    public void Dolphin_GameCube_UsesIsolatedUserDirectoryAndResolution()
    {
        var executable = Runtime("Dolphin.exe", "DolphinTool.exe", "Qt6Core.dll", "QtPlugins/platforms/qwindows.dll",
            "Sys/GC/dsp_rom.bin", "Sys/GC/dsp_coef.bin");
        var entry = WriteFile(NewDirectory(), "game.iso");
        var game = Game("106", "gamecube", "game.iso");

        var (plan, report) = PlanAndCheck(game, Content("106", entry), RuntimeAutoConfigurator.DiscoverDolphin([executable]),
            gameCube: GameCubeRenderSettings.Default.WithResolution(3));

        var user = Path.Combine(DataRoot, "Dolphin", "User");
        // -u points Dolphin at the isolated user directory under DataRoot.
        Assert.Equal(["-b", "-e", entry, "-u", user], plan.Arguments);
        Assert.Contains("InternalResolution = 3", File.ReadAllText(Path.Combine(user, "Config", "GFX.ini")));
        Assert.True(report.CanLaunch, report.Summary);
    }

    [Fact]
    public void Pcsx2_NeedsUserBiosAndRedirectsPortableFolders()
    {
        var executable = Runtime("pcsx2-qt.exe", "Qt6Core.dll", "SDL3.dll", "QtPlugins/platforms/qwindows.dll",
            "resources/GameIndex.yaml", "resources/RedumpDatabase.yaml");
        var entry = WriteFile(NewDirectory(), "game.iso");
        var game = Game("107", "ps2", "game.iso");
        var content = Content("107", entry);

        var (plan, withoutBios) = PlanAndCheck(game, content, RuntimeAutoConfigurator.DiscoverPcsx2([executable]));
        // A BIOS file written after planning lets the same plan be evaluated again. The second
        // report is expected to find the BIOS.
        WriteFile(Path.Combine(DataRoot, "PCSX2", "bios"), "scph39001.bin");
        var withBios = RuntimePrerequisiteDiagnostics.Evaluate(game, content, plan);

        Assert.Equal(["-fullscreen", "-batch", "-portable", "--", entry], plan.Arguments);
        // The PCSX2.ini beside the executable must have its Bios entry set to DataRoot/PCSX2/bios.
        Assert.Contains("Bios = " + Path.Combine(DataRoot, "PCSX2", "bios"),
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(executable)!, "inis", "PCSX2.ini")));
        Assert.False(withoutBios.CanLaunch);
        Assert.StartsWith("PCSX2 requires a BIOS", withoutBios.Summary);
        Assert.True(withBios.CanLaunch, withBios.Summary);
    }

    [Fact]
    public void Ppsspp_RedirectsMemoryStickThroughInstalledFile()
    {
        var executable = Runtime("PPSSPPWindows64.exe", "assets/compat.ini", "assets/lang/en_US.ini", "assets/flash0/font/jpn0.pgf");
        var entry = WriteFile(NewDirectory(), "game.cso");
        var game = Game("108", "psp", "game.cso");

        var (plan, report) = PlanAndCheck(game, Content("108", entry), RuntimeAutoConfigurator.DiscoverPpsspp([executable]));

        Assert.Equal(["--fullscreen", "--pause-menu-exit", entry], plan.Arguments);
        // installed.txt beside the executable must hold the memory stick folder under DataRoot.
        Assert.Equal(Path.Combine(DataRoot, "PPSSPP", "memstick"),
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(executable)!, "installed.txt")).Trim());
        Assert.True(report.CanLaunch, report.Summary);
    }
}
