using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

/// <summary>
/// Describes this client and the configured runtimes that can run a game, for the service's launch-profile resolver.
/// </summary>
public static class RuntimeCapabilityCatalog
{
    /// <summary>
    /// One capability per configured runtime whose executable exists and that can run the game: the runtime
    /// <see cref="RuntimeLaunchPlanner.Resolve"/> picks and, for an aggregate arcade entry, Libretro with FBNeo too.
    /// The content set is the game's platform; the core id and SHA-256 are empty for runtimes other than Libretro.
    /// </summary>
    public static async Task<FolioSpaceGameResolveRequest> CreateResolveRequestAsync(
        FolioSpaceGame game,
        RuntimeProfileDocument profiles,
        string clientVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(profiles);
        var routes = new List<(RuntimeKind Kind, FolioSpaceGame Game)>();
        // A route is added only when the planner supports the game. Otherwise only the arcade
        // fallback below can add one.
        var resolution = RuntimeLaunchPlanner.Resolve(game);
        if (resolution.IsSupported)
            routes.Add((resolution.Kind, game));
        // An aggregate arcade entry also offers Libretro with the "fbneo" hint. The hint is the
        // only change, so the platform sent to the service stays the same. The Kind check keeps
        // Libretro from being listed twice when the planner already chose it.
        if (PlatformFilterCatalog.IsAggregateArcade(game.Platform) && resolution.Kind != RuntimeKind.Libretro)
            routes.Add((RuntimeKind.Libretro, game with { EmulatorHint = "fbneo" }));

        var runtimes = new List<FolioSpaceRuntimeCapability>();
        foreach (var (kind, routedGame) in routes)
        {
            var profile = profiles.Runtimes.FirstOrDefault(item => item.Kind == kind);
            // A route is dropped when its runtime has no profile, no executable path, or the
            // executable is missing, so the request can list fewer runtimes than routes, or none
            // at all.
            if (profile is null || string.IsNullOrWhiteSpace(profile.ExecutablePath) || !File.Exists(profile.ExecutablePath))
                continue;

            // An executable without a version resource has no FileVersion, and it is sent as
            // "unknown".
            var version = FileVersionInfo.GetVersionInfo(profile.ExecutablePath).FileVersion;
            var coreId = string.Empty;
            var coreSha256 = string.Empty;
            if (kind == RuntimeKind.Libretro && LibretroCoreCatalog.Resolve(routedGame) is { } core)
            {
                // Resolve already returned a core for this same game on the line above, so the
                // core id is never null here; for example "fbneo_libretro.dll" becomes "fbneo".
                coreId = GetLibretroCoreId(routedGame)!;
                var corePath = LibretroRuntimeWorkspace.GetCorePath(profile.ExecutablePath, core);
                // A missing core file leaves the SHA-256 empty but still reports the core id. The
                // hash is the lowercase hex of the whole core file, 64 characters long.
                if (File.Exists(corePath))
                {
                    await using var stream = File.OpenRead(corePath);
                    coreSha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
                }
            }

            runtimes.Add(new FolioSpaceRuntimeCapability(
                GetRuntimeId(kind),
                string.IsNullOrWhiteSpace(version) ? "unknown" : version,
                game.Platform?.Trim().ToLowerInvariant() ?? string.Empty,
                coreId,
                coreSha256));
        }

        // The OS and architecture are lower-cased enum names, for example Win32NT becomes
        // "win32nt" and X64 becomes "x64".
        return new FolioSpaceGameResolveRequest(
            new FolioSpaceClientIdentity(
                "VelvoLio",
                clientVersion,
                Environment.OSVersion.Platform.ToString().ToLowerInvariant(),
                RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()),
            runtimes);
    }

    /// <summary>The runtime's id in the service's launch profiles.</summary>
    public static string GetRuntimeId(RuntimeKind kind) => kind switch
    {
        RuntimeKind.Flycast => "flycast",
        RuntimeKind.Supermodel => "supermodel",
        RuntimeKind.Mame => "mame",
        RuntimeKind.DosboxStaging => "dosbox-staging",
        RuntimeKind.Libretro => "libretro",
        RuntimeKind.Dolphin => "dolphin",
        RuntimeKind.Pcsx2 => "pcsx2",
        RuntimeKind.Ppsspp => "ppsspp",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The runtime kind has no id.")
    };

    /// <summary>The Libretro core's file name without "_libretro.dll" (e.g. "fbneo"), or null when no core is mapped.</summary>
    public static string? GetLibretroCoreId(FolioSpaceGame game)
        => LibretroCoreCatalog.Resolve(game)?.FileName.Replace("_libretro.dll", string.Empty, StringComparison.OrdinalIgnoreCase);
}
