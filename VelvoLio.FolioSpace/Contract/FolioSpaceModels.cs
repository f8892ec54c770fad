/*
 * Immutable records carry a game-launch resolution exchange: a request pairs the client's identity
 * with the runtimes it offers, and a resolved launch returns a profile and revision, one runtime
 * and a manifest.
 */
namespace VelvoLio.FolioSpace;

public sealed record FolioSpaceClientIdentity(string Name, string Version, string Platform, string Architecture);

public sealed record FolioSpaceRuntimeCapability(string Id, string Version, string ContentSet, string CoreId, string CoreSha256);

public sealed record FolioSpaceGameResolveRequest(FolioSpaceClientIdentity Client, IReadOnlyList<FolioSpaceRuntimeCapability> Runtimes);

/// <summary>
/// Core fields default to null here, whereas a capability must supply both.
/// </summary>
public sealed record FolioSpaceResolvedRuntime(
    string Id,
    string Version,
    string ContentSet,
    string? CoreId = null,
    string? CoreSha256 = null);

public sealed record FolioSpaceResolvedGameLaunch(
    string LaunchProfileId,
    int ProfileRevision,
    FolioSpaceResolvedRuntime Runtime,
    FolioSpaceGameManifest Manifest);

/// <summary>
/// Holds the profile and runtime fields as flat values rather than nested records.
/// </summary>
public sealed record FolioSpaceLaunchProfileIdentity(
    string LaunchProfileId,
    int ProfileRevision,
    string RuntimeId,
    string RuntimeVersion,
    string ContentSet,
    string? CoreId = null,
    string? CoreSha256 = null);
