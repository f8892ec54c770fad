namespace VelvoLio.Launcher;

public sealed record RuntimeProfile(
    RuntimeKind Kind,
    string ExecutablePath,
    string WorkingDirectory,
    IReadOnlyList<string> Arguments);

public sealed record RuntimeProfileDocument(IReadOnlyList<RuntimeProfile> Runtimes);

/// <summary>
/// The saved runtime profiles, one per runtime kind, as JSON under the data root.
/// </summary>
public static class RuntimeProfileStore
{
    /// <summary>
    /// The file sits under the data root, so profiles are shared by every caller that omits a path.
    /// </summary>
    public static string DefaultPath => LauncherDataFiles.UnderDataRoot("runtime-profiles.json");

    public static RuntimeProfileDocument Load(string? path = null)
    {
        var document = LauncherDataFiles.ReadJson<RuntimeProfileDocument>(path ?? DefaultPath);
        // A null document or a null Runtimes list becomes an empty list, so callers never see null
        // Runtimes.
        return new RuntimeProfileDocument(document?.Runtimes ?? []);
    }

    /// <summary>Replaces the profile of the same kind, or adds it, and returns the saved document.</summary>
    public static RuntimeProfileDocument Upsert(RuntimeProfile profile, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var current = Load(path);
        // Every profile of this kind is dropped before the new one is appended, so each kind
        // appears at most once and the newest profile is always last.
        var document = new RuntimeProfileDocument(
            [.. current.Runtimes.Where(item => item.Kind != profile.Kind), profile]);
        LauncherDataFiles.WriteJson(path ?? DefaultPath, document);
        return document;
    }
}
