using System;

namespace NorlaRio.Core.Platform;

/// <summary>
/// Facts about the host operating system that the memory and code-generation paths depend on.
/// </summary>
public static class PlatformInfo
{
    public static bool IsWindows { get; } = OperatingSystem.IsWindows();

    /// <summary>The OS page size; protection changes are rounded to it.</summary>
    public static int PageSize { get; } = Environment.SystemPageSize;

    /// <summary>Bytes below rsp that leaf code may use: none on Windows, 128 on System V x64.</summary>
    public static int RedZoneSize { get; } = IsWindows ? 0 : 128;
}
