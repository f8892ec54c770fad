using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

/// <summary>
/// SuppressDirectEntryArgument is set only for archive launches, whose generated configuration runs
/// the startup program itself.
/// </summary>
public sealed record DosContentPreparationResult(
    bool IsReady,
    CachedGameContent? Content,
    string Message,
    string? WorkingDirectory = null,
    string? ConfigurationPath = null,
    bool SuppressDirectEntryArgument = false)
{
    public static DosContentPreparationResult NotReady(string message) => new(false, null, message);
}

/// <summary>
/// Writable DOS content for DOSBox Staging, in the game's folder under &lt;data root&gt;/DOS: a copy of plain DOS
/// files in a <c>.velvolio-dos</c> folder, or for an archive extracted into <c>.velvolio-dos-archive</c> a generated
/// configuration that mounts its drive C and runs the chosen startup program.
/// </summary>
public static class DosContentWorkspace
{
    internal const string ArchiveFolderName = ".velvolio-dos-archive";
    internal const string DriveFolderName = "drive_c";
    private const string WritableFolderName = ".velvolio-dos";
    private const string GeneratedConfigurationName = "dosbox.generated.conf";

    public static DosContentPreparationResult Prepare(CachedGameContent content, DosLaunchContext? dosLaunchContext)
    {
        ArgumentNullException.ThrowIfNull(content);
        try
        {
            // Without a launch context the content is plain DOS files and is copied; with one, it
            // comes from an extracted archive.
            return dosLaunchContext is null ? PrepareWritableCopy(content) : PrepareArchiveLaunch(content, dosLaunchContext);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only file-system and path errors become NotReady; other exceptions propagate.
            return DosContentPreparationResult.NotReady("The writable DOS workspace could not be prepared: " + exception.Message);
        }
    }

    private static DosContentPreparationResult PrepareWritableCopy(CachedGameContent content)
    {
        var source = Path.GetFullPath(content.DirectoryPath);
        // One copy per content revision, so re-cached files are never shadowed by an older copy.
        var workspace = Path.Combine(LauncherDataFiles.GameFolder("DOS", content.GameId), WritableFolderName,
            content.VerifiedMainSha1?.ToUpperInvariant() ?? "unverified");
        string Copy(string path)
        {
            var full = Path.GetFullPath(path);
            // A file inside the content folder keeps its relative path. A file outside it lands at
            // the workspace root under its own name.
            var relative = full.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                ? Path.GetRelativePath(source, full)
                : Path.GetFileName(full);
            var target = Path.Combine(workspace, relative);
            // An existing copy is the game's writable state (saves, settings) and is kept.
            if (!File.Exists(target))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(full, target);
            }

            return target;
        }

        // Main, entry and dependency paths all point into the copy. The working directory is the
        // copied entry's folder.
        var copied = content with
        {
            DirectoryPath = workspace,
            MainFilePath = Copy(content.MainFilePath),
            EntryFilePath = Copy(content.EntryFilePath),
            DependencyPaths = content.DependencyPaths.Select(Copy).ToArray()
        };
        return new DosContentPreparationResult(true, copied, "Writable DOS workspace is ready.",
            Path.GetDirectoryName(copied.EntryFilePath));
    }

    private static DosContentPreparationResult PrepareArchiveLaunch(CachedGameContent content, DosLaunchContext context)
    {
        var drive = Path.GetFullPath(Path.Combine(context.WorkspaceRoot, DriveFolderName));
        if (string.IsNullOrWhiteSpace(context.EntryFilePath) || !File.Exists(context.EntryFilePath))
            return DosContentPreparationResult.NotReady("The DOS startup program is missing from the extracted archive workspace.");

        var workingDirectory = Path.GetFullPath(context.WorkingDirectory ?? Path.GetDirectoryName(context.EntryFilePath)!);
        // Maps a host path under drive C to DOS form, e.g. <drive>/GAME/RUN.BAT becomes
        // C:\GAME\RUN.BAT. The drive itself gives "." and trimming turns that into C:\.
        string DosPath(string path) => "C:\\" + Path.GetRelativePath(drive, path).Replace(Path.DirectorySeparatorChar, '\\').TrimStart('.');

        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(context.EmbeddedConfigPath) && File.Exists(context.EmbeddedConfigPath))
        {
            // The archive's own settings apply; its [autoexec] is replaced by the controlled one below.
            var inAutoexec = false;
            foreach (var line in File.ReadAllLines(context.EmbeddedConfigPath))
            {
                var trimmed = line.Trim();
                // A section header switches the state, so everything from [autoexec] up to the
                // next header is dropped, header included.
                if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                    inAutoexec = string.Equals(trimmed, "[autoexec]", StringComparison.OrdinalIgnoreCase);
                if (!inAutoexec) lines.Add(line);
            }
        }

        var entry = DosPath(Path.GetFullPath(context.EntryFilePath));
        // Arguments are joined with single spaces and are not quoted.
        var command = string.Join(' ', [entry, .. context.Arguments]);
        // Dropping "C:" from the working directory leaves e.g. \GAME, an absolute path on the
        // current drive. A BAT entry is run with call so that control returns and exit runs.
        lines.AddRange(
        [
            "[autoexec]",
            "@echo off",
            $"mount c \"{drive}\"",
            "c:",
            "cd " + DosPath(workingDirectory)[2..],
            string.Equals(Path.GetExtension(entry), ".bat", StringComparison.OrdinalIgnoreCase) ? "call " + command : command,
            "exit"
        ]);
        // Written beside drive C, so it is outside the folder mounted as C.
        var configurationPath = Path.Combine(context.WorkspaceRoot, GeneratedConfigurationName);
        LauncherDataFiles.WriteText(configurationPath, string.Join(Environment.NewLine, lines) + Environment.NewLine);
        return new DosContentPreparationResult(true, content with { EntryFilePath = Path.GetFullPath(context.EntryFilePath) },
            "DOS archive launch configuration is ready.", workingDirectory, configurationPath, SuppressDirectEntryArgument: true);
    }
}
