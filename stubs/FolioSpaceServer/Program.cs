// FolioSpace stand-in: a small development and test server in place of the FolioSpace game-content service.
// Every answer is computed from the request and the data folder given with --data (default: sample-data beside
// the program): the games, files, covers, launch profiles and play statistics listed in <data>/catalog.json, with
// sizes and SHA-1/SHA-256 checksums computed from the files. Requests must carry the file's token as a bearer
// token. It listens on http://127.0.0.1:5080 unless --urls says otherwise. The README lists its paths.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using VelvoLio.FolioSpace;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
var dataRoot = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample-data"));
var contentTypes = new FileExtensionContentTypeProvider();
var app = builder.Build();

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != "Bearer " + Load().Token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { message = "The token was refused." });
        return;
    }

    await next(context);
});

app.MapGet("/api/capabilities", () => new { service = "FolioSpace stand-in", capabilities = Load().Capabilities });

app.MapGet("/api/games", (int? limit, int? offset, string? query, string? platform) =>
{
    var matches = Load().Games
        .Where(game => string.IsNullOrWhiteSpace(query) || game.Title.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
        .Where(game => string.IsNullOrWhiteSpace(platform) || string.Equals(game.Platform, platform.Trim(), StringComparison.OrdinalIgnoreCase))
        .ToArray();
    var start = Math.Clamp(offset ?? 0, 0, matches.Length);
    var items = matches.Skip(start).Take(Math.Clamp(limit ?? 50, 1, 200)).Select(Describe).ToArray();
    return new FolioSpaceGamePage(items, start, matches.Length, start + items.Length < matches.Length);
});

app.MapGet("/api/games/{id}/manifest", (string id) =>
    Find(id) is { } game ? Results.Ok(Manifest(game)) : NotFound($"Game '{id}' is not in the catalog."));

app.MapGet("/api/games/{id}/files/{**name}", (string id, string name) =>
    Find(id) is { } game && game.Files.FirstOrDefault(file => PackageName(game, file) == name) is { } file
        ? Results.File(PathOf(file), "application/octet-stream")
        : NotFound($"Game '{id}' has no file '{name}'."));

app.MapGet("/api/games/{id}/cover", (string id) =>
    Find(id)?.Cover is { } cover && File.Exists(PathOf(cover))
        ? Results.File(PathOf(cover), contentTypes.TryGetContentType(cover, out var type) ? type : "application/octet-stream")
        : NotFound($"Game '{id}' has no cover."));

app.MapPost("/api/games/{id}/launch", (string id, FolioSpaceGameResolveRequest request) =>
{
    if (Find(id) is not { } game)
        return NotFound($"Game '{id}' is not in the catalog.");

    var profiles = game.LaunchProfiles ?? [];
    foreach (var runtime in request.Runtimes)
    {
        if (profiles.FirstOrDefault(profile => profile.Fits(runtime)) is { } profile)
        {
            return Results.Ok(new FolioSpaceResolvedGameLaunch(
                profile.Id,
                profile.Revision,
                new FolioSpaceResolvedRuntime(runtime.Id, runtime.Version, profile.ContentSet,
                    NullIfEmpty(runtime.CoreId), NullIfEmpty(runtime.CoreSha256)),
                Manifest(game)));
        }
    }

    var offered = request.Runtimes.Count == 0
        ? "none"
        : string.Join(", ", request.Runtimes.Select(runtime => $"{runtime.Id} {runtime.Version}/{runtime.CoreId}".TrimEnd('/')));
    return Results.Conflict(new
    {
        message = $"No launch profile of '{game.Title}' fits the reported runtimes ({offered}); "
            + $"its profiles need: {string.Join(", ", profiles.Select(profile => profile.Requirement))}."
    });
});

app.MapGet("/api/games/{id}/play-stats", (string id) =>
    Find(id)?.PlayStats is { } stats ? Results.Ok(stats) : NotFound($"There are no play statistics for game '{id}'."));

app.Run();

SampleData Load()
    => JsonSerializer.Deserialize<SampleData>(File.ReadAllBytes(PathOf("catalog.json")), JsonSerializerOptions.Web)
        ?? throw new InvalidDataException("catalog.json is empty.");

SampleGame? Find(string id) => Load().Games.FirstOrDefault(game => game.Id == id);

string PathOf(string relativePath) => Path.Combine(dataRoot, relativePath);

static string FileUrl(string id, string name)
    => $"/api/games/{Uri.EscapeDataString(id)}/files/{string.Join('/', name.Split('/').Select(Uri.EscapeDataString))}";

// A file's name in the package: its path relative to the main file's folder, so a disc keeps its track layout.
static string PackageName(SampleGame game, string file)
    => Path.GetRelativePath(Path.GetDirectoryName(game.Files[0]) ?? string.Empty, file).Replace('\\', '/');

static string Hash(string path, Func<Stream, byte[]> hash)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexStringLower(hash(stream));
}

