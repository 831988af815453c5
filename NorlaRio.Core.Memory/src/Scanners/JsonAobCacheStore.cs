/*
 * Persists AOB cache documents as camel-case JSON through one shared instance, accepting comments
 * and trailing commas on read. Load returns null for a missing file so the caller starts fresh.
 * Save writes a uniquely named temporary file beside the target and then swaps it in, so the
 * target is replaced only by a fully written file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace NorlaRio.Core.Memory.Scanners;

/// <summary>
/// Stores AOB cache documents as JSON.
/// </summary>
public sealed class JsonAobCacheStore : IAobCacheStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        WriteIndented = false
    };

    private JsonAobCacheStore()
    {
    }

    /// <summary>
    /// Gets the immutable JSON store instance.
    /// </summary>
    public static JsonAobCacheStore Instance { get; } = new();

    public AobCacheDocument? Load(string filePath)
    {
        if (!File.Exists(filePath))
            return null;

        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return JsonSerializer.Deserialize<AobCacheDocument>(stream, SerializerOptions);
    }

    public void Save(string filePath, AobCacheDocument document)
    {
        if (document is null)
            throw new ArgumentNullException(nameof(document));

        var fullPath = Path.GetFullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        // The GUID suffix keeps concurrent saves from sharing a temporary name, and CreateNew
        // fails rather than overwrite one.
        var temporaryPath = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, document, SerializerOptions);
                stream.Flush();
            }

            // File.Replace needs an existing destination, so the first save moves the file into
            // place instead.
            if (File.Exists(fullPath))
                File.Replace(temporaryPath, fullPath, null);
            else
                File.Move(temporaryPath, fullPath);
        }
        finally
        {
            // A temporary file remains here only when writing or swapping failed.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }
}
