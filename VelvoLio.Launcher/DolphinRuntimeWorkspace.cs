/*
 * Locates the console emulator's per-user data directory and, when asked, prepares it and keeps a
 * few settings in its ini files in a managed state. Resolve builds the directory path under
 * GetDataRoot. Only when preparing does it create the directory, probe that it can be written, and
 * run EnsureManagedSettings, which edits the main ini and then chains to the graphics and
 * controller files. Ini edits go through FindOrAddSection, FindSectionEnd and SetValue, which work
 * by index on an in-memory list of lines. The main and graphics files are rewritten through a
 * uniquely named temporary file only when their text changed.
 */
using System.Text;
using System.Globalization;
using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

public static class DolphinRuntimeWorkspace
{
    /// <summary>
    /// Comparison ignores case, so ".ISO" and ".iso" both match.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedContentExtensions = new HashSet<string>([".rvz", ".iso", ".gcm", ".gcz", ".ciso", ".tgc", ".dol", ".elf", ".m3u"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// With prepare false nothing on disk changes, and the result only reports the path and whether
    /// it exists. With prepare true, creation, the write probe and the settings pass run in that
    /// order, and any failure among them throws out of Resolve. A null renderSettings falls back to
    /// the default.
    /// </summary>
    public static DolphinLaunchContext Resolve(bool prepare, GameCubeRenderSettings? renderSettings = null)
    {
        var userDirectory = Path.GetFullPath(Path.Combine(GetDataRoot(), "Dolphin", "User"));
        if (prepare)
        {
            Directory.CreateDirectory(userDirectory);
            VerifyWritable(userDirectory);
            EnsureManagedSettings(userDirectory, renderSettings ?? GameCubeRenderSettings.Default);
        }
        return new(userDirectory, Directory.Exists(userDirectory));
    }

    public static bool IsGameCube(FolioSpaceGame game)
    {
        // A null Platform yields null here, which matches none of the aliases below.
        var platform = game.Platform?.Trim().ToLowerInvariant();
        var emulator = game.EmulatorHint?.Trim().ToLowerInvariant();
        // The emulator hint is consulted only when the platform is blank, so Platform "pc" with
        // hint "dolphin" returns false, while a blank platform with hint " Dolphin " returns true.
        return platform is "gamecube" or "gc" or "gcn" or "ngc" ||
               (string.IsNullOrWhiteSpace(platform) && emulator is "dolphin" or "gamecube");
    }

