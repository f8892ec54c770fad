/*
 * Keeps verified copies of a game's files in one folder per game id inside a cache root.
 * CacheAsync plans the files from the manifest and downloads and checks each one into a unique
 * staging folder. It then moves them into the game folder and only afterwards writes the index,
 * which stamps every file with its length, write time and checksum label. The restore paths read
 * that index back and accept it only when version, service scope, game id, optionally the launch
 * profile, the stamps and the package validation all agree. Legacy-manifest adoption and dosLaunch
 * refresh reuse an existing index, and every index write goes through a temporary file.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VelvoLio.FolioSpace;

/// <summary>
/// Downloads and verifies a game's manifest files into &lt;cache root&gt;/&lt;game id&gt;, indexed by
/// <see cref="CacheIndex"/>, and restores verified content of the same service later.
/// </summary>
public sealed class GameContentCache(HttpClient httpClient)
{
    /// <summary>
    /// This name is shared with the inventory scanner, which looks for this file in each game
    /// folder.
    /// </summary>
    internal const string IndexFileName = ".velvolio-cache.json";
    /// <summary>
    /// RestoreAsync treats an index of any other version as absent.
    /// </summary>
    private const int IndexVersion = 1;
    /// <summary>
    /// Used for index and inventory files alike, indented for reading.
    /// </summary>
    internal static readonly JsonSerializerOptions IndexJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public async Task<CachedGameContent> CacheAsync(
        Uri endpoint,
        FolioSpaceGameManifest manifest,
        string token,
        string cacheRoot,
        IProgress<DownloadProgress>? progress,
        FolioSpaceLaunchProfileIdentity? launchProfile,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Invalid manifests are rejected before anything is downloaded, using the message of the
        // first error issue.
        var evaluation = ManifestCompatibilityAnalyzer.Evaluate(manifest.Game, manifest);
        if (evaluation.State == ManifestCompatibilityState.Invalid)
        {
            throw new InvalidDataException(evaluation.Issues.First(issue => issue.Severity == ManifestCompatibilityIssueSeverity.Error).Message);
        }

        var (files, main, entry) = PlanPackage(endpoint, manifest);
        var gameDirectory = GetGameDirectory(cacheRoot, manifest.Game.Id);
        // Each call gets a fresh folder under the cache root, so two calls never share staging.
        // Nothing reaches the game folder until every file has been downloaded and checked.
        var staging = Path.Combine(Path.GetFullPath(cacheRoot), ".velvolio-staging", Guid.NewGuid().ToString("N"));
        try
        {
            string? mainSha1 = null;
            var checksums = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var file in files)
            {
                var target = DescriptorPackageContract.ResolveSafePath(staging, file.RelativePath);
                var sha1 = await DownloadAsync(endpoint, file, token, target, manifest.Game.Title ?? manifest.Game.Id ?? string.Empty, progress, cancellationToken);
                // Checksums are keyed by relative path and hold the normalized label, such as
                // sha1: followed by 40 upper-case hex digits.
                checksums[file.RelativePath] = file.Checksum.Label;
                // PlanPackage returns the main file as the same instance that appears in files, so
                // identity finds it. Its SHA-1 is kept even when the manifest declared SHA-256.
                if (ReferenceEquals(file, main)) mainSha1 = sha1;
            }

            if (DescriptorPackageContract.RequiresManifestPackage(manifest.Game))
            {
                // The hash is taken after NormalizeAndValidateDescriptor runs, so the index
                // records the descriptor as that call leaves it. This is why legacy adoption skips
                // comparing the descriptor's checksum.
                var descriptor = DescriptorPackageContract.ResolveSafePath(staging, entry);
                DescriptorPackageContract.NormalizeAndValidateDescriptor(descriptor);
                checksums[entry] = "sha256:" + Convert.ToHexString(await HashFileAsync(descriptor, HashAlgorithmName.SHA256, cancellationToken));
            }

            Directory.CreateDirectory(gameDirectory);
            var stamps = new List<CacheFileStamp>();
            // Moving overwrites any older copy. Length and write time are read after the move
            // because RestoreAsync compares exactly these values.
            foreach (var file in files)
            {
                var target = DescriptorPackageContract.ResolveSafePath(gameDirectory, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(DescriptorPackageContract.ResolveSafePath(staging, file.RelativePath), target, overwrite: true);
                var info = new FileInfo(target);
                stamps.Add(new CacheFileStamp(file.RelativePath, info.Length, info.LastWriteTimeUtc, checksums[file.RelativePath]));
            }

            // Dependency files are all planned files except the main file and the entry. mainSha1
            // is set by now because the main file is always one of the planned files.
            var index = new CacheIndex(
                IndexVersion,
                manifest.Game.Id ?? string.Empty,
                entry,
                main.RelativePath,
                files.Where(file => !ReferenceEquals(file, main) && file.RelativePath != entry).Select(file => file.RelativePath).ToArray(),
                manifest.Game.Size,
                mainSha1!,
                stamps,
                manifest.EntryFile,
                manifest.DosLaunch,
                launchProfile,
                GetServiceScope(endpoint),
                manifest.Game);
            // The index is written only after every file is in place, so it never lists a file
            // that has not been checked and moved.
            await WriteJsonAsync(Path.Combine(gameDirectory, IndexFileName), index, cancellationToken);
            progress?.Report(new DownloadProgress(manifest.Game.Title ?? string.Empty, Path.GetFileName(entry), 1, 1, ContentPreparationPhase.Ready));
            return ToContent(gameDirectory, index);
        }
        finally
        {
            // This runs on success and failure alike and removes any partial downloads.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>One normalized name per service: scheme, host, port and path, lower-case, without a trailing slash.</summary>
    public static string GetServiceScope(Uri endpoint)
        => endpoint.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort | UriComponents.Path, UriFormat.UriEscaped)
            .TrimEnd('/')
            .ToLowerInvariant();

    /// <summary>
    /// Checks the launch profile but trusts the stamps without rehashing.
    /// </summary>
    public static Task<CachedGameContentLookup> TryRestoreAsync(
        Uri endpoint,
        FolioSpaceGame game,
        string cacheRoot,
        FolioSpaceLaunchProfileIdentity? launchProfile = null,
        CancellationToken cancellationToken = default)
        => RestoreAsync(endpoint, game, cacheRoot, checkLaunchProfile: true, launchProfile, verifyFiles: false, cancellationToken);

    /// <summary>
    /// Skips the launch-profile check and hashes files only when verifyFiles is set.
    /// </summary>
    public static Task<CachedGameContentLookup> TryRestoreLocalAsync(
        Uri endpoint,
        FolioSpaceGame game,
        string cacheRoot,
        bool verifyFiles = false,
        CancellationToken cancellationToken = default)
        => RestoreAsync(endpoint, game, cacheRoot, checkLaunchProfile: false, null, verifyFiles, cancellationToken);

    /// <summary>Reuses content already cached for a legacy manifest when it holds the same files with the same checksums.</summary>
    public static async Task<CachedGameContentLookup> TryAdoptLegacyManifestAsync(
        Uri endpoint,
        FolioSpaceGameManifest manifest,
        string cacheRoot,
        CancellationToken cancellationToken)
    {
        // With no launch profile given, only an index cached without a profile can be adopted.
        var lookup = await TryRestoreAsync(endpoint, manifest.Game, cacheRoot, cancellationToken: cancellationToken);
        if (!lookup.IsReady || lookup.Content is null)
            return lookup;

        var (files, _, _) = PlanPackage(endpoint, manifest);
        var cached = lookup.Content.VerifiedChecksums ?? new Dictionary<string, string>();
        var descriptor = DescriptorPackageContract.RequiresManifestPackage(manifest.Game)
            ? DescriptorPackageContract.ResolveEntryRelativePath(manifest)
            : null;
        // The contents count as the same when the file counts match and every planned path has an
        // equal checksum label, ignoring case. The descriptor only has to be present, since its
        // stored checksum is the SHA-256 taken after normalization. A manifest of two files
        // against a cache of three never matches.
        var same = files.Count == cached.Count && files.All(file => cached.TryGetValue(file.RelativePath, out var checksum)
            && (file.RelativePath == descriptor || string.Equals(checksum, file.Checksum.Label, StringComparison.OrdinalIgnoreCase)));
        return same
            ? lookup
            : CachedGameContentLookup.NotReady("The cached content differs from the legacy manifest's files.");
    }

    /// <summary>Takes a refreshed manifest's dosLaunch into the index while the archive is the same revision.</summary>
    public static async Task<CachedGameContent> RefreshDosLaunchMetadataAsync(
        FolioSpaceGame catalogGame,
        CachedGameContent cachedContent,
        FolioSpaceGameManifest manifest,
        CancellationToken cancellationToken)
    {
        // Validated against the catalog entry, not against the manifest's own game.
        var evaluation = ManifestCompatibilityAnalyzer.Evaluate(catalogGame, manifest);
        if (evaluation.State == ManifestCompatibilityState.Invalid)
        {
            throw new InvalidDataException(evaluation.Issues.First(issue => issue.Severity == ManifestCompatibilityIssueSeverity.Error).Message);
        }

        var index = await ReadIndexAsync(cachedContent.DirectoryPath, cancellationToken)
            ?? throw new InvalidDataException("The cached content has no index.");
        // The archive checksum comes from the game's SHA-1 field, or else from the entry file's
        // checksum. ParseChecksum throws when neither holds a usable value.
        var archive = ParseChecksum(
            manifest.Game.Sha1 ?? manifest.Files?.FirstOrDefault(file => string.Equals(file.Role, "entry", StringComparison.OrdinalIgnoreCase))?.Checksum,
            manifest.Game.FileName ?? "archive");
        var mainChecksum = index.Files.FirstOrDefault(stamp => stamp.RelativePath == index.MainFile)?.Checksum;
        // Either comparison proves the same revision. One compares a SHA-1 against the SHA-1
        // computed at download. The other compares the full label against the main file's stamp,
        // which covers a SHA-256 that can never equal the stored SHA-1.
        if (!string.Equals(archive.Value, index.VerifiedMainSha1, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(archive.Label, mainChecksum, StringComparison.OrdinalIgnoreCase))
        {
            throw new DosArchiveRevisionChangedException(
                $"The DOS archive of '{catalogGame.Title}' changed from SHA-1 {index.VerifiedMainSha1} to {archive.Value}.");
        }

        // Only the launch metadata and the game record change; the file stamps are kept, so later
        // restores still pass.
        index = index with { DosLaunch = manifest.DosLaunch, ManifestEntryFile = manifest.EntryFile, Game = manifest.Game };
        await WriteJsonAsync(Path.Combine(cachedContent.DirectoryPath, IndexFileName), index, cancellationToken);
        return ToContent(cachedContent.DirectoryPath, index);
    }

    /// <summary>The cached games of every service under the cache root.</summary>
    public static async Task<IReadOnlyList<CachedGameRegistration>> GetCachedGameRegistrationsAsync(string cacheRoot)
    {
        var registrations = new List<CachedGameRegistration>();
        if (!Directory.Exists(cacheRoot))
            return registrations;

        foreach (var directory in Directory.EnumerateDirectories(cacheRoot))
        {
            try
            {
                // Only indexes that name both a game and a service scope count, and errors other
                // than JsonException are not caught here.
                if (await ReadIndexAsync(directory, CancellationToken.None) is { Game: { } game, ServiceScope: { } scope } index)
                    registrations.Add(new CachedGameRegistration(index.GameId, scope, game));
            }
            catch (JsonException)
            {
                // An unreadable index is not a cached game; the inventory scan reports it.
            }
        }

        return registrations;
    }

    internal static string GetGameDirectory(string cacheRoot, string? gameId)
    {
        // Dot-prefixed names are refused because the cache root's own entries, the inventory file
        // and the staging folder, use such names, and because . and .. do not name a folder of
        // their own.
        if (string.IsNullOrWhiteSpace(gameId) || gameId.StartsWith('.'))
            throw new InvalidDataException($"Game id '{gameId}' cannot name a cache folder.");
        return DescriptorPackageContract.ResolveSafePath(Path.GetFullPath(cacheRoot), gameId);
    }

    internal static async Task<CacheIndex?> ReadIndexAsync(string gameDirectory, CancellationToken cancellationToken)
    {
        // Returns null when the game folder has no index. Malformed JSON surfaces as a
        // JsonException, which RestoreAsync and the registration listing catch.
        var path = Path.Combine(gameDirectory, IndexFileName);
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<CacheIndex>(stream, IndexJson, cancellationToken);
    }

    /// <summary>Writes through a temporary file so that a reader never sees half a document.</summary>
    internal static async Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        // The temporary file sits beside the target, so the final move replaces the document in
        // one step.
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(value, IndexJson), cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    private static async Task<CachedGameContentLookup> RestoreAsync(
        Uri endpoint,
        FolioSpaceGame game,
        string cacheRoot,
        bool checkLaunchProfile,
        FolioSpaceLaunchProfileIdentity? launchProfile,
        bool verifyFiles,
        CancellationToken cancellationToken)
    {
        // Throws for an id that cannot name a cache folder, rather than returning NotReady.
        var gameDirectory = GetGameDirectory(cacheRoot, game.Id);
        CacheIndex? index;
        try
        {
            index = await ReadIndexAsync(gameDirectory, cancellationToken);
        }
        catch (JsonException exception)
        {
            return CachedGameContentLookup.NotReady("The cache index is invalid: " + exception.Message);
        }

        // The checks run in this order: index version, scope, id and profile, then file stamps,
        // optional hashing and finally package validation.
        if (index is null || index.Version != IndexVersion)
            return CachedGameContentLookup.NotReady("No verified cached content exists for this game.");
        if (!string.Equals(index.ServiceScope, GetServiceScope(endpoint), StringComparison.Ordinal))
            return CachedGameContentLookup.NotReady($"The cached content belongs to another FolioSpace service ({index.ServiceScope}).");
        if (!string.Equals(index.GameId, game.Id, StringComparison.Ordinal))
            return CachedGameContentLookup.NotReady("The cache index belongs to another game.");
        // Records compare by value, so with a null profile only an index without a profile passes.
        if (checkLaunchProfile && index.LaunchProfile != launchProfile)
            return CachedGameContentLookup.NotReady("The cached content was prepared for another launch profile.");

        foreach (var stamp in index.Files)
        {
            var file = new FileInfo(DescriptorPackageContract.ResolveSafePath(gameDirectory, stamp.RelativePath));
            // Any change of length or of the exact UTC write time marks the file as changed, even
            // a touch that leaves the content the same.
            if (!file.Exists || file.Length != stamp.Length || file.LastWriteTimeUtc != stamp.LastWriteTimeUtc)
                return CachedGameContentLookup.NotReady($"The cached file '{stamp.RelativePath}' changed or is missing.");
            // Rehashing is opt-in, and it applies only to stamps that carry a checksum.
            if (verifyFiles && stamp.Checksum is not null && !await MatchesAsync(file.FullName, ParseChecksum(stamp.Checksum, stamp.RelativePath), cancellationToken))
                return CachedGameContentLookup.NotReady($"The cached file '{stamp.RelativePath}' failed checksum verification.");
        }

        var content = ToContent(gameDirectory, index);
        var validation = DescriptorPackageContract.ValidateCachedPackage(content.EntryFilePath);
        return validation.IsComplete ? CachedGameContentLookup.Ready(content) : CachedGameContentLookup.NotReady(validation.Message);
    }

    /// <summary>
    /// Stored relative paths become full paths under the game folder. VerifiedChecksums keeps the
    /// label of every stamp that has one, keyed by relative path.
    /// </summary>
    private static CachedGameContent ToContent(string gameDirectory, CacheIndex index)
        => new(
            index.GameId,
            gameDirectory,
            DescriptorPackageContract.ResolveSafePath(gameDirectory, index.EntryFile),
            DescriptorPackageContract.ResolveSafePath(gameDirectory, index.MainFile),
            index.DependencyFiles.Select(path => DescriptorPackageContract.ResolveSafePath(gameDirectory, path)).ToArray(),
            index.VerifiedMainSha1,
            index.ManifestEntryFile,
            index.DosLaunch,
            index.LaunchProfile,
            index.ServiceScope,
            index.Game,
            index.Files.Where(stamp => stamp.Checksum is not null).ToDictionary(stamp => stamp.RelativePath, stamp => stamp.Checksum!, StringComparer.Ordinal));

    /// <summary>
    /// The files to download with their cache-relative paths, the main file and the entry's relative path. Descriptor
    /// packages keep their safe relative layout, a CHD keeps its ROM-set folder, and other names are reduced to
    /// their base name.
    /// </summary>
    private static (IReadOnlyList<PackageFile> Files, PackageFile Main, string Entry) PlanPackage(Uri endpoint, FolioSpaceGameManifest manifest)
    {
        var game = manifest.Game;
        var isDescriptorPackage = DescriptorPackageContract.RequiresManifestPackage(game);
        // Descriptor packages keep their normalized relative layout; otherwise only the base name
        // survives, except for a CHD whose folder is exactly the ROM set name. With RomSetName
        // "mygame", "mygame/disc1.chd" stays as it is, while "roms/mygame/disc1.chd" and
        // "extras/readme.txt" become "disc1.chd" and "readme.txt".
        string RelativePath(string name)
        {
            if (isDescriptorPackage) return DescriptorPackageContract.NormalizeSafeRelativePath(name);
            var fileName = Path.GetFileName(name.Replace('\\', '/'));
            var directory = Path.GetDirectoryName(name.Replace('\\', '/'))?.Trim('/');
            return string.Equals(Path.GetExtension(name), ".chd", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(game.RomSetName)
                && string.Equals(directory, game.RomSetName.Trim('/'), StringComparison.OrdinalIgnoreCase)
                ? DescriptorPackageContract.NormalizeSafeRelativePath(directory + "/" + fileName)
                : DescriptorPackageContract.NormalizeSafeRelativePath(fileName);
        }

        var declared = manifest.Files ?? [];
        // The entry is the file with role entry, or else the only file with role rom; two rom
        // files and no entry file leave no entry descriptor.
        var entryDescriptor = declared.FirstOrDefault(file => string.Equals(file.Role, "entry", StringComparison.OrdinalIgnoreCase))
            ?? (declared.Count(file => string.Equals(file.Role, "rom", StringComparison.OrdinalIgnoreCase)) == 1
                ? declared.First(file => string.Equals(file.Role, "rom", StringComparison.OrdinalIgnoreCase))
                : null);
        var files = new List<PackageFile>();
        PackageFile? main = null;
        foreach (var file in declared)
        {
            var isEntry = ReferenceEquals(file, entryDescriptor);
            // A blank checksum falls back to the game's SHA-1 only for the entry of a
            // non-descriptor package.
            var checksum = string.IsNullOrWhiteSpace(file.Checksum) && isEntry && !isDescriptorPackage ? game.Sha1 : file.Checksum;
            // Relative URLs resolve against the endpoint, while absolute ones keep their host, and
            // the token then follows AddServiceToken's same-server rule.
            var package = new PackageFile(RelativePath(file.Name!), new Uri(endpoint, file.Url).ToString(), file.Size,
                ParseChecksum(checksum, file.Name!));
            files.Add(package);
            if (isEntry) main = package;
        }

        // Without a declared entry, the main file comes from the manifest's file URL or else the
        // game's download URL. It is named after the game's file name for DOS archives, and
        // otherwise after the entry file or the file name. It is placed first in the list.
        if (main is null && !isDescriptorPackage)
        {
            var url = new[] { manifest.FileUrl, game.DownloadUrl }.First(value => !string.IsNullOrWhiteSpace(value))!;
            var name = FolioSpaceDosContract.IsArchiveBacked(game) ? game.FileName! : new[] { manifest.EntryFile, game.FileName }.First(value => !string.IsNullOrWhiteSpace(value))!;
            main = new PackageFile(RelativePath(name), new Uri(endpoint, url).ToString(), game.Size, ParseChecksum(game.Sha1, name));
            files.Insert(0, main);
        }

        // For descriptor packages, the main file is whichever planned file sits at the manifest's
        // entry path.
        var entry = isDescriptorPackage
            ? DescriptorPackageContract.ResolveEntryRelativePath(manifest)
            : main!.RelativePath;
        main ??= files.First(file => file.RelativePath == entry);
        return (files, main, entry);
    }

    private static PackageChecksum ParseChecksum(string? value, string label)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        // A sha256: or sha1: prefix fixes the algorithm; without one, 64 hex digits mean SHA-256
        // and anything else means SHA-1. Text after the first colon is kept, dashes are dropped
        // and letters are upper-cased. So a bare 40-digit value yields the label sha1: plus those
        // digits, while a sha256: prefix with 40 digits, or a null or blank value, is rejected.
        var algorithm = trimmed.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? HashAlgorithmName.SHA256
            : trimmed.StartsWith("sha1:", StringComparison.OrdinalIgnoreCase) ? HashAlgorithmName.SHA1
            : (HashAlgorithmName?)null;
        var hex = trimmed[(trimmed.IndexOf(':') + 1)..].Replace("-", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        algorithm ??= hex.Length == 64 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
        if (hex.Length != (algorithm == HashAlgorithmName.SHA256 ? 64 : 40) || !hex.All(Uri.IsHexDigit))
            throw new InvalidDataException($"'{label}' has no SHA-1 or SHA-256 checksum to verify.");
        return new PackageChecksum(algorithm.Value, hex, $"{algorithm.Value.Name!.ToLowerInvariant()}:{hex}");
    }

    /// <summary>Downloads one file to its staging path, verifying its size and checksum; returns its SHA-1.</summary>
    private async Task<string> DownloadAsync(
        Uri endpoint,
        PackageFile file,
        string token,
        string target,
        string title,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, file.SourceUrl);
        FolioSpaceClient.AddServiceToken(request, endpoint, token);
        // Headers are read first, so the body streams to disk instead of being buffered whole.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The progress total prefers the manifest size and falls back to Content-Length, which may
        // be absent.
        var total = file.Size is > 0 ? file.Size : response.Content.Headers.ContentLength;
        var fileName = Path.GetFileName(file.RelativePath);

        // One hash checks the declared algorithm, while a second always computes SHA-1, which
        // CacheAsync keeps for the main file.
        var verifier = new ChecksumVerifier(file.Checksum, IncrementalHash.CreateHash(file.Checksum.Algorithm));
        using var hash = verifier.Hash;
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        long received = 0;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var destination = File.Create(target))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                verifier.Hash.AppendData(buffer, 0, read);
                sha1.AppendData(buffer, 0, read);
                received += read;
                progress?.Report(new DownloadProgress(title, fileName, received, total));
            }
        }

        progress?.Report(new DownloadProgress(title, fileName, received, total, ContentPreparationPhase.Verifying));
        // The size is enforced only when the manifest declares a positive size.
        if (file.Size is > 0 && received != file.Size)
            throw new InvalidDataException($"'{fileName}' is {received} bytes; the manifest declares {file.Size}.");
        // Both sides are upper-case hex: ToHexString produces it, and ParseChecksum upper-cases
        // the expected value, so an ordinal comparison is exact. On failure the file stays in
        // staging, and CacheAsync deletes it.
        if (!string.Equals(Convert.ToHexString(verifier.Hash.GetHashAndReset()), verifier.Checksum.Value, StringComparison.Ordinal))
            throw new InvalidDataException($"'{fileName}' does not match its {verifier.Checksum.Algorithm.Name} checksum.");

        return Convert.ToHexString(sha1.GetHashAndReset());
    }

    /// <summary>
    /// Uses the same upper-case hex comparison as DownloadAsync.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, PackageChecksum checksum, CancellationToken cancellationToken)
        => string.Equals(Convert.ToHexString(await HashFileAsync(path, checksum.Algorithm, cancellationToken)), checksum.Value, StringComparison.Ordinal);

    private static async Task<byte[]> HashFileAsync(string path, HashAlgorithmName algorithm, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // Any algorithm other than SHA-256 is hashed as SHA-1.
        return algorithm == HashAlgorithmName.SHA256
            ? await SHA256.HashDataAsync(stream, cancellationToken)
            : await SHA1.HashDataAsync(stream, cancellationToken);
    }
}
