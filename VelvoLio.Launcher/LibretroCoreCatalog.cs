/*
 * Picks a libretro core for a game by normalizing its emulator hint and platform strings and
 * testing them against a fixed, ordered chain of aliases. It returns one of the static
 * descriptors, or null. Each descriptor bundles a short key, a display name, the core DLL file
 * name and a case-insensitive set of accepted file extensions. Because the chain returns on the
 * first match, the order of the checks settles any conflict between a hint and a platform. Several
 * descriptors load the same DLL, so only their key and extension set tell them apart.
 */
namespace VelvoLio.Launcher;

using System;
using System.Collections.Generic;
using VelvoLio.FolioSpace;

/// <summary>
/// Maps launcher platform hints to the explicit libretro core DLL.
/// </summary>
public static class LibretroCoreCatalog
{
    /// <summary>
    /// Each descriptor takes, in order, the key that LibretroPlatformPolicyCatalog switches on as
    /// Platform, the core's display name, the DLL file name and the extensions; OrdinalIgnoreCase
    /// makes ".NES" and ".nes" the same entry.
    /// </summary>
    private static readonly LibretroCoreDescriptor Nes = new(
        "nes",
        "FCEUmm",
        "fceumm_libretro.dll",
        new HashSet<string>(new[] { ".nes", ".fds", ".unf", ".unif", ".zip" }, StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor Snes = new(
        "snes",
        "bsnes",
        "bsnes_libretro.dll",
        new HashSet<string>(new[] { ".sfc", ".smc", ".swc", ".fig", ".bs", ".zip" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor MegaDrive = new(
        "md",
        "BlastEm",
        "blastem_libretro.dll",
        new HashSet<string>(new[] { ".bin", ".md", ".gen", ".smd", ".68k", ".sgd", ".zip" },
            StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Sega32X, SegaMasterSystem, GameGear, Sg1000 and SegaCd all load picodrive_libretro.dll; only
    /// their keys and extension sets differ.
    /// </summary>
    private static readonly LibretroCoreDescriptor Sega32X = new(
        "32x",
        "PicoDrive",
        "picodrive_libretro.dll",
        new HashSet<string>(
            new[] { ".bin", ".gen", ".smd", ".md", ".32x", ".cue", ".iso", ".chd", ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor SegaMasterSystem = new(
        "sms",
        "PicoDrive",
        "picodrive_libretro.dll",
        new HashSet<string>(new[] { ".sms", ".bin", ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor GameGear = new(
        "gamegear",
        "PicoDrive",
        "picodrive_libretro.dll",
        new HashSet<string>(new[] { ".gg", ".bin", ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor Sg1000 = new(
        "sg1000",
        "PicoDrive",
        "picodrive_libretro.dll",
        new HashSet<string>(new[] { ".sg", ".sc", ".bin", ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor SegaCd = new(
        "segacd",
        "PicoDrive",
        "picodrive_libretro.dll",
        new HashSet<string>(new[] { ".cue", ".iso", ".chd" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor NeoGeo = new(
        "neogeo",
        "FinalBurn Neo",
        "fbneo_libretro.dll",
        new HashSet<string>(new[] { ".zip", ".7z", ".cue", ".ccd" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor NeoGeoCd = new(
        "neogeocd",
        "NeoCD",
        "neocd_libretro.dll",
        new HashSet<string>(new[] { ".cue", ".chd" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor CapcomPlaySystem = new(
        "cps",
        "FinalBurn Neo",
        "fbneo_libretro.dll",
        new HashSet<string>(new[] { ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor Saturn = new(
        "saturn",
        "Beetle Saturn",
        "mednafen_saturn_libretro.dll",
        new HashSet<string>(
            new[] { ".ccd", ".chd", ".cue", ".toc", ".m3u", ".zip" },
            StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The key keeps its hyphen as "pc-fx", while Resolve compares the normalized input against
    /// "pcfx"; LibretroPlatformPolicyCatalog matches the hyphenated key.
    /// </summary>
    private static readonly LibretroCoreDescriptor PcFx = new(
        "pc-fx",
        "Beetle PC-FX",
        "mednafen_pcfx_libretro.dll",
        new HashSet<string>(new[] { ".cue", ".ccd", ".toc", ".chd" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor PcEngine = new(
        "pce",
        "Beetle SuperGrafx",
        "mednafen_supergrafx_libretro.dll",
        new HashSet<string>(new[] { ".pce", ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Shares its DLL with PcEngine and PcEngineCd, and ".pce" appears both here and in PcEngine's
    /// set.
    /// </summary>
    private static readonly LibretroCoreDescriptor SuperGrafx = new(
        "supergrafx",
        "Beetle SuperGrafx",
        "mednafen_supergrafx_libretro.dll",
        new HashSet<string>(new[] { ".sgx", ".pce", ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor PcEngineCd = new(
        "pcecd",
        "Beetle SuperGrafx",
        "mednafen_supergrafx_libretro.dll",
        new HashSet<string>(new[] { ".cue", ".ccd", ".chd" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor GameBoyAdvance = new(
        "gba",
        "mGBA",
        "mgba_libretro.dll",
        new HashSet<string>(new[] { ".gba", ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor GameBoy = new(
        "gb",
        "SameBoy",
        "sameboy_libretro.dll",
        new HashSet<string>(new[] { ".gb", ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor GameBoyColor = new(
        "gbc",
        "SameBoy",
        "sameboy_libretro.dll",
        new HashSet<string>(new[] { ".gbc", ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor PlayStation = new(
        "ps1",
        "SwanStation",
        "swanstation_libretro.dll",
        new HashSet<string>(new[] {
                ".pbp",
                ".bin",
                ".img",
                ".cue",
                ".iso",
                ".chd",
                ".m3u",
                ".ecm",
                ".mds",
                ".zip",
                ".7z",
            },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor Nintendo64 = new(
        "n64",
        "Mupen64Plus-Next",
        "mupen64plus_next_libretro.dll",
        new HashSet<string>(new[] { ".n64", ".v64", ".z64", ".ndd", ".bin", ".u1", ".zip", ".7z" },
            StringComparer.OrdinalIgnoreCase));

    private static readonly LibretroCoreDescriptor Pc98 = new(
        "pc98",
        "Neko Project II Kai",
        "np2kai_libretro.dll",
        new HashSet<string>(new[] {
                ".d98", ".zip", ".98d", ".fdi", ".fdd", ".2hd", ".tfd", ".d88", ".88d",
                ".hdm", ".xdf", ".dup", ".cmd", ".hdi", ".thd", ".nhd", ".hdd", ".hdn",
            },
            StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first descriptor whose aliases match. An unguarded hint alias such as "fceumm"
    /// matches whatever the platform says. Aliases guarded by IsNullOrWhiteSpace(platform) accept
    /// the hint only when no platform is given. Returns null when nothing matches, including when
    /// both values are null.
    /// </summary>
    public static LibretroCoreDescriptor? Resolve(FolioSpaceGame game)
    {
        // Both values are normalized the same way, so aliases are written lowercase without
        // hyphens or spaces; for example "Super Famicom" becomes "superfamicom".
        var hint = Normalize(game.EmulatorHint);
        var platform = Normalize(game.Platform);
        // Checks near the top that accept either value take priority over later platform checks: a
        // hint of "nes" with a platform of "snes" returns Nes.
        if (hint is "nes" or "fceumm" ||
            platform is "nes" or "famicom")
        {
            return Nes;
        }

        if (hint is "snes" or "bsnes" ||
            platform is "snes" or "sfc" or "superfamicom")
        {
            return Snes;
        }

        if (hint is "md" or "genesis" or "megadrive" or "blastem" ||
            platform is "md" or "genesis" or "megadrive")
        {
            return MegaDrive;
        }
        // Here the hint counts only when the platform is blank, so a hint alone cannot override a
        // platform that is given.
        if (platform is "sms" or "mastersystem" or "segamastersystem" or "markiii" ||
            (string.IsNullOrWhiteSpace(platform) &&
                hint is "sms" or "mastersystem" or "segamastersystem"))
        {
            return SegaMasterSystem;
        }
        if (platform is "gamegear" or "segagamegear" or "gg" ||
            (string.IsNullOrWhiteSpace(platform) &&
                hint is "gamegear" or "segagamegear" or "gg"))
        {
            return GameGear;
        }
        if (platform is "sg1000" or "segasg1000" ||
            (string.IsNullOrWhiteSpace(platform) && hint is "sg1000" or "segasg1000"))
        {
            return Sg1000;
        }
        if (platform is "segacd" or "megacd" ||
            (string.IsNullOrWhiteSpace(platform) &&
                hint is "segacd" or "megacd"))
        {
            return SegaCd;
        }
        // Hint "picodrive" reaches this check only if nothing earlier matched. Platform "sms" has
        // already returned SegaMasterSystem above, while a blank platform with hint "picodrive"
        // lands here on Sega32X.
        if (hint is "32x" or "picodrive" ||
            platform is "32x" or "sega32x")
        {
            return Sega32X;
        }
        // Checked before NeoGeo, so hint "fbneo" with platform "cps2" resolves to
        // CapcomPlaySystem, not NeoGeo.
        if (hint is "cps" or "cps1" or "cps2" or "cps3" ||
            platform is "cps" or "cps1" or "cps2" or "cps3")
        {
            return CapcomPlaySystem;
        }
        // Also ahead of the NeoGeo check, so platform "neocd" with hint "fbneo" returns NeoGeoCd.
        if (platform is "neogeocd" or "neocd" or "ngcd" ||
            (string.IsNullOrWhiteSpace(platform) &&
                hint is "neogeocd" or "neocd" or "ngcd"))
        {
            return NeoGeoCd;
        }
        if (hint is "neogeo" or "fbneo" or "finalburnneo" ||
            platform is "neogeo" or "neo-geo")
        {
            return NeoGeo;
        }
        if (hint is "saturn" or "beetlesaturn" or "mednafensaturn" ||
            platform is "saturn" or "segasaturn")
        {
            return Saturn;
        }
        if (hint is "pcfx" or "beetlepcfx" or "mednafenpcfx" ||
            platform is "pcfx") return PcFx;
        // The CD and SuperGrafx checks run before PcEngine, and all three share one core. Platform
        // "pcecd" with hint "beetlesupergrafx" returns PcEngineCd; that hint reaches PcEngine only
        // with a blank platform.
        if (platform is "pcecd" or "pcenginecd" or "turbografxcd" or "tgcd" ||
            (string.IsNullOrWhiteSpace(platform) &&
                hint is "pcecd" or "pcenginecd" or "turbografxcd" or "tgcd"))
        {
            return PcEngineCd;
        }
        if (platform is "supergrafx" or "sgx" ||
            (string.IsNullOrWhiteSpace(platform) &&
                hint is "supergrafx" or "sgx"))
        {
            return SuperGrafx;
        }
        if (platform is "pce" or "pcengine" or "turbografx16" or "tg16" ||
            (string.IsNullOrWhiteSpace(platform) &&
                hint is "pce" or "pcengine" or "turbografx16" or "tg16" or
                "beetlesupergrafx" or "mednafensupergrafx"))
        {
            return PcEngine;
        }
        if (hint is "gba" or "mgba" ||
            platform is "gba" or "gameboyadvance")
        {
            return GameBoyAdvance;
        }

        // Colour is tested before plain Game Boy, so hint "sameboy" with platform "gbc" returns
        // GameBoyColor. The same hint with a blank platform falls through to GameBoy.
        if (hint == "gbc" ||
            platform is "gbc" or "gameboycolor")
        {
            return GameBoyColor;
        }

        if (hint is "gb" or "sameboy" ||
            platform is "gb" or "gameboy")
        {
            return GameBoy;
        }

        if (hint is "ps1" or "psx" or "swanstation" ||
            platform is "ps1" or "psx" or "playstation")
        {
            return PlayStation;
        }
        if (hint is "n64" or "mupen64plus" or "mupen64plusnext" ||
            platform is "n64" or "nintendo64")
        {
            return Nintendo64;
        }
        // As with the Sega and PC Engine checks above, a PC-98 hint counts only when the platform
        // is blank.
        if (platform is "pc98" or "pc9801" or "necpc98" ||
            (string.IsNullOrWhiteSpace(platform) &&
             hint is "pc98" or "pc9801" or "np2kai" or "nekoprojectiikai"))
        {
            return Pc98;
        }
        // No alias matched; LibretroPlatformPolicyCatalog.Resolve turns this null into a null
        // policy.
        return null;
    }

    /// <summary>
    /// Trims, lowercases with the invariant culture and strips hyphens and spaces, so " Mega-Drive
    /// " becomes "megadrive". Null stays null and matches none of the patterns. An all-whitespace
    /// value becomes "" and counts as a blank platform.
    /// </summary>
    private static string? Normalize(string? value) =>
        value?.Trim().ToLowerInvariant().Replace("-", string.Empty).Replace(" ", string.Empty);
}
