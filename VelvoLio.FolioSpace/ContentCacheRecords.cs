/*
 * Immutable records describe a cached game's index, with length, write-time and optional checksum
 * stamps for each file, and the package files with the checksums they are checked against.
 */
namespace VelvoLio.FolioSpace;

/// <summary>
/// Record equality compares the two list members by reference, so two indexes holding equal entries
/// in separate lists are not equal.
/// </summary>
internal sealed record CacheIndex(int Version, string GameId, string EntryFile, string MainFile, IReadOnlyList<string> DependencyFiles, long? CatalogSize, string VerifiedMainSha1, IReadOnlyList<CacheFileStamp> Files, string? ManifestEntryFile = null, FolioSpaceDosLaunch? DosLaunch = null, FolioSpaceLaunchProfileIdentity? LaunchProfile = null, string? ServiceScope = null, FolioSpaceGame? Game = null);
internal sealed record CacheFileStamp(string RelativePath, long Length, DateTime LastWriteTimeUtc, string? Checksum = null);

internal sealed record PackageFile(string RelativePath, string SourceUrl, long? Size, PackageChecksum Checksum);

/// <summary>
/// IncrementalHash is disposable, and this record does not dispose it, so whoever creates the
/// verifier must.
/// </summary>
internal sealed record ChecksumVerifier(PackageChecksum Checksum, System.Security.Cryptography.IncrementalHash Hash);
internal sealed record PackageChecksum(System.Security.Cryptography.HashAlgorithmName Algorithm, string Value, string Label);
