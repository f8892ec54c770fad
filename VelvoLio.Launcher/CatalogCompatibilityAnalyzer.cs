/*
 * Validates a catalog game entry against the launcher's runtimes in stages and returns a verdict
 * with every issue found along the way. Evaluate first records an error for each blank required
 * field, then asks RuntimeLaunchPlanner.Resolve which runtime would run the entry. Warnings are
 * added only once the required fields are present. Evaluate then checks the runtime's support, and
 * finally whether that runtime accepts the entry's launch extension. Each failing stage returns at
 * once with its own state, so later checks never run.
 */
using VelvoLio.FolioSpace;

namespace VelvoLio.Launcher;

public sealed record CatalogCompatibilityIssue(
    string Code,
    CatalogCompatibilityIssueSeverity Severity,
    string Message);

public sealed record CatalogCompatibilityEvaluation(
    string GameId,
    string Title,
    string Platform,
    string Format,
    string FileName,
    RuntimeKind Runtime,
    CatalogCompatibilityState State,
    IReadOnlyList<CatalogCompatibilityIssue> Issues);

public static class CatalogCompatibilityAnalyzer
{
    /// <summary>
    /// Disc image extensions that Flycast accepts for the Dreamcast platform; ".chd" also appears
    /// in the arcade set below.
    /// </summary>
    private static readonly IReadOnlySet<string> DreamcastExtensions = new HashSet<string>(
        [".cdi", ".gdi", ".chd", ".cue", ".iso"],
        StringComparer.OrdinalIgnoreCase);

    private static readonly IReadOnlySet<string> FlycastArcadeExtensions = new HashSet<string>(
        [".zip", ".7z", ".chd"],
        StringComparer.OrdinalIgnoreCase);

    private static readonly IReadOnlySet<string> MameExtensions = new HashSet<string>(
        [".zip", ".7z"],
        StringComparer.OrdinalIgnoreCase);

