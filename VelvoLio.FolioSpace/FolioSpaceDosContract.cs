namespace VelvoLio.FolioSpace;

/// <summary>
/// The manifest's <c>dosLaunch</c> object for archive-backed DOS content.
/// </summary>
public sealed record FolioSpaceDosLaunch(
    string? EntrySource,
    string? WorkingDirectory,
    string? InstallDirectory,
    string? DosboxConfig,
    IReadOnlyList<FolioSpaceDosLaunchCandidate>? Candidates,
    IReadOnlyList<string>? Arguments,
    IReadOnlyDictionary<string, string>? KeymapHints = null);

public sealed record FolioSpaceDosLaunchCandidate(string? Path, string? Kind);

public static class FolioSpaceDosContract
{
    /// <summary>
    /// ".dosz" is handled exactly like ".zip".
    /// </summary>
    private static readonly HashSet<string> ArchiveExtensions =
        new(new[] { ".zip", ".dosz" }, StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> ProgramExtensions =
        new(new[] { ".bat", ".com", ".exe" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// DOS content that is delivered as a ZIP or DOSZ archive and must be extracted before launch.
    /// </summary>
    public static bool IsArchiveBacked(FolioSpaceGame game)
    {
        ArgumentNullException.ThrowIfNull(game);
        // Only platform "dos" counts, after trimming and in any case.
        if (!string.Equals(game.Platform?.Trim(), "dos", StringComparison.OrdinalIgnoreCase))
            return false;

        var format = game.Format?.Trim().TrimStart('.');
        // Either sign is enough: FileName "game.bin" with Format "zip" still counts as
        // archive-backed.
        return ArchiveExtensions.Contains(Path.GetExtension(game.FileName?.Trim() ?? string.Empty))
            || (!string.IsNullOrWhiteSpace(format) && ArchiveExtensions.Contains("." + format));
    }

    /// <summary>
    /// A DOS program path ends in BAT, COM, or EXE.
    /// </summary>
    public static bool IsProgramPath(string? path)
        => !string.IsNullOrWhiteSpace(path) && ProgramExtensions.Contains(Path.GetExtension(path.Trim()));
}
