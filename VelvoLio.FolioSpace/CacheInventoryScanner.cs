/*
 * Builds an inventory of the cache root. Each immediate subfolder that holds a cache index adds
 * one entry with its game id, service scope, title, folder, file count and byte total. The list is
 * written as JSON into the root, or the inventory file is removed when no folder qualifies.
 */
using System.Text.Json;

namespace VelvoLio.FolioSpace;

public sealed record CacheInventoryPaths(string CacheRoot, string InventoryPath);

public sealed record CacheInventoryEntry(string GameId, string? ServiceScope, string? Title, string Directory, int FileCount, long Bytes);

/// <summary>
/// Finds the cached games under a cache root and writes an inventory of them beside them.
/// </summary>
public static class CacheInventoryScanner
{
    private const string InventoryFileName = ".velvolio-inventory.json";

    public static CacheInventoryPaths Scan(string cacheRoot)
    {
        // Relative paths are rejected, so the inventory never depends on the current directory.
        if (string.IsNullOrWhiteSpace(cacheRoot) || !Path.IsPathFullyQualified(cacheRoot))
            throw new ArgumentException($"'{cacheRoot}' is not a full folder path.", nameof(cacheRoot));

        var root = Path.GetFullPath(cacheRoot);
        var inventoryPath = Path.Combine(root, InventoryFileName);
        var entries = new List<CacheInventoryEntry>();
        // A missing root is not created, and no inventory is written for it.
        if (!Directory.Exists(root))
            return new CacheInventoryPaths(string.Empty, inventoryPath);
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            var indexPath = Path.Combine(directory, GameContentCache.IndexFileName);
            // Folders without an index at their top level, such as the staging folder, are
            // skipped.
            if (!File.Exists(indexPath)) continue;
            var index = JsonSerializer.Deserialize<CacheIndex>(File.ReadAllText(indexPath), GameContentCache.IndexJson)
                ?? throw new JsonException($"The cache index {indexPath} is empty.");
            // Bytes sums the indexed lengths, so files of 100 and 250 bytes give 350.
            entries.Add(new CacheInventoryEntry(index.GameId, index.ServiceScope, index.Game?.Title, directory,
                index.Files.Count, index.Files.Sum(file => file.Length)));
        }

        // File.Delete ignores a missing file, and an empty CacheRoot tells the caller that nothing
        // was inventoried.
        if (entries.Count == 0)
        {
            File.Delete(inventoryPath);
            return new CacheInventoryPaths(string.Empty, inventoryPath);
        }

        File.WriteAllText(inventoryPath, JsonSerializer.Serialize(entries, GameContentCache.IndexJson));
        return new CacheInventoryPaths(root, inventoryPath);
    }
}
