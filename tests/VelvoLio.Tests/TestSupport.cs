/*
 * Sets up a temporary on-disk area for the test run and builds test data. When the assembly loads,
 * a module initializer creates one temporary data root, publishes it in VELVOLIO_DATA_ROOT and
 * arranges for it to be deleted at process exit. NewDirectory makes per-test folders under that
 * root, and WriteFile and WriteZip fill them. Game and Content build FolioSpaceGame and
 * CachedGameContent values with fixed defaults.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using VelvoLio.FolioSpace;

// The data root is one folder per run, shared by the runtimes' workspaces, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelvoLio.Tests;

/// <summary>
/// Points the launcher's data root at a temporary folder for the whole test run and builds test files.
/// </summary>
internal static class TestSupport
{
    public static string DataRoot { get; private set; } = string.Empty;

    /// <summary>
    /// Runs once before any test, so every test sees the same root.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataRoot()
    {
        DataRoot = Directory.CreateTempSubdirectory("velvolio-data-").FullName;
        Environment.SetEnvironmentVariable("VELVOLIO_DATA_ROOT", DataRoot);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Errors are swallowed so a file held open cannot make shutdown throw; the folder then
            // stays behind.
            try { Directory.Delete(DataRoot, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }

    public static string NewDirectory() => Directory.CreateDirectory(Path.Combine(DataRoot, "test-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string WriteFile(string root, string relativePath, string content = "data")
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public static string WriteZip(string root, string relativePath, params (string Name, string Content)[] entries)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            // Each writer is disposed at the end of its iteration, which closes its entry before
            // the next one is created, as Create mode requires.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }

        return path;
    }

    public static FolioSpaceGame Game(
        string id, string platform, string fileName, string? romSetName = null, string? inputProfile = null, string title = "Test Game")
        => new(id, title, platform, romSetName, Path.GetExtension(fileName).TrimStart('.'), fileName, 4, null, null, inputProfile,
            null, $"/manifests/{id}", $"/files/{id}");

    /// <summary>
    /// "roms/pac.zip" gives content root "roms".
    /// </summary>
    public static CachedGameContent Content(string gameId, string entryPath, params string[] dependencies)
        => new(gameId, Path.GetDirectoryName(entryPath)!, entryPath, entryPath, dependencies);
}
