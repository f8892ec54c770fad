/*
 * Looks up a fixed compatibility profile for a DOS archive by its SHA-1 hash.
 */
namespace VelvoLio.Launcher;

public static class DosCompatibilityProfileCatalog
{
    private static readonly IReadOnlyDictionary<string, DosCompatibilityProfile> Profiles =
        new Dictionary<string, DosCompatibilityProfile>(StringComparer.OrdinalIgnoreCase)
        {
            ["081A8157DD977273E87234A1DCE81420143C6E8B"] = new DosCompatibilityProfile(
                "081A8157DD977273E87234A1DCE81420143C6E8B",
                "PLAY.BAT",
                "DRA4")
        };

    public static DosCompatibilityProfile? Resolve(string? archiveSha1)
    {
        // Null or blank input returns null, surrounding whitespace is trimmed, and an unknown hash
        // also yields null.
        return string.IsNullOrWhiteSpace(archiveSha1)
            ? null
            : Profiles.GetValueOrDefault(archiveSha1.Trim());
    }
}
