/*
 * Checks ManifestCompatibilityAnalyzer.Evaluate against FolioSpace game records and their
 * manifests, asserting the resulting state and the issue codes it reports. Two factories build the
 * inputs: a cartridge game whose entry is its only file, and a DOS game stored as a zip whose
 * launch rules come from a FolioSpaceDosLaunch. Each test changes one thing in an otherwise sound
 * manifest, evaluates it, and looks for one issue code, or for Ready with no error-severity issue.
 * The tests share nothing but the constant and the factories.
 */
using VelvoLio.FolioSpace;

namespace VelvoLio.Tests.FolioSpace;

public sealed class ManifestCompatibilityAnalyzerTests
{
    /// <summary>
    /// Forty hex digits used as each game's SHA-1 and as most manifest file checksums, so an entry
    /// checksum agrees with its game unless a test replaces it.
    /// </summary>
    private const string Sha1 = "0123456789ABCDEF0123456789ABCDEF01234567";

    /// <summary>
    /// The sha1 parameter defaults to the shared constant, and the cartridge's manifest and file
    /// paths both end in its id 7.
    /// </summary>
    private static FolioSpaceGame Cartridge(string? sha1 = Sha1) =>
        new("7", "Cart", "nes", null, "nes", "cart.nes", 16, sha1, null, null, null, "/manifests/7", "/files/7");

    private static FolioSpaceGame DosArchive() =>
        new("9", "Dos", "dos", null, "zip", "game.zip", 64, Sha1, "dosbox", null, null, "/manifests/9", "/files/9");

    [Fact]
    public void Evaluate_AcceptsCompleteManifest()
    {
        var game = Cartridge();
        // The entry checksum carries a sha1: prefix while the game holds the bare digits, and the
        // test still expects Ready, so the prefixed form counts as a match.
        var manifest = new FolioSpaceGameManifest(game, "/files/7", "cart.nes",
            [new FolioSpaceManifestFile("cart.nes", "entry", "/files/7", 16, "sha1:" + Sha1)]);

        var evaluation = ManifestCompatibilityAnalyzer.Evaluate(game, manifest);

        Assert.Equal(ManifestCompatibilityState.Ready, evaluation.State);
        Assert.DoesNotContain(evaluation.Issues, issue => issue.Severity == ManifestCompatibilityIssueSeverity.Error);
    }

    /// <summary>
    /// Each entry leaves the archive in a different way: a parent segment, a drive-qualified path,
    /// or a backslash separator. All three must yield the same issue code.
    /// </summary>
    [Theory]
    [InlineData("../GAME.EXE")]
    [InlineData("C:/GAME.EXE")]
    [InlineData("GAME\\START.BAT")]
    public void Evaluate_RejectsUnsafeDosArchiveEntry(string entry)
    {
        var game = DosArchive();
        var manifest = new FolioSpaceGameManifest(game, "/files/9", entry,
            [new FolioSpaceManifestFile("game.zip", "entry", "/files/9", 64, Sha1)],
            new FolioSpaceDosLaunch("curated", null, null, null, null, null));

        var evaluation = ManifestCompatibilityAnalyzer.Evaluate(game, manifest);

        Assert.Equal(ManifestCompatibilityState.Invalid, evaluation.State);
        Assert.Contains(evaluation.Issues, issue => issue.Code == "unsafe-dos-archive-path");
    }

    [Fact]
    public void Evaluate_RejectsDosArchiveWithoutDosLaunchOrWithUnauthoritativeEntry()
    {
        var game = DosArchive();
        var files = new[] { new FolioSpaceManifestFile("game.zip", "entry", "/files/9", 64, Sha1) };

        // No DosLaunch argument is given, so nothing in the manifest says how to start the
        // archive.
        var missing = ManifestCompatibilityAnalyzer.Evaluate(game, new FolioSpaceGameManifest(game, "/files/9", "GAME.EXE", files));
        // This launch's first field is unknown, and it lists GAME.EXE as a candidate, yet the same
        // entry is still expected to be reported as unauthoritative.
        var unknown = ManifestCompatibilityAnalyzer.Evaluate(game, new FolioSpaceGameManifest(game, "/files/9", "GAME.EXE", files,
            new FolioSpaceDosLaunch("unknown", null, null, null, [new FolioSpaceDosLaunchCandidate("GAME.EXE", "exe")], null)));

        Assert.Contains(missing.Issues, issue => issue.Code == "missing-dos-launch");
        Assert.Contains(unknown.Issues, issue => issue.Code == "unauthoritative-dos-entry");
    }

    [Fact]
    public void Evaluate_RejectsEntryChecksumThatDisagreesWithGameSha1()
    {
        var game = Cartridge();
        var manifest = new FolioSpaceGameManifest(game, "/files/7", "cart.nes",
            [new FolioSpaceManifestFile("cart.nes", "entry", "/files/7", 16, "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF")]);

        var evaluation = ManifestCompatibilityAnalyzer.Evaluate(game, manifest);

        Assert.Equal(ManifestCompatibilityState.Invalid, evaluation.State);
        Assert.Contains(evaluation.Issues, issue => issue.Code == "entry-checksum-mismatch");
    }

    [Fact]
    public void Evaluate_RejectsUnknownFileRole()
    {
        var game = Cartridge();
        var manifest = new FolioSpaceGameManifest(game, "/files/7", "cart.nes",
        [
            new FolioSpaceManifestFile("cart.nes", "entry", "/files/7", 16, Sha1),
            new FolioSpaceManifestFile("notes.txt", "readme", "/files/7/notes", 4, Sha1)
        ]);

        var evaluation = ManifestCompatibilityAnalyzer.Evaluate(game, manifest);

        Assert.Equal(ManifestCompatibilityState.Invalid, evaluation.State);
        Assert.Contains(evaluation.Issues, issue => issue.Code == "unknown-file-role");
    }

    [Fact]
    public void Evaluate_GivesTheMultipleFontErrorOnlyToPc98Manifests()
    {
        // One entry plus two font-role files. The same array is evaluated under two platforms.
        FolioSpaceManifestFile[] files =
        [
            new("game.hdi", "entry", "/files/8", 16, Sha1),
            new("FONT.bmp", "font", "/files/8/font", 4, Sha1),
            new("FONT2.bmp", "font", "/files/8/font2", 4, Sha1)
        ];
        var pc98 = new FolioSpaceGame("8", "Pc98", "pc98", null, "hdi", "game.hdi", 16, Sha1, null, null, null, "/manifests/8", "/files/8");
        // This copy of the record differs only in platform, so any difference in the reported
        // issues comes from the platform alone.
        var other = pc98 with { Platform = "dos" };

        var pc98Evaluation = ManifestCompatibilityAnalyzer.Evaluate(pc98, new FolioSpaceGameManifest(pc98, "/files/8", "game.hdi", files));
        var otherEvaluation = ManifestCompatibilityAnalyzer.Evaluate(other, new FolioSpaceGameManifest(other, "/files/8", "game.hdi", files));

        Assert.Contains(pc98Evaluation.Issues, issue => issue.Code == "multiple-pc98-font-resources");
        Assert.DoesNotContain(otherEvaluation.Issues, issue => issue.Code == "multiple-pc98-font-resources");
        // Outside pc98 the font role is not recognized at all, so each font file is reported as an
        // unknown role instead.
        Assert.Contains(otherEvaluation.Issues, issue => issue.Code == "unknown-file-role");
    }
}