    private static readonly IReadOnlySet<string> DosExtensions = new HashSet<string>(
        [".exe", ".com", ".bat", ".zip", ".dosz"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: an entry with a blank Platform gets a "missing-platform" error and returns
    /// InvalidMetadata, and its issues hold no warnings.
    /// </summary>
    public static CatalogCompatibilityEvaluation Evaluate(FolioSpaceGame game)
    {
        ArgumentNullException.ThrowIfNull(game);

        List<CatalogCompatibilityIssue> issues = new();
        AddRequiredMetadataIssues(game, issues);

        var normalizedFormat = Normalize(game.Format);
        // The file name's own extension wins, and Format is the fallback: "Game.CDI" gives ".cdi",
        // while "game" with format "ISO" gives ".iso".
        var extension = ResolveExtension(game.FileName?.Trim() ?? string.Empty, normalizedFormat);

        // Resolved before the error check so that even an InvalidMetadata result reports the
        // runtime kind it would have used.
        RuntimeResolution runtimeResolution = RuntimeLaunchPlanner.Resolve(game);
        if (issues.Any(static issue => issue.Severity == CatalogCompatibilityIssueSeverity.Error))
        {
            return Create(game, runtimeResolution.Kind, CatalogCompatibilityState.InvalidMetadata, issues);
        }

        AddAdvisoryMetadataIssues(game, extension, issues);

        if (!runtimeResolution.IsSupported)
        {
            issues.Add(new CatalogCompatibilityIssue(
                "unsupported-platform",
                CatalogCompatibilityIssueSeverity.Error,
                runtimeResolution.Message));
            // Reports RuntimeKind.Unsupported rather than the resolution's Kind.
            return Create(game, RuntimeKind.Unsupported, CatalogCompatibilityState.UnsupportedPlatform, issues);
        }

        IReadOnlySet<string>? supportedExtensions = GetSupportedExtensions(game, runtimeResolution.Kind);
        // A null set skips the format check, so the entry is CatalogReady; this also happens when
        // no libretro core resolves for the game.
        if (supportedExtensions is not null && !supportedExtensions.Contains(extension))
        {
            issues.Add(new CatalogCompatibilityIssue(
                "unsupported-format",
                CatalogCompatibilityIssueSeverity.Error,
                $"Runtime {runtimeResolution.Kind} does not accept catalog entry extension '{extension}'."));
            return Create(game, runtimeResolution.Kind, CatalogCompatibilityState.UnsupportedFormat, issues);
        }

        return Create(game, runtimeResolution.Kind, CatalogCompatibilityState.CatalogReady, issues);
    }

    private static void AddRequiredMetadataIssues(FolioSpaceGame game, List<CatalogCompatibilityIssue> issues)
    {
        AddRequired(game.Id, "missing-id", "Game id is required.", issues);
        AddRequired(game.Title, "missing-title", "Game title is required.", issues);
        AddRequired(game.Platform, "missing-platform", "Platform is required for deterministic runtime routing.", issues);
        AddRequired(game.Format, "missing-format", "Format is required for catalog compatibility checks.", issues);
        AddRequired(game.FileName, "missing-file-name", "File name is required to determine the launch entry extension.", issues);
    }

    private static void AddAdvisoryMetadataIssues(FolioSpaceGame game, string extension, List<CatalogCompatibilityIssue> issues)
    {
        // True for a null, zero or negative size.
        if (game.Size is not > 0)
        {
            issues.Add(new CatalogCompatibilityIssue(
                "missing-size",
                CatalogCompatibilityIssueSeverity.Warning,
                "Catalog entry has no positive content size."));
        }

        if (string.IsNullOrWhiteSpace(game.Sha1))
        {
            issues.Add(new CatalogCompatibilityIssue(
                "missing-sha1",
                CatalogCompatibilityIssueSeverity.Warning,
                "Catalog entry has no SHA-1 compatibility integrity field; manifest checksums must carry the content integrity decision."));
        }

        if (string.IsNullOrWhiteSpace(game.EmulatorHint))
        {
            issues.Add(new CatalogCompatibilityIssue(
                "missing-emulator-hint",
                CatalogCompatibilityIssueSeverity.Warning,
                "Catalog entry has no emulator hint; platform routing remains authoritative."));
        }

        if (string.IsNullOrWhiteSpace(game.ManifestUrl))
        {
            issues.Add(new CatalogCompatibilityIssue(
                "resolver-only-entry",
                CatalogCompatibilityIssueSeverity.Warning,
                "Catalog entry has no legacy manifest URL and therefore requires launch-profile resolution."));
        }

        // Format "iso" with file "game.cue" gives ".iso" against ".cue" and adds the warning;
        // format "zip" with "x.zip" does not.
        var normalizedFormatExtension = NormalizeExtension(game.Format);
        if (!string.IsNullOrWhiteSpace(normalizedFormatExtension) &&
            !string.Equals(normalizedFormatExtension, extension, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add(new CatalogCompatibilityIssue(
                "format-file-name-mismatch",
                CatalogCompatibilityIssueSeverity.Warning,
                $"Catalog format '{game.Format}' differs from file extension '{extension}'. The file extension is used for runtime validation."));
        }
    }

    private static IReadOnlySet<string>? GetSupportedExtensions(FolioSpaceGame game, RuntimeKind runtime)
    {
        // Returns null for any runtime not listed, which Evaluate treats as accepting every
        // extension.
        return runtime switch
        {
            RuntimeKind.Libretro => LibretroCoreCatalog.Resolve(game)?.ContentExtensions,
            RuntimeKind.Dolphin => DolphinRuntimeWorkspace.SupportedContentExtensions,
            RuntimeKind.Pcsx2 => Pcsx2RuntimeWorkspace.SupportedContentExtensions,
            RuntimeKind.Ppsspp => PpssppRuntimeWorkspace.SupportedContentExtensions,
            RuntimeKind.Supermodel => new HashSet<string>([".zip"], StringComparer.OrdinalIgnoreCase),
            RuntimeKind.Mame => MameExtensions,
            RuntimeKind.DosboxStaging => DosExtensions,
            RuntimeKind.Flycast => Normalize(game.Platform) == "dreamcast"
                ? DreamcastExtensions
                : FlycastArcadeExtensions,
            _ => null
        };
    }

    /// <summary>
    /// Trims Id, Title and FileName, lowercases Platform and Format, and turns nulls into empty
    /// strings.
    /// </summary>
    private static CatalogCompatibilityEvaluation Create(
        FolioSpaceGame game,
        RuntimeKind runtime,
        CatalogCompatibilityState state,
        IReadOnlyList<CatalogCompatibilityIssue> issues)
    {
        return new CatalogCompatibilityEvaluation(
            game.Id?.Trim() ?? string.Empty,
            game.Title?.Trim() ?? string.Empty,
            Normalize(game.Platform),
            Normalize(game.Format),
            game.FileName?.Trim() ?? string.Empty,
            runtime,
            state,
            issues);
    }

    private static string ResolveExtension(string fileName, string format)
    {
        // Takes only the last extension, so "a.tar.gz" gives ".gz"; a name with no dot gives an
        // empty string and falls through to the format.
        var fileExtension = Path.GetExtension(fileName);
        if (!string.IsNullOrWhiteSpace(fileExtension))
        {
            return fileExtension.ToLowerInvariant();
        }

        return NormalizeExtension(format);
    }

    /// <summary>
    /// Adds exactly one leading dot: " .ZIP " and "zip" both become ".zip", and a blank value
    /// becomes an empty string.
    /// </summary>
    private static string NormalizeExtension(string value)
    {
        var normalized = Normalize(value).TrimStart('.');
        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : "." + normalized;
    }

    private static string Normalize(string? value) =>
        value?.Trim().ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// A whitespace-only value counts as missing and adds an Error, which makes Evaluate return
    /// InvalidMetadata.
    /// </summary>
    private static void AddRequired(
        string? value,
        string code,
        string message,
        List<CatalogCompatibilityIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            issues.Add(new CatalogCompatibilityIssue(code, CatalogCompatibilityIssueSeverity.Error, message));
        }
    }
}
