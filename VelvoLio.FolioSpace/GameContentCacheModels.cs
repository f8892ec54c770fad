namespace VelvoLio.FolioSpace;

/// <summary>
/// Progress reported while Folio Space downloads and verifies game content.
/// </summary>
public sealed record DownloadProgress(
    string GameTitle,
    string FileName,
    long BytesReceived,
    long? TotalBytes,
    ContentPreparationPhase Phase = ContentPreparationPhase.Downloading)
{
    /// <summary>
    /// Gets the download completion as a percentage between 0 and 100.
    /// The value is unavailable when the total size is unknown or not positive.
    /// </summary>
    public double? Percentage => TotalBytes is > 0
        ? Math.Clamp(BytesReceived / (double)TotalBytes.Value * 100d, 0d, 100d)
        : null;
}

/// <summary>
/// Verified launch data for cached Folio Space content.
/// </summary>
public sealed record CachedGameContent(
    string GameId,
    string DirectoryPath,
    string EntryFilePath,
    string MainFilePath,
    IReadOnlyList<string> DependencyPaths,
    string? VerifiedMainSha1 = null,
    string? ManifestEntryFile = null,
    FolioSpaceDosLaunch? DosLaunch = null,
    FolioSpaceLaunchProfileIdentity? LaunchProfile = null,
    string? ServiceScope = null,
    FolioSpaceGame? Game = null,
    IReadOnlyDictionary<string, string>? VerifiedChecksums = null);

/// <summary>
/// State probing result for a verified cached Folio Space game.
/// Ready content may be launched; not-ready results carry a diagnostic message.
/// </summary>
public sealed record CachedGameContentLookup(
    bool IsReady,
    CachedGameContent? Content,
    string Message)
{
    /// <summary>
    /// Creates a ready cached-content lookup result.
    /// </summary>
    public static CachedGameContentLookup Ready(CachedGameContent content)
    {
        return new CachedGameContentLookup(
            true,
            content,
            "Verified cached content is ready.");
    }

    /// <summary>
    /// Creates a non-launchable cached-content lookup result with a diagnostic.
    /// </summary>
    public static CachedGameContentLookup NotReady(string message)
    {
        return new CachedGameContentLookup(false, null, message);
    }
}

/// <summary>
/// Cache registration of a game within a service scope.
/// </summary>
public sealed record CachedGameRegistration(
    string GameId,
    string ServiceScope,
    FolioSpaceGame Game);

/// <summary>
/// Raised when a trusted archive revision disagrees with current full-open metadata.
/// </summary>
public sealed class DosArchiveRevisionChangedException : IOException
{
    /// <summary>
    /// Creates a revision-change exception.
    /// </summary>
    public DosArchiveRevisionChangedException(string message)
        : base(message)
    {
    }
}
