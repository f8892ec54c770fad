/*
 * Decides whether a game needs a multi-file descriptor package (CUE, GDI or M3U), finds the
 * package's entry descriptor from a manifest, and confines relative package paths to the package
 * directory. After a download, NormalizeAndValidateDescriptor rewrites the entry file as UTF-8
 * without a BOM and then calls ValidateCachedPackage. That method decodes the text, pulls track
 * references out with a parser for each format, and checks that each reference exists on disk,
 * matching names case-insensitively. NormalizeSafeRelativePath is the shared path gate used by the
 * entry resolver, ResolveSafePath and the validator.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VelvoLio.FolioSpace;

public static partial class DescriptorPackageContract
{
    /// <summary>
    /// The set ignores case, so ".CUE" and ".cue" both count as descriptor extensions.
    /// </summary>
    private static readonly HashSet<string> ManifestPackageExtensions =
        new(new[] { ".cue", ".gdi", ".m3u" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This is 4 MiB (4,194,304 bytes). It is checked against the file length before reading and
    /// again against the bytes given to the decoder.
    /// </summary>
    private const int MaximumDescriptorBytes = 4 * 1024 * 1024;

    public static bool RequiresManifestPackage(FolioSpaceGame game)
    {
        ArgumentNullException.ThrowIfNull(game);
        // The leading dot is removed so that one dot can be added back later: " .gdi" becomes
        // "gdi".
        var format = game.Format?.Trim().TrimStart('.');
        var extension = Path.GetExtension(game.FileName ?? string.Empty);
        // The file name's extension wins, and Format is used only when the name has none. FileName
        // "game" with Format "GDI" gives ".GDI", which matches. FileName "game.zip" with Format
        // "cue" gives ".zip", which does not.
        if (string.IsNullOrWhiteSpace(extension) && !string.IsNullOrWhiteSpace(format))
        {
            extension = "." + format;
        }

        return ManifestPackageExtensions.Contains(extension);
    }

    public static string ResolveEntryRelativePath(FolioSpaceGameManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var files = manifest.Files ?? Array.Empty<FolioSpaceManifestFile>();
        var declaredEntries = files
            .Where(file => string.Equals(file.Role, "entry", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // This runs before EntryFile is read, so two files with role "entry" are rejected even
        // when EntryFile is set explicitly.
        if (declaredEntries.Length > 1)
        {
            throw new InvalidDataException("A descriptor package cannot declare more than one entry file.");
        }

        // Order of precedence: the explicit EntryFile, then the single file with role "entry",
        // then the single file whose extension matches the descriptor type.
        var entry = manifest.EntryFile;
        if (string.IsNullOrWhiteSpace(entry))
        {
            entry = declaredEntries.SingleOrDefault()?.Name;
        }

        if (string.IsNullOrWhiteSpace(entry))
        {
            // The expected extension comes from the game's file name when that is a descriptor
            // type, and otherwise from Format.
            var expectedExtension = Path.GetExtension(manifest.Game.FileName ?? string.Empty);
            if (!ManifestPackageExtensions.Contains(expectedExtension))
            {
                var format = manifest.Game.Format?.Trim().TrimStart('.');
                expectedExtension = string.IsNullOrWhiteSpace(format) ? string.Empty : "." + format;
            }

            var descriptors = files
                .Where(file => string.Equals(Path.GetExtension(file.Name), expectedExtension, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Only exactly one matching file resolves the entry. Zero or several matches leave it
            // unresolved, which leads to the exception below.
            if (descriptors.Length == 1)
            {
                entry = descriptors[0].Name;
            }
        }

        if (string.IsNullOrWhiteSpace(entry))
        {
            throw new InvalidDataException("The descriptor package does not identify its CUE/GDI/M3U entry file.");
        }

        // The returned path uses the platform's directory separator, not the manifest's.
        return NormalizeSafeRelativePath(entry);
    }

    public static string NormalizeSafeRelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException("A manifest package file has an empty relative name.");
        }

        // Backslashes are converted first, so "disc\track01.bin" and "disc/track01.bin" split into
        // the same segments.
        var normalized = value.Replace('\\', '/');
        // Rejects rooted paths, UNC-style paths beginning with "//", and drive-qualified paths
        // such as "C:/x".
        if (normalized.StartsWith('/') || normalized.StartsWith("//", StringComparison.Ordinal) || Path.IsPathFullyQualified(normalized))
        {
            throw new InvalidDataException($"Manifest package path '{value}' must be relative.");
        }

        var rawSegments = normalized.Split('/');
        if (rawSegments.Any(IsUnsafeSegment))
        {
            throw new InvalidDataException($"Manifest package path '{value}' contains an unsafe path component.");
        }

        return string.Join(Path.DirectorySeparatorChar, rawSegments);
    }

    private static bool IsUnsafeSegment(string segment)
    {
        // Empty segments catch doubled or trailing slashes, and "." and ".." block traversal.
        // Names ending in a dot or space are refused. The invalid-character set comes from the
        // current OS, so the result can differ between platforms.
        return string.IsNullOrWhiteSpace(segment)
            || segment is "." or ".."
            || segment.EndsWith('.')
            || segment.EndsWith(' ')
            || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0;
    }

    public static string ResolveSafePath(string packageRoot, string relativePath)
    {
        var normalized = NormalizeSafeRelativePath(relativePath);
        // A trailing separator is added so that a sibling such as "/data/pkg2/x" does not pass the
        // prefix test against root "/data/pkg".
        var root = Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var resolved = Path.GetFullPath(Path.Combine(packageRoot, normalized));
        if (!resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Manifest package path '{relativePath}' escapes its package directory.");
        }

        return resolved;
    }

    /// <summary>
    /// IO and decoding failures come back as Incomplete results. An oversize file makes
    /// DecodeDescriptor throw InvalidDataException, which is not caught here.
    /// </summary>
    public static DescriptorPackageValidation ValidateCachedPackage(string entryPath)
    {
        try
        {
            if (!File.Exists(entryPath))
            {
                return DescriptorPackageValidation.Incomplete($"The cached entry descriptor is missing: {Path.GetFileName(entryPath)}");
            }

            var extension = Path.GetExtension(entryPath);
            // An existing entry that is not a CUE, GDI or M3U file needs no track check and counts
            // as complete.
            if (!ManifestPackageExtensions.Contains(extension))
            {
                return DescriptorPackageValidation.Complete;
            }

            var text = DecodeDescriptor(File.ReadAllBytes(entryPath));
            var references = extension.ToLowerInvariant() switch
            {
                ".cue" => ParseCueReferences(text),
                ".gdi" => ParseGdiReferences(text),
                ".m3u" => ParseM3uReferences(text),
                _ => Array.Empty<string>()
            };
            if (references.Length == 0)
            {
                return DescriptorPackageValidation.Incomplete($"Descriptor '{Path.GetFileName(entryPath)}' does not contain any track references.");
            }

            // References are resolved relative to the folder that holds the descriptor.
            var root = Path.GetDirectoryName(entryPath)!;
            foreach (var reference in references)
            {
                string relative;
                try
                {
                    // A reference such as "../x.bin" yields Incomplete with the normalizer's
                    // message instead of throwing.
                    relative = NormalizeSafeRelativePath(reference);
                }
                catch (InvalidDataException ex)
                {
                    return DescriptorPackageValidation.Incomplete(ex.Message);
                }

                // The first missing reference ends the check. Any later references are not
                // examined.
                if (ResolveCaseInsensitivePath(root, relative) is null)
                {
                    return DescriptorPackageValidation.Incomplete($"The cached descriptor is incomplete; missing referenced track: {reference}");
                }
            }

            return DescriptorPackageValidation.Complete;
        }
        catch (IOException ex)
        {
            return DescriptorPackageValidation.Incomplete("The cached descriptor could not be read: " + ex.Message);
        }
        catch (DecoderFallbackException ex)
        {
            return DescriptorPackageValidation.Incomplete("The cached descriptor text encoding is not supported: " + ex.Message);
        }
    }

    public static void NormalizeAndValidateDescriptor(string entryPath)
    {
        var file = new FileInfo(entryPath);
        // Size is checked before reading. Because the rewrite below runs before validation, a
        // descriptor that fails validation has already been rewritten.
        if (!file.Exists || file.Length > MaximumDescriptorBytes)
        {
            throw new InvalidDataException($"Descriptor '{file.Name}' is missing or exceeds {MaximumDescriptorBytes / 1024 / 1024} MiB.");
        }

        var text = DecodeDescriptor(File.ReadAllBytes(entryPath));
        // Written back in place as UTF-8 without a BOM, whatever encoding it was decoded from.
        File.WriteAllText(entryPath, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        var validation = ValidateCachedPackage(entryPath);
        if (!validation.IsComplete)
        {
            throw new InvalidDataException(validation.Message);
        }
    }

    private static string DecodeDescriptor(byte[] bytes)
    {
        if (bytes.Length > MaximumDescriptorBytes)
        {
            throw new InvalidDataException($"Descriptor text exceeds {MaximumDescriptorBytes / 1024 / 1024} MiB.");
        }
        // On .NET Core, code pages 54936 and 932 are only available after this provider is
        // registered. Registration repeats on every call.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The order matters. Strict UTF-8 goes first, then GB18030 and Shift_JIS with exception
        // fallbacks. Latin1 maps every byte to a character, so it serves as the final catch-all.
        var candidates = new[]
        {
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
            Encoding.GetEncoding(54936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback), // GB18030
            Encoding.GetEncoding(932, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),   // Shift_JIS
            Encoding.Latin1
        };

        foreach (var encoding in candidates)
        {
            try
            {
                var text = encoding.GetString(bytes);
                // Removes a leading U+FEFF left over from a UTF-8 byte order mark.
                return text.TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {
            }
        }

        throw new DecoderFallbackException("No supported descriptor encoding could decode the file.");
    }

    private static string[] ParseCueReferences(string text)
    {
        // Matches lines such as FILE "Disc 1.bin" BINARY. A quoted name may contain spaces, an
        // unquoted name is one token, and a file-type token must follow. Duplicates are dropped
        // ignoring case.
        return CueFileDirectiveRegex()
            .Matches(text)
            .Select(match => match.Groups["quoted"].Success ? match.Groups["quoted"].Value : match.Groups["plain"].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string[] ParseGdiReferences(string text)
    {
        var references = new List<string>();
        // Skips the first non-empty line, which in a GDI file is the track count.
        foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            // Expects four integers, a file name and a final integer, for example "1 0 4 2352
            // track01.bin 0". Other lines are ignored.
            var match = GdiTrackRegex().Match(line);
            if (match.Success)
            {
                references.Add(match.Groups["quoted"].Success ? match.Groups["quoted"].Value : match.Groups["plain"].Value);
            }
        }
        return references.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string[] ParseM3uReferences(string text)
    {
        // Every trimmed line not starting with "#" (including #EXTM3U and #EXTINF) is treated as a
        // referenced file.
        return text
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Walks the path one segment at a time, taking the first entry whose name matches ignoring
    /// case, so lookups also work on case-sensitive file systems. It returns null if a segment is
    /// missing or the final match is a directory.
    /// </summary>
    private static string? ResolveCaseInsensitivePath(string root, string relativePath)
    {
        var current = Path.GetFullPath(root);
        foreach (var segment in relativePath.Split(Path.DirectorySeparatorChar))
        {
            if (!Directory.Exists(current))
            {
                return null;
            }

            var match = Directory.EnumerateFileSystemEntries(current)
                .FirstOrDefault(item => string.Equals(Path.GetFileName(item), segment, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                return null;
            }

            current = match;
        }

        return File.Exists(current) ? current : null;
    }

    /// <summary>
    /// Multiline makes ^ anchor at each line start, so every FILE directive in the sheet is found.
    /// </summary>
    [GeneratedRegex("^\\s*FILE\\s+(?:\\\"(?<quoted>[^\\\"]+)\\\"|(?<plain>\\S+))\\s+\\S+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex CueFileDirectiveRegex();

    [GeneratedRegex("^\\s*\\d+\\s+\\d+\\s+\\d+\\s+\\d+\\s+(?:\\\"(?<quoted>[^\\\"]+)\\\"|(?<plain>\\S+))\\s+\\d+\\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex GdiTrackRegex();
}

/// <summary>
/// Result of checking a cached package, with a message explaining why it is incomplete.
/// </summary>
public sealed record DescriptorPackageValidation(bool IsComplete, string Message)
{
    /// <summary>
    /// One shared instance is returned for every successful check.
    /// </summary>
    public static DescriptorPackageValidation Complete { get; } = new(true, "Descriptor package is complete.");
    public static DescriptorPackageValidation Incomplete(string message) => new(false, message);
}
