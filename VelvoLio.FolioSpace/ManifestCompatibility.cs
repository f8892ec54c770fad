/*
 * Immutable records for compatibility checks: a single issue with code, severity and message, and
 * a per-game evaluation gathering state, counts and issues.
 */
namespace VelvoLio.FolioSpace
{
    public sealed record ManifestCompatibilityIssue(
        string Code,
        ManifestCompatibilityIssueSeverity Severity,
        string Message);

    public sealed record ManifestCompatibilityEvaluation(
        string GameId,
        ManifestCompatibilityState State,
        int FileCount,
        int DependencyCount,
        IReadOnlyList<ManifestCompatibilityIssue> Issues);
}
