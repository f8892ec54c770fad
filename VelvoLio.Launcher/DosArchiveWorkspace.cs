using System.IO.Compression;
using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

/// <summary>
/// Extracts a verified DOS archive into its <c>.velvolio-dos-archive</c> workspace and decides its startup program.
/// </summary>
public static class DosArchiveWorkspace
{
    /// <summary>
    /// A 2 GiB cap on the sum of declared uncompressed entry sizes, checked before anything is
    /// extracted.
    /// </summary>
    private const long MaximumExtractedBytes = 2L * 1024 * 1024 * 1024;
    private const string ExtractionMarkerName = ".velvolio-extracted";
    /// <summary>
    /// Case-insensitive substrings of a file name without its extension that flag a likely setup or
    /// configuration tool, e.g. INSTALL matches INSTAL.
    /// </summary>
    private static readonly string[] ToolNameParts = ["SETUP", "INSTAL", "CONFIG", "SETSOUND", "SOUNDSET", "SETSND"];

    public static DosArchivePreparationResult Prepare(FolioSpaceGame game, CachedGameContent cachedContent, bool allowAutomaticSelection)
        => Prepare(game, cachedContent, null, allowAutomaticSelection);

    public static DosArchivePreparationResult Prepare(
        FolioSpaceGame game,
        CachedGameContent cachedContent,
        string? selectedRelativePath,
        bool allowAutomaticSelection)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(cachedContent);
        // The SHA-1 keys the workspace folder, the saved selection and the compatibility profile,
        // so nothing can be prepared without it.
        var archiveSha1 = cachedContent.VerifiedMainSha1?.Trim();
        if (string.IsNullOrWhiteSpace(archiveSha1))
            return DosArchivePreparationResult.Failed("The DOS archive has no verified SHA-1. Prepare the content again.");
        if (!File.Exists(cachedContent.MainFilePath))
            return DosArchivePreparationResult.Failed("The verified DOS archive is missing. Prepare the content again.");

