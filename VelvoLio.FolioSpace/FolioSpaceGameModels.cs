/*
 * Records for a catalog game, its launch manifest with per-file entries, and the launch finally
 * chosen. A selection comes either from a resolved launch profile or from a legacy manifest that
 * has no profile. An HttpRequestException subtype carries an HTTP status code alongside its
 * message.
 */
using System.Net;

namespace VelvoLio.FolioSpace;

public sealed record FolioSpaceGame(
    [property: System.Text.Json.Serialization.JsonConverter(typeof(StringOrNumberJsonConverter))]
    string? Id,
    string? Title,
    string? Platform,
    string? RomSetName,
    string? Format,
    string? FileName,
    long? Size,
    string? Sha1,
    string? EmulatorHint,
    string? InputProfile,
    string? CoverUrl,
    string? ManifestUrl,
    string? DownloadUrl)
{
    /// <summary>
    /// JsonIgnore keeps this derived value out of serialized output. A blank Platform yields just
    /// Title; "Doom" with "DOS" gives "Doom - DOS".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? DisplayName => string.IsNullOrWhiteSpace(Platform) ? Title : $"{Title} - {Platform}";
}

public sealed record FolioSpaceGameManifest(
    FolioSpaceGame Game,
    string FileUrl,
    string EntryFile,
    IReadOnlyList<FolioSpaceManifestFile>? Files,
    FolioSpaceDosLaunch? DosLaunch = null);

public sealed record FolioSpaceManifestFile(
    string? Name,
    string? Role,
    string? Url,
    long? Size,
    string? Checksum);

public sealed record FolioSpaceGameLaunchSelection(
    FolioSpaceGameManifest Manifest,
    FolioSpaceLaunchProfileIdentity? Profile,
    bool UsedLegacyManifest)
{
    /// <summary>
    /// Core id and hash from the launch's runtime win; the matched capability's values are used
    /// only where the runtime leaves them null.
    /// </summary>
    public static FolioSpaceGameLaunchSelection Resolved(
        FolioSpaceResolvedGameLaunch launch,
        FolioSpaceRuntimeCapability matchedCapability)
        => new(
            launch.Manifest,
            new FolioSpaceLaunchProfileIdentity(
                launch.LaunchProfileId,
                launch.ProfileRevision,
                launch.Runtime.Id,
                launch.Runtime.Version,
                launch.Runtime.ContentSet,
                launch.Runtime.CoreId ?? matchedCapability.CoreId,
                launch.Runtime.CoreSha256 ?? matchedCapability.CoreSha256),
            UsedLegacyManifest: false);

    /// <summary>
    /// Legacy selections carry no profile identity, and the flag records that origin.
    /// </summary>
    public static FolioSpaceGameLaunchSelection Legacy(FolioSpaceGameManifest manifest)
        => new(manifest, Profile: null, UsedLegacyManifest: true);
}

/// <summary>
/// The status code reaches the base exception with no inner exception attached.
/// </summary>
public sealed class FolioSpaceLaunchProfileUnavailableException(
    HttpStatusCode statusCode,
    string message) : HttpRequestException(message, inner: null, statusCode);
