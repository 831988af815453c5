using System;

namespace NorlaRio.Core.Memory.Scanners;

/// <summary>
/// Configures persistent caching for AOB offsets found by <see cref="MultiPatternScanner"/>.
/// </summary>
public sealed record AobCacheOptions
{
    /// <summary>
    /// Initializes options with the default JSON cache store.
    /// </summary>
    public AobCacheOptions(string filePath)
    {
        // Relative paths are accepted; only null, empty or whitespace input is rejected.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("The AOB cache file path cannot be empty.", nameof(filePath));

        // Resolved once against the current directory, so later directory changes do not move the
        // cache.
        FilePath = System.IO.Path.GetFullPath(filePath);
    }

    /// <summary>
    /// Gets the full path to the cache file.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Gets the storage implementation used by this cache client.
    /// </summary>
    public IAobCacheStore Store { get; init; } = JsonAobCacheStore.Instance;
}
