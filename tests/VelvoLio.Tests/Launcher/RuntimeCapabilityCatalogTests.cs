/*
 * Covers RuntimeCapabilityCatalog.CreateResolveRequestAsync, which describes the client and each
 * configured runtime whose executable exists for a game. It also covers the platform family checks
 * in PlatformFilterCatalog. Runtime folders are built on disk so the request can hash real core
 * files.
 */
using System.Security.Cryptography;
using VelvoLio.Launcher;
using static VelvoLio.Tests.TestSupport;

namespace VelvoLio.Tests.Launcher;

public sealed class RuntimeCapabilityCatalogTests
{
    [Fact]
    public async Task CreateResolveRequest_ForAnAggregateArcadeEntry_OffersMameAndLibretroFbneo()
    {
        var mame = WriteFile(NewDirectory(), "mame.exe");
        var retroArch = WriteFile(NewDirectory(), "retroarch.exe");
        // The core file lives in the cores folder beside retroarch.exe, and its bytes are hashed
        // into the request.
        WriteFile(Path.GetDirectoryName(retroArch)!, "cores/fbneo_libretro.dll", "fbneo core");
        var profiles = new RuntimeProfileDocument(
            [new RuntimeProfile(RuntimeKind.Libretro, retroArch, "", []), new RuntimeProfile(RuntimeKind.Mame, mame, "", [])]);

        // Arcade in mixed case is still treated as the aggregate arcade family.
        var request = await RuntimeCapabilityCatalog.CreateResolveRequestAsync(Game("201", "Arcade", "sf2.zip"), profiles, "1.304");

        Assert.Equal(("VelvoLio", "1.304"), (request.Client.Name, request.Client.Version));
        // MAME comes first even though the profile document lists RetroArch first. MAME's version
        // is reported as unknown, and its core fields are empty.
        Assert.Collection(
            request.Runtimes,
            runtime => Assert.Equal(("mame", "unknown", "arcade", "", ""),
                (runtime.Id, runtime.Version, runtime.ContentSet, runtime.CoreId, runtime.CoreSha256)),
            runtime => Assert.Equal(("libretro", "fbneo", Convert.ToHexStringLower(SHA256.HashData("fbneo core"u8))),
                (runtime.Id, runtime.CoreId, runtime.CoreSha256)));
    }

    [Fact]
    public async Task CreateResolveRequest_LeavesOutARuntimeWhoseExecutableIsMissing()
    {
        // This path is never written, so the only runtime is dropped from the request.
        var profiles = new RuntimeProfileDocument(
            [new RuntimeProfile(RuntimeKind.Libretro, Path.Combine(NewDirectory(), "retroarch.exe"), "", [])]);

        var request = await RuntimeCapabilityCatalog.CreateResolveRequestAsync(Game("202", "nes", "cart.nes"), profiles, "1.304");

        Assert.Empty(request.Runtimes);
    }

    [Fact]
    public void KnownPlatforms_EachRouteToARuntime()
        => Assert.All(PlatformFilterCatalog.KnownPlatforms, platform =>
            Assert.True(RuntimeLaunchPlanner.Resolve(Game("203", platform, "game.bin")).IsSupported, platform));

    [Theory]
    [InlineData("CPS2", true, false)]
    [InlineData(" arcade ", false, true)]
    [InlineData("MAME", false, true)]
    [InlineData("neogeo", false, false)]
    public void PlatformFamilies_AreRecognizedWhateverTheCase(string platform, bool cps, bool aggregateArcade)
        => Assert.Equal((cps, aggregateArcade), (PlatformFilterCatalog.IsCpsFamily(platform), PlatformFilterCatalog.IsAggregateArcade(platform)));
}
