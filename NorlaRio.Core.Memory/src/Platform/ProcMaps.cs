using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NorlaRio.Core.Memory;

namespace NorlaRio.Core.Platform;

/// <summary>
/// Reads the mapping table of the current process from /proc/self/maps.
/// </summary>
public static class ProcMaps
{
    private const string MapsPath = "/proc/self/maps";

    public readonly record struct Mapping(ulong Start, ulong End, MemoryProtection Protection);

    public static bool IsAvailable => !PlatformInfo.IsWindows && File.Exists(MapsPath);

    /// <summary>
    /// The kernel lists mappings in ascending address order. A line reads
    /// "start-end perms offset dev inode path", e.g. "7f00-7f10 r-xp ...".
    /// </summary>
    public static IReadOnlyList<Mapping> Read()
    {
        var mappings = new List<Mapping>();
        foreach (var line in File.ReadLines(MapsPath))
        {
            var fields = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 2)
                continue;

            var range = fields[0].Split('-');
            var perms = fields[1];
            var protection = MemoryProtection.NoAccess;
            if (perms[0] == 'r')
                protection |= MemoryProtection.Read;
            if (perms[1] == 'w')
                protection |= MemoryProtection.Write;
            if (perms[2] == 'x')
                protection |= MemoryProtection.Execute;

            mappings.Add(new Mapping(
                ulong.Parse(range[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                ulong.Parse(range[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                protection));
        }

        return mappings;
    }
}
