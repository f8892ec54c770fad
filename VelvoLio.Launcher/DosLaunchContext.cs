/*
 * Records describing a DOS launch: a candidate entry option with its display label, and the
 * resolved context handed to the launcher.
 */
namespace VelvoLio.Launcher;

public sealed record DosLaunchCandidateOption(string RelativePath, string Kind, bool IsLikelyTool)
{
    /// <summary>
    /// Likely tools get a fixed suffix appended to the path so they stand out in a list.
    /// </summary>
    public string DisplayName => IsLikelyTool ? RelativePath + "（可能是安装或配置工具）" : RelativePath;
}

public sealed record DosLaunchContext(
    string ArchiveSha1,
    string WorkspaceRoot,
    string? EntryFilePath,
    string? EntryRelativePath,
    string? WorkingDirectory,
    string? EmbeddedConfigPath,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> KeymapHints,
    bool UsesAuthoritativeEntry,
    bool UsesAutomaticFallback = false,
    bool UsesCompatibilityProfile = false,
    string? InstallDirectory = null,
    bool StartFullscreen = true);