        try
        {
            using var archive = ZipFile.OpenRead(cachedContent.MainFilePath);
            var entries = ValidateEntries(archive);
            // Candidates are ordered shallowest first, then by name ignoring case, e.g. GAME.BAT
            // before BIN/A.EXE. Kind is the lower-case extension without its dot, e.g. "bat".
            var candidates = entries.Keys
                .Where(FolioSpaceDosContract.IsProgramPath)
                .OrderBy(path => path.Count(c => c == '/'))
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Select(path => new DosLaunchCandidateOption(
                    path,
                    Path.GetExtension(path).TrimStart('.').ToLowerInvariant(),
                    ToolNameParts.Any(part => Path.GetFileNameWithoutExtension(path).Contains(part, StringComparison.OrdinalIgnoreCase))))
                .ToArray();
            // Maps a player- or manifest-supplied path to the archive's own spelling. Backslashes
            // become '/' and case is ignored; a path that is not a candidate gives null.
            string? Candidate(string? path) => path is null
                ? null
                : candidates.FirstOrDefault(item => string.Equals(item.RelativePath, path.Trim().Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))?.RelativePath;

            var dosLaunch = cachedContent.DosLaunch;
            var profile = DosCompatibilityProfileCatalog.Resolve(archiveSha1);
            // Only these entry sources count as authoritative, and only when the manifest also
            // names an entry file.
            var authoritative = dosLaunch?.EntrySource?.Trim().ToLowerInvariant() is "curated" or "dosboxconfig" or "user"
                && !string.IsNullOrWhiteSpace(cachedContent.ManifestEntryFile);
            string? entry;
            var usesAuthoritativeEntry = false;
            var usesProfileEntry = false;
            var usesAutomaticFallback = false;
            // Precedence is explicit selection, then saved choice, then authoritative manifest
            // entry, then profile entry, then a single root-level BAT; otherwise the player must
            // choose. An explicit or authoritative entry that is not a candidate fails instead of
            // falling through to the next source.
            if (selectedRelativePath is not null)
            {
                entry = Candidate(selectedRelativePath);
                if (entry is null)
                    return DosArchivePreparationResult.Failed($"The selected DOS startup program '{selectedRelativePath}' is not in the archive.");
            }
            else if (Candidate(DosLaunchSelectionStore.Load(game.Id ?? cachedContent.GameId, archiveSha1)) is { } savedEntry)
            {
                entry = savedEntry;
            }
            else if (authoritative)
            {
                entry = Candidate(cachedContent.ManifestEntryFile);
                if (entry is null)
                    return DosArchivePreparationResult.Failed($"The FolioSpace DOS entry '{cachedContent.ManifestEntryFile}' is not in the archive.");
                usesAuthoritativeEntry = true;
            }
            else if (Candidate(profile?.PreferredEntryFile) is { } profileEntry)
            {
                entry = profileEntry;
                usesProfileEntry = true;
            }
            else if (allowAutomaticSelection
                && candidates.Where(item => !item.RelativePath.Contains('/') && item.Kind == "bat" && !item.IsLikelyTool).ToArray() is [var script])
            {
                // The automatic fallback needs exactly one root-level BAT that is not a likely
                // tool; two such scripts, or none, need a choice.
                entry = script.RelativePath;
                usesAutomaticFallback = true;
            }
            else
            {
                return DosArchivePreparationResult.NeedsSelection(candidates);
            }

            // A manifest install directory wins over the profile's. Extraction then goes into that
            // subfolder of drive C instead of its root.
            var installDirectory = string.IsNullOrWhiteSpace(dosLaunch?.InstallDirectory)
                ? profile?.InstallDirectory
                : dosLaunch.InstallDirectory.Trim();
            // One workspace per archive SHA-1, in upper case, so a new archive revision never
            // reuses an old extraction.
            var workspaceRoot = Path.Combine(
                LauncherDataFiles.GameFolder("DOS", game.Id ?? cachedContent.GameId), DosContentWorkspace.ArchiveFolderName, archiveSha1.ToUpperInvariant());
            var drive = Path.Combine(workspaceRoot, DosContentWorkspace.DriveFolderName);
            var installRoot = installDirectory is null ? drive : Path.Combine(drive, installDirectory);
            Extract(archive, entries, workspaceRoot, drive, installRoot, installDirectory ?? string.Empty);

            string? InWorkspace(string? relative) => string.IsNullOrWhiteSpace(relative)
                ? null
                : DescriptorPackageContract.ResolveSafePath(installRoot, relative.Trim());
            // The entry is always a candidate path at this point, so it is never blank.
            var entryPath = InWorkspace(entry)!;
            var embeddedConfig = InWorkspace(dosLaunch?.DosboxConfig);
            // The manifest's working directory and arguments apply only to an authoritative entry.
            // Otherwise the entry's own folder is used, with no arguments. The profile counts as
            // used when it chose the entry or supplied the install directory.
            var context = new DosLaunchContext(
                archiveSha1,
                workspaceRoot,
                entryPath,
                entry,
                usesAuthoritativeEntry ? InWorkspace(dosLaunch?.WorkingDirectory) ?? Path.GetDirectoryName(entryPath) : Path.GetDirectoryName(entryPath),
                embeddedConfig is not null && File.Exists(embeddedConfig) ? embeddedConfig : null,
                usesAuthoritativeEntry ? dosLaunch?.Arguments ?? [] : [],
                dosLaunch?.KeymapHints ?? new Dictionary<string, string>(),
                usesAuthoritativeEntry,
                usesAutomaticFallback,
                UsesCompatibilityProfile: usesProfileEntry || (profile is not null && string.IsNullOrWhiteSpace(dosLaunch?.InstallDirectory)),
                installDirectory);
            return DosArchivePreparationResult.Ready(context, candidates);
        }
        catch (InvalidDataException exception)
        {
            // Only InvalidDataException becomes a Failed result; other exceptions propagate to the
            // caller.
            return DosArchivePreparationResult.Failed("The DOS archive is corrupt or unsafe: " + exception.Message);
        }
    }

    public static void SaveSelection(string gameId, string archiveSha1, string? entryRelativePath)
    {
        if (string.IsNullOrWhiteSpace(entryRelativePath))
            throw new ArgumentException("A DOS startup program selection needs a relative path.", nameof(entryRelativePath));
        DosLaunchSelectionStore.Save(gameId, archiveSha1, entryRelativePath);
    }

    /// <summary>
    /// Every entry as a safe archive-relative path: no absolute, parent, empty or reserved segments,
    /// no two names that DOS would see as one, and a bounded extracted size.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> ValidateEntries(ZipArchive archive)
    {
        // Keys compare ignoring case, as DOS file names do, so READ.ME and read.me are rejected as
        // one name.
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            var path = entry.FullName.Replace('\\', '/');
            // Directory entries are validated but are neither stored nor counted toward the size
            // cap.
            if (path.EndsWith('/'))
            {
                DescriptorPackageContract.NormalizeSafeRelativePath(path.TrimEnd('/'));
                continue;
            }

            DescriptorPackageContract.NormalizeSafeRelativePath(path);
            if (!entries.TryAdd(path, entry))
                throw new InvalidDataException($"Archive entry '{entry.FullName}' is duplicated under case-insensitive comparison.");
            // Length is the declared uncompressed size. The first entry that takes the running
            // total past the cap throws.
            total += entry.Length;
            if (total > MaximumExtractedBytes)
                throw new InvalidDataException($"The archive expands to more than {MaximumExtractedBytes / 1024 / 1024 / 1024} GiB.");
        }

        return entries;
    }

    /// <summary>Extracts once per archive revision and layout; an earlier extraction holds the game's saves and is kept.</summary>
    private static void Extract(
        ZipArchive archive,
        IReadOnlyDictionary<string, ZipArchiveEntry> entries,
        string workspaceRoot,
        string drive,
        string installRoot,
        string layout)
    {
        // The marker holds the layout (the install directory, or empty). A different layout forces
        // a fresh extraction into the new place.
        var marker = Path.Combine(workspaceRoot, ExtractionMarkerName);
        if (File.Exists(marker) && string.Equals(File.ReadAllText(marker), layout, StringComparison.Ordinal))
            return;

        // ExtractToFile runs without overwrite, so leftover files would make it throw. Only drive
        // C is removed; files beside it under the workspace root stay.
        if (Directory.Exists(drive))
            Directory.Delete(drive, recursive: true);
        // Directory entries are recreated so that empty folders from the archive exist too.
        foreach (var directory in archive.Entries.Where(item => item.FullName.Replace('\\', '/').EndsWith('/')))
            Directory.CreateDirectory(DescriptorPackageContract.ResolveSafePath(installRoot, directory.FullName.Replace('\\', '/').TrimEnd('/')));
        foreach (var (path, entry) in entries)
        {
            var target = DescriptorPackageContract.ResolveSafePath(installRoot, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: false);
        }

        // The install root must exist even for an archive with no files. The marker is written
        // last, so an interrupted extraction is redone next time.
        Directory.CreateDirectory(installRoot);
        LauncherDataFiles.WriteText(marker, layout);
    }
}
