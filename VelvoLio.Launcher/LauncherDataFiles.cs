using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvoLio.Launcher;

/// <summary>
/// Reads and atomically writes the launcher's JSON and text files under the data root.
/// </summary>
public static class LauncherDataFiles
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; enums are written as
    /// strings.
    /// </summary>
    private static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Combines the data root that <see cref="DolphinRuntimeWorkspace"/> computes with the given parts.</summary>
    public static string UnderDataRoot(params string[] parts)
        => Path.Combine([DolphinRuntimeWorkspace.GetDataRoot(), .. parts]);

    /// <summary>A game's own folder under &lt;data root&gt;/&lt;area&gt;, named from its id (other characters as _xx).</summary>
    internal static string GameFolder(string area, string? gameId)
        => Path.GetFullPath(UnderDataRoot(area,
            "game-" + string.Concat((gameId ?? string.Empty).Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? c.ToString() : $"_{(int)c:x2}"))));

    /// <summary>Reads a JSON file; a missing file reads as null.</summary>
    public static T? ReadJson<T>(string path)
        where T : class
    {
        // A missing file reads as null, but an empty or malformed file makes the deserializer
        // throw.
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, JsonOptions);
    }

    public static void WriteJson<T>(string path, T value)
        => WriteText(path, JsonSerializer.Serialize(value, JsonOptions));

    /// <summary>Writes through a temporary file beside the target so a reader never sees half a file.</summary>
    public static void WriteText(string path, string content)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The GUID keeps concurrent writers apart, and the file sits in the target's directory so
        // the move stays on one volume.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            // The move replaces the target in one step.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The temporary file remains only if the write or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