    private static void VerifyWritable(string directory)
    {
        // A fresh GUID in the name keeps the probe from colliding with an existing file, which
        // CreateNew would reject.
        var probe = Path.Combine(directory, $".velvolio-write-probe-{Guid.NewGuid():N}.tmp");
        try
        {
            // Opening with CreateNew and write-through and writing one byte makes an unwritable
            // directory throw here; the finally block still removes any probe that got created.
            using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough);
            stream.WriteByte(0);
        }
        finally
        {
            if (File.Exists(probe)) File.Delete(probe);
        }
    }

    private static void EnsureManagedSettings(string userDirectory, GameCubeRenderSettings renderSettings)
    {
        var configDirectory = Path.Combine(userDirectory, "Config");
        Directory.CreateDirectory(configDirectory);
        var iniPath = Path.Combine(configDirectory, "Dolphin.ini");
        // A missing file starts as an empty list, so the sections below are appended from scratch.
        var lines = File.Exists(iniPath) ? File.ReadAllLines(iniPath).ToList() : [];

        var analyticsSection = FindSection(lines, "Analytics");
        if (analyticsSection < 0)
        {
            // Keeps a blank line between the previous last line and the new header, unless the
            // list is empty or already ends blank.
            if (lines.Count > 0 && lines[^1].Length > 0) lines.Add(string.Empty);
            analyticsSection = lines.Count;
            lines.Add("[Analytics]");
        }
        var analyticsEnd = FindSectionEnd(lines, analyticsSection);
        // PermissionAsked is forced to True, while Enabled is set to False only when the key is
        // absent, so an existing Enabled value is left as it is.
        SetValue(lines, analyticsSection, ref analyticsEnd, "PermissionAsked", "True", true);
        SetValue(lines, analyticsSection, ref analyticsEnd, "Enabled", "False", false);

        // The display section is looked up after the analytics edits because those inserts shift
        // later line indices; analyticsEnd is not used past this point.
        var displaySection = FindOrAddSection(lines, "Display");
        var displayEnd = FindSectionEnd(lines, displaySection);
        SetValue(lines, displaySection, ref displayEnd, "Fullscreen", "True", true);
        // Lines are joined with the platform newline plus a trailing one. The ordinal compare
        // below means a file that differs only in line endings is still rewritten.
        var content = string.Join(Environment.NewLine, lines) + Environment.NewLine;
        // An unchanged file skips the write, but the graphics and controller files are still
        // brought in line.
        if (File.Exists(iniPath) && string.Equals(File.ReadAllText(iniPath), content, StringComparison.Ordinal))
        {
            EnsureManagedGraphics(configDirectory, renderSettings);
            EnsureManagedGamePad(configDirectory);
            return;
        }
        var temporary = Path.Combine(configDirectory, $".Dolphin.ini.{Guid.NewGuid():N}.tmp");
        try
        {
            // Writing the full text to a temporary file first means the target is replaced only by
            // a completely written file; if the move fails, the finally block removes the
            // leftover.
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            File.Move(temporary, iniPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        EnsureManagedGraphics(configDirectory, renderSettings);
        EnsureManagedGamePad(configDirectory);
    }

    private static void EnsureManagedGraphics(string configDirectory, GameCubeRenderSettings renderSettings)
    {
        var graphicsPath = Path.Combine(configDirectory, "GFX.ini");
        var lines = File.Exists(graphicsPath) ? File.ReadAllLines(graphicsPath).ToList() : [];
        var settingsSection = FindOrAddSection(lines, "Settings");
        var settingsEnd = FindSectionEnd(lines, settingsSection);
        // InternalResolution is always overwritten, formatted with the invariant culture so the
        // number carries no locale-specific characters.
        SetValue(lines, settingsSection, ref settingsEnd, "InternalResolution", renderSettings.DolphinInternalResolution.ToString(CultureInfo.InvariantCulture), true);
        var content = string.Join(Environment.NewLine, lines) + Environment.NewLine;
        if (File.Exists(graphicsPath) && string.Equals(File.ReadAllText(graphicsPath), content, StringComparison.Ordinal)) return;
        var temporary = Path.Combine(configDirectory, $".GFX.ini.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            File.Move(temporary, graphicsPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void EnsureManagedGamePad(string configDirectory)
    {
        var gamePadPath = Path.Combine(configDirectory, "GCPadNew.ini");
        // An existing file is regenerated only when it names the keyboard device and mentions no
        // SDL or XInput device; any other existing file, such as one already set up for a
        // controller, is left untouched.
        if (File.Exists(gamePadPath))
        {
            var existing = File.ReadAllText(gamePadPath);
            if (!existing.Contains("Device = DInput/0/Keyboard Mouse", StringComparison.OrdinalIgnoreCase) ||
                existing.Contains("Device = SDL/", StringComparison.OrdinalIgnoreCase) ||
                existing.Contains("Device = XInput/", StringComparison.OrdinalIgnoreCase))
                return;
        }
        var lines = new[]
        {
            "# Generated by VelvoLio for a standard Xbox-compatible XInput controller.",
            "[GCPad1]",
            "Device = XInput/0/Gamepad",
            "Buttons/A = `Button A`",
            "Buttons/B = `Button B`",
            "Buttons/X = `Button X`",
            "Buttons/Y = `Button Y`",
            // GameCube Z is bound to the right shoulder so R can remain
            // GameCube's analogue R trigger.
            "Buttons/Z = `Shoulder R`",
            "Buttons/Start = `Start`",
            "Main Stick/Up = `Left Y+`",
            "Main Stick/Down = `Left Y-`",
            "Main Stick/Left = `Left X-`",
            "Main Stick/Right = `Left X+`",
            "Main Stick/Calibration = 100.00",
            "C-Stick/Up = `Right Y+`",
            "C-Stick/Down = `Right Y-`",
            "C-Stick/Left = `Right X-`",
            "C-Stick/Right = `Right X+`",
            "C-Stick/Calibration = 100.00",
            // Xbox triggers are inherently analogue. Digital and analogue L/R
            // therefore use the same axes instead of converting them to a switch.
            "Triggers/L = `Trigger L`",
            "Triggers/R = `Trigger R`",
            "Triggers/L-Analog = `Trigger L`",
            "Triggers/R-Analog = `Trigger R`",
            "D-Pad/Up = `Pad N`",
            "D-Pad/Down = `Pad S`",
            "D-Pad/Left = `Pad W`",
            "D-Pad/Right = `Pad E`",
            "Rumble/Motor = `Motor L` | `Motor R`",
            "[GCPad2]",
            "Device = DInput/0/Keyboard Mouse",
            "[GCPad3]",
            "Device = DInput/0/Keyboard Mouse",
            "[GCPad4]",
            "Device = DInput/0/Keyboard Mouse",
            string.Empty
        };
        // The trailing empty entry makes the joined text end with a newline. Unlike the other
        // files, there is no comparison with existing content, so a qualifying file is rewritten
        // on every prepare.
        var content = string.Join(Environment.NewLine, lines);
        var temporary = Path.Combine(configDirectory, $".GCPadNew.ini.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            File.Move(temporary, gamePadPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Returns the index of the header line, appending the section at the end when no header
    /// matches case-insensitively.
    /// </summary>
    internal static int FindOrAddSection(List<string> lines, string sectionName)
    {
        var existing = FindSection(lines, sectionName);
        if (existing >= 0) return existing;
        if (lines.Count > 0 && lines[^1].Length > 0) lines.Add(string.Empty);
        var start = lines.Count;
        lines.Add("[" + sectionName + "]");
        return start;
    }

    private static int FindSection(List<string> lines, string sectionName)
    {
        var expected = "[" + sectionName + "]";
        for (var i = 0; i < lines.Count; i++)
            if (string.Equals(lines[i].Trim(), expected, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// Returns the index of the next header line after sectionStart, or lines.Count when the
    /// section runs to the end; the returned index is exclusive.
    /// </summary>
    internal static int FindSectionEnd(List<string> lines, int sectionStart)
    {
        for (var i = sectionStart + 1; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']') return i;
        }
        return lines.Count;
    }

    /// <summary>
    /// Looks for the first line in the section whose text before '=' trims to key, ignoring case,
    /// and skips lines without '='. A found key is rewritten only if overwriteExisting is set. A
    /// missing key is inserted just before sectionEnd, and sectionEnd grows by one so later calls
    /// on the same section still see its true end: a section at 3 ending at 5 inserts at 5 and
    /// leaves the end at 6.
    /// </summary>
    internal static void SetValue(List<string> lines, int sectionStart, ref int sectionEnd, string key, string value, bool overwriteExisting)
    {
        for (var i = sectionStart + 1; i < sectionEnd; i++)
        {
            var separator = lines[i].IndexOf('=');
            if (separator < 0) continue;
            if (!string.Equals(lines[i][..separator].Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;
            // Rewriting drops the original spacing and any trailing text after the value, and uses
            // the caller's key casing.
            if (overwriteExisting) lines[i] = key + " = " + value;
            return;
        }
        lines.Insert(sectionEnd, key + " = " + value);
        sectionEnd++;
    }

    /// <summary>
    /// A set, non-blank environment variable wins and is made absolute; otherwise a fixed folder on
    /// drive D is used if that drive exists, else a folder under local application data.
    /// </summary>
    public static string GetDataRoot()
    {
        var configured = Environment.GetEnvironmentVariable("VELVOLIO_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
        return Directory.Exists(@"D:\")
            ? @"D:\EMUData\VelvoLio"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelvoLio");
    }
}
