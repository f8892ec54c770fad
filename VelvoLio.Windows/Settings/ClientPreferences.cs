/*
 * Holds the window's endpoint, cache folder, platform filter and token choice as one record, and
 * moves it to and from a JSON file under the launcher's data root. Load uses defaults when nothing
 * is read. A saved record is kept as it is, except that a blank cache folder is replaced with the
 * caller's default.
 */
using VelvoLio.Launcher;

namespace VelvoLio.Windows.Settings;

public sealed record ClientPreferences(string? Endpoint, string CacheRoot, string? PlatformFilter, bool RememberToken)
{
    public static ClientPreferences CreateDefault(string cacheRoot) => new(null, cacheRoot, null, false);
}

/// <summary>
/// The window's connection and cache preferences as JSON under the launcher's data root.
/// </summary>
public static class ClientPreferenceStore
{
    private static string PreferencesPath => LauncherDataFiles.UnderDataRoot("client-preferences.json");

    public static ClientPreferences Load(string defaultCacheRoot)
    {
        var preferences = LauncherDataFiles.ReadJson<ClientPreferences>(PreferencesPath);
        // A saved file whose CacheRoot is empty or whitespace keeps all its other values, because
        // only CacheRoot is replaced, through a with-copy.
        return preferences is null
            ? ClientPreferences.CreateDefault(defaultCacheRoot)
            : string.IsNullOrWhiteSpace(preferences.CacheRoot) ? preferences with { CacheRoot = defaultCacheRoot } : preferences;
    }

    public static void Save(ClientPreferences preferences) => LauncherDataFiles.WriteJson(PreferencesPath, preferences);
}
