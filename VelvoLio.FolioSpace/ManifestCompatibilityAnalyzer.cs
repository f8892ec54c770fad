/*
 * Checks a game manifest against its catalog entry and against structural rules, and reports each
 * problem as a warning or error instead of throwing. Evaluate works through the checks in order:
 * the game object, catalog fields, which descriptor is the launch entry, URLs, the entry name,
 * each file descriptor, DOS launch metadata, and finally the primary content's size and checksum.
 * Archive-backed DOS games and descriptor packages change which fallbacks and path rules apply.
 * Every helper appends to the one issues list, and Create turns it into an evaluation that is
 * Invalid if any error exists.
 */
namespace VelvoLio.FolioSpace;

public static class ManifestCompatibilityAnalyzer
{
    /// <summary>
    /// Throws only for null arguments; every content problem becomes an issue in the returned
    /// evaluation.
    /// </summary>
    public static ManifestCompatibilityEvaluation Evaluate(
        FolioSpaceGame catalogGame,
        FolioSpaceGameManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(catalogGame);
        ArgumentNullException.ThrowIfNull(manifest);

        var issues = new List<ManifestCompatibilityIssue>();
        // A null file list is treated as empty, so the loops and counts below need no null checks
        // and Create reports zero files.
        var files = manifest.Files ?? Array.Empty<FolioSpaceManifestFile>();
        // Nearly every later check reads manifest.Game, so evaluation stops here; the single error
        // makes the state Invalid.
        if (manifest.Game is null)
        {
            issues.Add(Error("missing-manifest-game", "Manifest omitted its game object."));
            return Create(catalogGame.Id, files, issues);
        }

        // Only PC-98 games may carry a font-role file, and then at most one; on other platforms a
        // font role falls through to the unknown-file-role error in the loop.
        var isPc98 = IsPc98(manifest.Game);
        if (isPc98 && files.Where(file => string.Equals(
            file.Role,
            "font",
            StringComparison.OrdinalIgnoreCase)).ToArray() is { Length: > 1 })
        {
            issues.Add(Error(
                "multiple-pc98-font-resources",
                "A PC-98 manifest cannot declare more than one game-specific font resource."));
        }

        // The id comparison is exact and case-sensitive, unlike CompareCatalogField, which trims
        // and ignores case.
        if (!string.Equals(catalogGame.Id, manifest.Game.Id, StringComparison.Ordinal))
            issues.Add(Error("manifest-game-id-mismatch", $"Manifest game id '{manifest.Game.Id}' does not match catalog id '{catalogGame.Id}'."));

        CompareCatalogField("platform", catalogGame.Platform, manifest.Game.Platform, issues);
        CompareCatalogField("format", catalogGame.Format, manifest.Game.Format, issues);
        CompareCatalogField("file-name", catalogGame.FileName, manifest.Game.FileName, issues);

        // An explicit entry role wins, and legacy rom is used only when no entry exists and
        // exactly one rom exists. For example, 0 entry and 2 rom descriptors give an error and no
        // entry descriptor, while 1 entry and 3 rom descriptors use the entry and raise no rom
        // error here.
        var entryDescriptors = files
            .Where(file => string.Equals(file.Role, "entry", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var legacyRomDescriptors = files
            .Where(file => string.Equals(file.Role, "rom", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (entryDescriptors.Length > 1)
            issues.Add(Error("multiple-entry-files", $"Manifest declares {entryDescriptors.Length} files with role entry."));
        if (entryDescriptors.Length == 0 && legacyRomDescriptors.Length > 1)
            issues.Add(Error("multiple-legacy-rom-files", $"Manifest declares {legacyRomDescriptors.Length} files with legacy role rom, so the launch entry is ambiguous."));
        var entryDescriptor = entryDescriptors.FirstOrDefault()
            ?? (legacyRomDescriptors.Length == 1 ? legacyRomDescriptors[0] : null);

        var archiveBacked = FolioSpaceDosContract.IsArchiveBacked(manifest.Game);
        var isDescriptorPackage = DescriptorPackageContract.RequiresManifestPackage(manifest.Game);
        // Tried in order FileUrl, entry descriptor URL, game DownloadUrl, skipping whitespace-only
        // values; only descriptor packages may lack all three.
        var primaryUrl = FirstNonEmpty(manifest.FileUrl, entryDescriptor?.Url, manifest.Game.DownloadUrl);
        if (string.IsNullOrWhiteSpace(primaryUrl) && !isDescriptorPackage)
            issues.Add(Error("missing-primary-url", "Manifest has no fileUrl, entry file URL, or game downloadUrl."));
        else if (!string.IsNullOrWhiteSpace(primaryUrl))
            ValidateUrl(primaryUrl, "primary", issues);

        // Archive-backed content uses only the explicit EntryFile, a path inside the archive, and
        // may omit it; other content falls back to the game file name and then the entry
        // descriptor name.
        var entryFileName = archiveBacked
            ? manifest.EntryFile
            : FirstNonEmpty(manifest.EntryFile, manifest.Game.FileName, entryDescriptor?.Name);
        if (string.IsNullOrWhiteSpace(entryFileName) && !archiveBacked)
            issues.Add(Error("missing-entry-file", "Manifest cannot determine the launch entry file name."));
        else if (!string.IsNullOrWhiteSpace(entryFileName))
        {
            // Archive entries must be safe relative paths ending in a program extension, package
            // entries must pass package normalization, and plain entries only warn when they carry
            // a directory part.
            if (archiveBacked)
                ValidateDosArchivePath(entryFileName, "entryFile", issues, requireProgramExtension: true);
            else if (isDescriptorPackage)
                ValidatePackagePath(entryFileName, "entry", issues);
            else
                ValidateDeclaredName(entryFileName, "entry", issues);
        }

        // Duplicates are found on the normalized form, case-insensitively: in plain mode
        // "a/Game.bin" and "GAME.BIN" collide because only the base name is kept.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (string.IsNullOrWhiteSpace(file.Name))
                issues.Add(Error("missing-file-name", "Manifest file descriptor has no name."));
            else
            {
                // Only file descriptors get RomSetName, so a CHD under the rom set directory
                // passes here but would still warn as the entry name.
                if (isDescriptorPackage)
                    ValidatePackagePath(file.Name, "manifest file", issues);
                else
                    ValidateDeclaredName(file.Name, "manifest file", issues, manifest.Game.RomSetName);

                var normalized = isDescriptorPackage
                    ? TryNormalizePackagePath(file.Name)
                    : Path.GetFileName(file.Name);
                if (!seenNames.Add(normalized))
                    issues.Add(Error("duplicate-file-name", $"Manifest contains duplicate normalized file name '{normalized}'."));
            }

            // Descriptors without a name are labelled "unnamed" in messages and URL checks.
            if (string.IsNullOrWhiteSpace(file.Url))
                issues.Add(Error("missing-file-url", $"Manifest file '{file.Name ?? "unnamed"}' has no URL."));
            else
                ValidateUrl(file.Url, file.Name ?? "unnamed", issues);

            // The first matching branch wins. A rom file that did not become the entry, or a PC-98
            // font file not named FONT.bmp, reaches the last branch and is an unknown-role error.
            if (string.IsNullOrWhiteSpace(file.Role) && !isDescriptorPackage)
                issues.Add(Error("missing-file-role", $"Manifest file '{file.Name ?? "unnamed"}' has no role. Expected entry or dependency."));
            else if (string.Equals(file.Role, "rom", StringComparison.OrdinalIgnoreCase)
                && ReferenceEquals(file, entryDescriptor))
                issues.Add(Warning(
                    "legacy-rom-entry-role",
                    $"Manifest file '{file.Name ?? "unnamed"}' uses legacy role rom and was treated as the entry file."));
            else if (string.Equals(file.Role, "font", StringComparison.OrdinalIgnoreCase)
                && isPc98
                && IsPc98FontResource(file.Name))
                issues.Add(Warning(
                    "pc98-game-font-resource",
                    $"Manifest file '{file.Name}' is a game-specific PC-98 font resource and will be isolated from shared user firmware."));
            else if (!string.IsNullOrWhiteSpace(file.Role)
                && !string.Equals(file.Role, "entry", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(file.Role, "dependency", StringComparison.OrdinalIgnoreCase))
                issues.Add(Error(
                    "unknown-file-role",
                    $"Manifest file '{file.Name ?? "unnamed"}' uses unrecognized role '{file.Role}'. Expected entry or dependency; only PC-98 may additionally declare one game-specific FONT.bmp resource."));

            // Null, zero and negative sizes all warn.
            if (file.Size is null or <= 0)
                issues.Add(Warning("missing-file-size", $"Manifest file '{file.Name ?? "unnamed"}' has no positive size."));

            // A missing checksum on the entry descriptor is tolerated when the game carries a
            // valid SHA-1; outside package mode that value is preferred as the entry checksum
            // below.
            var checksumCanBeEntryFallback = ReferenceEquals(file, entryDescriptor)
                && IsSha1(manifest.Game.Sha1 ?? string.Empty);
            if (string.IsNullOrWhiteSpace(file.Checksum))
            {
                if (!checksumCanBeEntryFallback)
                    issues.Add(Warning("missing-file-checksum", $"Manifest file '{file.Name ?? "unnamed"}' has no checksum."));
            }
            else if (!IsSupportedChecksum(file.Checksum))
            {
                issues.Add(Error(
                    "invalid-file-checksum",
                    $"Manifest file '{file.Name ?? "unnamed"}' checksum is not a valid SHA-1 or SHA-256 value."));
            }
        }

        // When EntryFile is empty, the plain entry name comes from the game file name and so
        // always matches declaredAsGame. The check therefore only rejects an explicit EntryFile
        // that names no declared file, as in EntryFile "x.bin" with files "Game.bin" only.
        if (!string.IsNullOrWhiteSpace(entryFileName) && files.Count > 0 && !archiveBacked)
        {
            var normalizedEntry = isDescriptorPackage
                ? TryNormalizePackagePath(entryFileName)
                : Path.GetFileName(entryFileName);
            var declaredAsFile = files.Any(file =>
                string.Equals(
                    isDescriptorPackage ? TryNormalizePackagePath(file.Name) : Path.GetFileName(file.Name),
                    normalizedEntry,
                    StringComparison.OrdinalIgnoreCase));
            var declaredAsGame = string.Equals(
                Path.GetFileName(manifest.Game.FileName),
                normalizedEntry,
                StringComparison.OrdinalIgnoreCase);
            if (!declaredAsFile && !declaredAsGame)
                issues.Add(Error("entry-file-not-declared", $"Entry file '{normalizedEntry}' is not present in manifest files or the manifest game file name."));
        }

        if (archiveBacked)
            ValidateDosLaunch(manifest, issues);

        // A positive entry descriptor size is used first. Otherwise plain content falls back to
        // the game size and packages get null; for example, entry size 0 and game size 1024 give
        // 1024, or null in a package.
        var size = entryDescriptor?.Size is { } entrySize && entrySize > 0
            ? entrySize
            : isDescriptorPackage ? null : manifest.Game.Size;
        // Packages trust only the descriptor checksum; other content prefers the game-level SHA-1.
        var entryChecksum = isDescriptorPackage
            ? entryDescriptor?.Checksum
            : FirstNonEmpty(manifest.Game.Sha1, entryDescriptor?.Checksum);
        if (size is not > 0)
            issues.Add(Warning("missing-entry-size", "Primary content has no positive size in the entry descriptor or manifest game."));
        if (string.IsNullOrWhiteSpace(entryChecksum))
            issues.Add(Warning("missing-entry-checksum", "Primary content has no SHA-1 in the manifest game or entry descriptor."));
        else if (!IsSupportedChecksum(entryChecksum))
            issues.Add(Error("invalid-entry-checksum", "Primary content checksum is not a valid SHA-1 or SHA-256 value."));
        // Compared only when both values are SHA-1 shaped, so a SHA-256 descriptor checksum is
        // never compared. After normalization "sha1:ab-cd…" and "ABCD…" are equal.
        if (!isDescriptorPackage && IsSha1(manifest.Game.Sha1)
            && IsSha1(entryDescriptor?.Checksum)
            && !string.Equals(NormalizeSha1(manifest.Game.Sha1), NormalizeSha1(entryDescriptor.Checksum), StringComparison.OrdinalIgnoreCase))
        {
            issues.Add(Error("entry-checksum-mismatch", "Manifest game SHA-1 differs from the entry descriptor checksum."));
        }

        return Create(catalogGame.Id, files, issues);
    }

    /// <summary>
    /// Runs only for archive-backed content; without a dosLaunch object the other DOS checks cannot
    /// run and it returns after one error.
    /// </summary>
    private static void ValidateDosLaunch(
        FolioSpaceGameManifest manifest,
        List<ManifestCompatibilityIssue> issues)
    {
        if (manifest.DosLaunch is null)
        {
            issues.Add(Error(
                "missing-dos-launch",
                "Archive-backed DOS content requires the dosLaunch manifest object."));
            return;
        }

        // Null is allowed, but a whitespace-only value trims to "" and is reported as
        // unrecognized.
        var entrySource = manifest.DosLaunch.EntrySource?.Trim();
        if (entrySource is not null
            && !entrySource.Equals("unknown", StringComparison.OrdinalIgnoreCase)
            && !entrySource.Equals("curated", StringComparison.OrdinalIgnoreCase)
            && !entrySource.Equals("dosboxConfig", StringComparison.OrdinalIgnoreCase)
            && !entrySource.Equals("user", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add(Error(
                "invalid-dos-entry-source",
                $"DOS entry source '{entrySource}' is not recognized."));
        }

        // An entryFile needs a source other than unknown; null or blank sources also fail.
        if (!string.IsNullOrWhiteSpace(manifest.EntryFile)
            && (string.IsNullOrWhiteSpace(entrySource)
                || entrySource.Equals("unknown", StringComparison.OrdinalIgnoreCase)))
        {
            issues.Add(Error(
                "unauthoritative-dos-entry",
                "A DOS archive entryFile requires curated, dosboxConfig, or user entrySource metadata."));
        }

        if (!string.IsNullOrWhiteSpace(manifest.DosLaunch.WorkingDirectory))
        {
            ValidateDosArchivePath(
                manifest.DosLaunch.WorkingDirectory,
                "dosLaunch.workingDirectory",
                issues,
                requireProgramExtension: false);
        }

        if (!string.IsNullOrWhiteSpace(manifest.DosLaunch.InstallDirectory))
            ValidateDosInstallDirectory(manifest.DosLaunch.InstallDirectory, issues);

        if (!string.IsNullOrWhiteSpace(manifest.DosLaunch.DosboxConfig))
        {
            ValidateDosArchivePath(
                manifest.DosLaunch.DosboxConfig,
                "dosLaunch.dosboxConfig",
                issues,
                requireProgramExtension: false);
        }

        // Paths are stored with forward slashes and compared case-insensitively, the same form
        // used for the entryFile lookup below.
        var candidatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in manifest.DosLaunch.Candidates ?? Array.Empty<FolioSpaceDosLaunchCandidate>())
        {
            if (string.IsNullOrWhiteSpace(candidate.Path))
            {
                issues.Add(Error("missing-dos-candidate-path", "A DOS launch candidate has no path."));
                // A candidate without a path skips the path, duplicate and kind checks.
                continue;
            }

            ValidateDosArchivePath(candidate.Path, "dosLaunch candidate", issues, requireProgramExtension: true);
            if (!candidatePaths.Add(candidate.Path.Replace('\\', '/')))
                issues.Add(Error("duplicate-dos-candidate", $"DOS launch candidate '{candidate.Path}' is duplicated under case-insensitive comparison."));
            // The kind must equal the extension without its dot, ignoring case and outer spaces:
            // "GAME/RUN.EXE" needs kind "exe" or "EXE ".
            var expectedKind = Path.GetExtension(candidate.Path).TrimStart('.').ToLowerInvariant();
            if (!string.Equals(candidate.Kind?.Trim(), expectedKind, StringComparison.OrdinalIgnoreCase))
                issues.Add(Error("invalid-dos-candidate-kind", $"DOS launch candidate '{candidate.Path}' kind must be '{expectedKind}'."));
        }

        // The entry must appear among the candidates only when at least one candidate with a path
        // was listed.
        if (!string.IsNullOrWhiteSpace(manifest.EntryFile)
            && candidatePaths.Count > 0
            && !candidatePaths.Contains(manifest.EntryFile.Replace('\\', '/')))
        {
            issues.Add(Error(
                "dos-entry-not-candidate",
                $"DOS entryFile '{manifest.EntryFile}' is not present in dosLaunch.candidates."));
        }

        foreach (var argument in manifest.DosLaunch.Arguments ?? Array.Empty<string>())
        {
            // A null argument is also rejected; each bad argument adds its own error.
            if (argument is null || argument.IndexOfAny(['\0', '\r', '\n', '"', '&', '|', '<', '>', '^', '%']) >= 0)
            {
                issues.Add(Error(
                    "invalid-dos-argument",
                    "DOS launch arguments must be individual strings without control characters, quotes, or shell metacharacters."));
            }
        }
    }

    /// <summary>
    /// Accepts one directory name of at most 64 characters after trimming outer whitespace, with no
    /// separators, drive colon, trailing dot or space, or DOS device name.
    /// </summary>
    private static void ValidateDosInstallDirectory(
        string value,
        List<ManifestCompatibilityIssue> issues)
    {
        var trimmed = value.Trim();
        // Device names are matched after dropping trailing dots and spaces and uppercasing: "nul"
        // and "com1" are reserved, while "COM0" and "COM10" are not.
        var comparable = trimmed.TrimEnd('.', ' ').ToUpperInvariant();
        var reserved = comparable is "CON" or "PRN" or "AUX" or "NUL"
            || (comparable.Length == 4
                && (comparable.StartsWith("COM", StringComparison.Ordinal)
                    || comparable.StartsWith("LPT", StringComparison.Ordinal))
                && comparable[3] is >= '1' and <= '9');
        if (trimmed.Length == 0
            || trimmed.Length > 64
            || trimmed is "." or ".."
            || trimmed.EndsWith('.')
            || trimmed.EndsWith(' ')
            || reserved
            || trimmed.IndexOfAny(['\0', '\r', '\n', '"', '/', '\\', ':', '&', '|', '<', '>', '^', '%']) >= 0)
        {
            issues.Add(Error(
                "unsafe-dos-install-directory",
                $"dosLaunch.installDirectory '{value}' must be one safe DOS directory name without separators, drive syntax, or shell metacharacters."));
        }
    }

    /// <summary>
    /// Accepts only relative, slash-separated paths without backslashes, drive prefixes, empty
    /// segments, "." or "..", or shell metacharacters.
    /// </summary>
    private static void ValidateDosArchivePath(
        string value,
        string label,
        List<ManifestCompatibilityIssue> issues,
        bool requireProgramExtension)
    {
        var trimmed = value.Trim();
        // An empty segment catches doubled slashes such as "a//b" and a trailing slash such as
        // "GAMES/".
        var segments = trimmed.Split('/');
        // Catches drive syntax such as "C:GAME.EXE", which has no separator but is not
        // archive-relative.
        var isWindowsAbsolutePath = trimmed.Length >= 2
            && char.IsAsciiLetter(trimmed[0])
            && trimmed[1] == ':';
        if (trimmed.Length == 0
            || trimmed.Contains('\\')
            || trimmed.IndexOfAny(['\0', '\r', '\n', '"', '&', '|', '<', '>', '^', '%']) >= 0
            || trimmed.StartsWith('/')
            || trimmed.StartsWith("//", StringComparison.Ordinal)
            || isWindowsAbsolutePath
            || segments.Any(segment => segment.Length == 0 || segment is "." or ".."))
        {
            issues.Add(Error(
                "unsafe-dos-archive-path",
                $"{label} '{value}' is not a safe normalized archive-relative path."));
            // An unsafe path returns here, so it never gets a second, extension error.
            return;
        }

        // The accepted extensions are decided by FolioSpaceDosContract.IsProgramPath; the message
        // reports the extension actually found.
        if (requireProgramExtension && !FolioSpaceDosContract.IsProgramPath(trimmed))
        {
            var extension = Path.GetExtension(trimmed);
            issues.Add(Error(
                "unsupported-dos-entry-extension",
                $"{label} '{value}' must end in BAT, COM, or EXE; found '{extension}'."));
        }
    }

    /// <summary>
    /// Warnings alone leave the state Ready. The last count covers every file whose role is neither
    /// entry nor rom, including null, font and unknown roles.
    /// </summary>
    private static ManifestCompatibilityEvaluation Create(
        string gameId,
        IReadOnlyList<FolioSpaceManifestFile> files,
        IReadOnlyList<ManifestCompatibilityIssue> issues)
        => new(
            gameId,
            issues.Any(issue => issue.Severity == ManifestCompatibilityIssueSeverity.Error)
                ? ManifestCompatibilityState.Invalid
                : ManifestCompatibilityState.Ready,
            files.Count,
            files.Count(file => !string.Equals(file.Role, "entry", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(file.Role, "rom", StringComparison.OrdinalIgnoreCase)),
            issues);

    /// <summary>
    /// Values are trimmed and compared ignoring case, so catalog "PC98 " matches manifest "pc98".
    /// Two nulls match, but null against an empty string does not.
    /// </summary>
    private static void CompareCatalogField(
        string field,
        string? catalogValue,
        string? manifestValue,
        List<ManifestCompatibilityIssue> issues)
    {
        if (!string.Equals(catalogValue?.Trim(), manifestValue?.Trim(), StringComparison.OrdinalIgnoreCase))
            issues.Add(Error($"manifest-{field}-mismatch", $"Manifest {field} '{manifestValue ?? "missing"}' does not match catalog value '{catalogValue ?? "missing"}'."));
    }

    /// <summary>
    /// Bare file names return at once; a name with a directory part warns unless it is a CHD file
    /// directly inside the rom set directory.
    /// </summary>
    private static void ValidateDeclaredName(
        string value,
        string label,
        List<ManifestCompatibilityIssue> issues,
        string? romSetName = null)
    {
        if (string.Equals(Path.GetFileName(value), value, StringComparison.Ordinal))
            return;
        // Backslashes become slashes and outer slashes are trimmed, so a RomSetName of "set/"
        // matches a directory "set".
        var directory = Path.GetDirectoryName(value)?.Replace('\\', '/').Trim('/');
        if (string.Equals(Path.GetExtension(value), ".chd", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(romSetName)
            && string.Equals(directory, romSetName.Trim('/'), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        issues.Add(Warning("file-name-sanitized", $"Declared {label} name '{value}' will be reduced to its base file name by the cache."));
    }

    /// <summary>
    /// Only an InvalidDataException from NormalizeSafeRelativePath becomes an issue, carrying that
    /// exception's message; other exceptions propagate.
    /// </summary>
    private static void ValidatePackagePath(
        string value,
        string label,
        List<ManifestCompatibilityIssue> issues)
    {
        try
        {
            DescriptorPackageContract.NormalizeSafeRelativePath(value);
        }
        catch (InvalidDataException exception)
        {
            issues.Add(Error("unsafe-package-path", $"Declared {label} path is unsafe: {exception.Message}"));
        }
    }

    /// <summary>
    /// On failure the trimmed raw value, or "" for null, is returned so that duplicate and entry
    /// matching can still run; the unsafe path itself is reported by ValidatePackagePath.
    /// </summary>
    private static string TryNormalizePackagePath(string value)
    {
        try
        {
            return DescriptorPackageContract.NormalizeSafeRelativePath(value);
        }
        catch (InvalidDataException)
        {
            return value?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Absolute URLs must use http or https; slash-rooted and plain relative paths such as
    /// "files/game.bin" are accepted, while protocol-relative "//host/x" and backslashed paths are
    /// errors.
    /// </summary>
    private static void ValidateUrl(string value, string label, List<ManifestCompatibilityIssue> issues)
    {
        // The slash guard matters on Unix, where .NET parses "/files/game.bin" as an absolute file
        // URI that would fail the scheme check.
        if (!value.StartsWith('/') && Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme is not ("http" or "https"))
                issues.Add(Error("unsupported-file-url", $"Manifest URL for '{label}' uses unsupported scheme '{uri.Scheme}'."));
            return;
        }

        // Slash-rooted HTTP artifact paths are accepted in addition to absolute
        // URLs. Full URIs must still resolve through the absolute-URI branch
        // above so schemes and parse errors remain strict.
        if (value.StartsWith("//", StringComparison.Ordinal)
            || value.Contains('\\')
            || !Uri.TryCreate(value, UriKind.Relative, out _))
        {
            issues.Add(Error(
                "invalid-file-url",
                $"Manifest URL for '{label}' is not a safe relative HTTP path."));
        }
    }

    /// <summary>
    /// Strips an optional "sha1:" prefix and all dashes, then requires exactly 40 hex digits in
    /// either case; null or blank input is false.
    /// </summary>
    private static bool IsSha1(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        if (trimmed.StartsWith("sha1:", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[5..];
        trimmed = trimmed.Replace("-", string.Empty, StringComparison.Ordinal);
        return trimmed.Length == 40 && trimmed.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Lowercasing and dropping dashes make "PC-98", "pc-9801" and "NEC-PC98" match; a spaced form
    /// such as "PC 98" does not.
    /// </summary>
    private static bool IsPc98(FolioSpaceGame game)
    {
        var normalized = game.Platform?.Trim().ToLowerInvariant()
            .Replace("-", string.Empty, StringComparison.Ordinal);
        return normalized is "pc98" or "pc9801" or "necpc98";
    }

    /// <summary>
    /// Only the base name is compared, so "fonts/font.BMP" counts as the font resource.
    /// </summary>
    private static bool IsPc98FontResource(string? name)
        => !string.IsNullOrWhiteSpace(name)
            && string.Equals(Path.GetFileName(name), "FONT.bmp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts an optional "sha1:" or "sha256:" prefix and dashes, then any 40 or 64 hex digits;
    /// the length is checked after either prefix is removed.
    /// </summary>
    private static bool IsSupportedChecksum(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        if (trimmed.StartsWith("sha1:", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[5..];
        else if (trimmed.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[7..];
        trimmed = trimmed.Replace("-", string.Empty, StringComparison.Ordinal);
        return trimmed.Length is 40 or 64 && trimmed.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Expects a non-null value; it is called only after IsSha1 has accepted both inputs.
    /// </summary>
    private static string NormalizeSha1(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.StartsWith("sha1:", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[5..];
        return trimmed.Replace("-", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, untrimmed, or null when there is
    /// none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static ManifestCompatibilityIssue Error(string code, string message) => new(code, ManifestCompatibilityIssueSeverity.Error, message);
    private static ManifestCompatibilityIssue Warning(string code, string message) => new(code, ManifestCompatibilityIssueSeverity.Warning, message);
}

/// <summary>
/// Set by Create: Invalid when any issue has Error severity, Ready otherwise.
/// </summary>
public enum ManifestCompatibilityState
{
    Ready,
    Invalid,
}

/// <summary>
/// Only Error affects the evaluation state; Warning issues are reported but still allow Ready.
/// </summary>
public enum ManifestCompatibilityIssueSeverity
{
    Warning,
    Error,
}

public enum ContentPreparationPhase
{
    Downloading,
    Verifying,
    Ready,
}
