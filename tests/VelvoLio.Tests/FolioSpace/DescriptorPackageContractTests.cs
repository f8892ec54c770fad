/*
 * Tests DescriptorPackageContract on disc packages led by a cue, gdi or m3u descriptor: finding
 * the descriptor in a manifest, rejecting unsafe relative paths, checking that a cached
 * descriptor's tracks exist, and rewriting a descriptor's encoding. Each test works in its own
 * temporary folder, which is deleted on dispose. A last test checks that a numeric catalog id is
 * read as a string.
 */
using System.Text;
using System.Text.Json;
using VelvoLio.FolioSpace;

namespace VelvoLio.Tests.FolioSpace;

public sealed class DescriptorPackageContractTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velvolio-descriptor-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static FolioSpaceGame Disc(string fileName, string format) =>
        new("3", "Disc", "ps1", null, format, fileName, 10, null, null, null, null, "/m/3", null);

    [Theory]
    [InlineData("disc.cue", "cue")]
    [InlineData("disc.gdi", "gdi")]
    [InlineData("disc.m3u", "m3u")]
    public void ResolveEntryRelativePath_FindsTheDescriptorOfThePackage(string entry, string format)
    {
        var game = Disc(entry, format);
        // The descriptor is listed second, inside a Disc folder and with the dependency role, yet
        // it is still expected to be found and returned with the platform's path separator.
        var manifest = new FolioSpaceGameManifest(game, "", "",
        [
            new FolioSpaceManifestFile("tracks/track01.bin", "dependency", "/f/1", 5, null),
            new FolioSpaceManifestFile("Disc/" + entry, "dependency", "/f/2", 5, null)
        ]);

        Assert.True(DescriptorPackageContract.RequiresManifestPackage(game));
        Assert.Equal(Path.Combine("Disc", entry), DescriptorPackageContract.ResolveEntryRelativePath(manifest));
    }

    /// <summary>
    /// Each path is expected to throw: a parent step, a rooted path, a '.' segment, and a name
    /// ending in a dot and a space, which Windows would trim.
    /// </summary>
    [Theory]
    [InlineData("../escape.bin")]
    [InlineData("/absolute.bin")]
    [InlineData("tracks/./track.bin")]
    [InlineData("tracks/track. ")]
    public void NormalizeSafeRelativePath_RejectsUnsafePaths(string path)
    {
        Assert.Throws<InvalidDataException>(() => DescriptorPackageContract.NormalizeSafeRelativePath(path));
    }

    [Fact]
    public void ValidateCachedPackage_ReportsAMissingTrack()
    {
        var cue = Path.Combine(_root, "disc.cue");
        File.WriteAllText(cue, "FILE \"track01.bin\" BINARY\r\nFILE \"track02.bin\" BINARY\r\n");
        // The first track exists only in upper case. Because the package later counts as complete,
        // track names must be matched regardless of case.
        File.WriteAllBytes(Path.Combine(_root, "TRACK01.BIN"), [1]);

        var incomplete = DescriptorPackageContract.ValidateCachedPackage(cue);
        File.WriteAllBytes(Path.Combine(_root, "track02.bin"), [2]);
        var complete = DescriptorPackageContract.ValidateCachedPackage(cue);

        Assert.False(incomplete.IsComplete);
        Assert.Contains("track02.bin", incomplete.Message);
        Assert.True(complete.IsComplete);
    }

    [Fact]
    public void NormalizeAndValidateDescriptor_RewritesGb18030AsUtf8()
    {
        // 54936 is the GB18030 code page that the test name refers to; it is available only after
        // the code pages provider is registered.
        const int codePage = 54936;
        const string trackName = "游戏光盘.bin";
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cue = Path.Combine(_root, "disc.cue");
        File.WriteAllBytes(cue, Encoding.GetEncoding(codePage).GetBytes($"FILE \"{trackName}\" BINARY\r\n  TRACK 01 MODE1/2352\r\n"));
        File.WriteAllBytes(Path.Combine(_root, trackName), [0]);

        DescriptorPackageContract.NormalizeAndValidateDescriptor(cue);

        // Decoding with throwOnInvalidBytes makes the assertion fail on any byte sequence that is
        // not valid UTF-8, so the descriptor must have been rewritten.
        var text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(File.ReadAllBytes(cue));
        Assert.Contains(trackName, text);
    }

    [Fact]
    public void CatalogGame_ReadsNumericIdAsString()
    {
        var game = JsonSerializer.Deserialize<FolioSpaceGame>("""{"id":18611,"title":"YU-NO"}""", JsonSerializerOptions.Web)!;

        Assert.Equal("18611", game.Id);
        Assert.Contains("\"id\":\"18611\"", JsonSerializer.Serialize(game, JsonSerializerOptions.Web));
    }
}
