/*
 * Immutable records with value equality: counters for a cover synchronization while it runs and
 * when it ends, plus metadata for one cached cover.
 */
namespace VelvoLio.FolioSpace
{
    public sealed record GameCoverSynchronizationProgress(
        int Completed,
        int Total,
        int Downloaded,
        int Reused,
        int Missing,
        int Failed);

    public sealed record GameCoverSynchronizationResult(
        int CatalogGames,
        int GamesWithCovers,
        int Downloaded,
        int Reused,
        int Missing,
        int Failed,
        int Removed);

    /// <summary>
    /// Internal, so only this assembly can use it; Length is a long so cover sizes beyond the int
    /// range still fit.
    /// </summary>
    internal sealed record GameCoverCacheMetadata(
        int Version,
        string ServiceScope,
        string GameId,
        string CoverUrl,
        string MediaType,
        long Length,
        string Sha256,
        DateTimeOffset CachedAtUtc);
}
