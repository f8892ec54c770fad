namespace VelvoLio.Launcher;

internal sealed record DosLaunchSelection(string GameId, string ArchiveSha1, string EntryRelativePath);

/// <summary>
/// The startup program a player chose for a DOS archive, keyed by game and archive SHA-1 so that a new archive
/// revision never reuses an old choice.
/// </summary>
public static class DosLaunchSelectionStore
{
    /// <summary>
    /// A single JSON file holds the selections for every game.
    /// </summary>
    private static string StorePath => LauncherDataFiles.UnderDataRoot("dos-launch-selections.json");

    internal static string? Load(string gameId, string archiveSha1)
        => Read().FirstOrDefault(item => Matches(item, gameId, archiveSha1))?.EntryRelativePath;

    /// <summary>
    /// Any existing record for the same game and SHA-1 is dropped first, so each pair holds at most
    /// one choice.
    /// </summary>
    internal static void Save(string gameId, string archiveSha1, string entryRelativePath)
        => LauncherDataFiles.WriteJson(StorePath,
            Read().Where(item => !Matches(item, gameId, archiveSha1))
                .Append(new DosLaunchSelection(gameId, archiveSha1, entryRelativePath))
                .ToArray());

    public static void Clear(string gameId, string archiveSha1)
        => LauncherDataFiles.WriteJson(StorePath, Read().Where(item => !Matches(item, gameId, archiveSha1)).ToArray());

    private static DosLaunchSelection[] Read() => LauncherDataFiles.ReadJson<DosLaunchSelection[]>(StorePath) ?? [];

    /// <summary>
    /// Game ids compare exactly; SHA-1 values compare ignoring case.
    /// </summary>
    private static bool Matches(DosLaunchSelection item, string gameId, string archiveSha1)
        => string.Equals(item.GameId, gameId, StringComparison.Ordinal) &&
           string.Equals(item.ArchiveSha1, archiveSha1, StringComparison.OrdinalIgnoreCase);
}