static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

static IResult NotFound(string message) => Results.NotFound(new { message });

// The catalog entry: the first file is the main (entry) file and names the game's format.
FolioSpaceGame Describe(SampleGame game)
{
    var main = PathOf(game.Files[0]);
    var name = Path.GetFileName(main);
    var gamePath = "/api/games/" + Uri.EscapeDataString(game.Id);
    return new FolioSpaceGame(
        game.Id, game.Title, game.Platform, game.RomSetName, Path.GetExtension(name).TrimStart('.').ToLowerInvariant(), name,
        new FileInfo(main).Length, Hash(main, SHA1.HashData), game.EmulatorHint, game.InputProfile,
        game.Cover is null ? null : gamePath + "/cover", gamePath + "/manifest", FileUrl(game.Id, name));
}

// The manifest: every file with size and SHA-256; a DOS archive's launch candidates are its BAT/COM/EXE entries.
FolioSpaceGameManifest Manifest(SampleGame game)
{
    var catalogGame = Describe(game);
    var files = game.Files.Select((file, index) => new FolioSpaceManifestFile(
            PackageName(game, file),
            index == 0 ? "entry" : "dependency",
            FileUrl(game.Id, PackageName(game, file)),
            new FileInfo(PathOf(file)).Length,
            "sha256:" + Hash(PathOf(file), SHA256.HashData)))
        .ToArray();
    FolioSpaceDosLaunch? dosLaunch = null;
    if (game.DosLaunch is not null)
    {
        using var archive = ZipFile.OpenRead(PathOf(game.Files[0]));
        dosLaunch = game.DosLaunch with
        {
            Candidates = archive.Entries
                .Where(entry => FolioSpaceDosContract.IsProgramPath(entry.FullName))
                .Select(entry => new FolioSpaceDosLaunchCandidate(entry.FullName, Path.GetExtension(entry.FullName).TrimStart('.').ToLowerInvariant()))
                .ToArray()
        };
    }

    return new FolioSpaceGameManifest(catalogGame, catalogGame.DownloadUrl!, game.EntryFile ?? (FolioSpaceDosContract.IsArchiveBacked(catalogGame) ? string.Empty : catalogGame.FileName!),
        files, dosLaunch);
}

internal sealed record SampleData(string Token, IReadOnlyList<string> Capabilities, IReadOnlyList<SampleGame> Games);

internal sealed record SampleGame(
    string Id,
    string Title,
    string Platform,
    IReadOnlyList<string> Files,
    string? EntryFile = null,
    string? Cover = null,
    string? RomSetName = null,
    string? EmulatorHint = null,
    string? InputProfile = null,
    FolioSpaceDosLaunch? DosLaunch = null,
    IReadOnlyList<SampleProfile>? LaunchProfiles = null,
    FolioSpaceGamePlayStats? PlayStats = null);

/// <summary>A launch profile fits a runtime of the same id and, where the profile names them, version and core.</summary>
internal sealed record SampleProfile(string Id, int Revision, string RuntimeId, string ContentSet, string? Version = null, string? CoreId = null)
{
    public bool Fits(FolioSpaceRuntimeCapability runtime)
        => string.Equals(RuntimeId, runtime.Id, StringComparison.OrdinalIgnoreCase)
            && (Version is null || string.Equals(Version, runtime.Version, StringComparison.Ordinal))
            && (CoreId is null || string.Equals(CoreId, runtime.CoreId, StringComparison.OrdinalIgnoreCase));

    public string Requirement => $"{RuntimeId} {Version ?? "any version"}" + (CoreId is null ? string.Empty : "/" + CoreId);
}
