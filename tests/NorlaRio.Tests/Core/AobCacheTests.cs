using System;
using System.IO;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Memory.Scanners;

namespace NorlaRio.Tests.Core;

public sealed class AobCacheTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "norlario-aob-" + Guid.NewGuid().ToString("N"));
    private readonly byte[] _image = new byte[0x100];
    private readonly ScanRegion _region;

    public AobCacheTests()
    {
        _region = ScanRegion.FromMemory(_image, 0x140000000);
        MultiPatternScannerTests.Place(_image, 0x20, 0xDE, 0xAD, 0xBE, 0xEF);
    }

    // The directory does not exist yet: saving creates it.
    private string CachePath => Path.Combine(_directory, "sub", "aob.json");

    [Fact]
    public void FindFirst_ScansOnceAndLaterCallsAreServedFromTheFile()
    {
        var pattern = CompiledPattern.Parse("DE AD BE EF");

        Assert.Equal(0x20, MultiPatternScanner.FindFirst(_region, pattern, new AobCacheOptions(CachePath)));
        Assert.Equal(0x20, JsonAobCacheStore.Instance.Load(CachePath)!.Entries["DE AD BE EF"]);

        // The bytes move; new options on the same file still answer with the recorded offset.
        Array.Clear(_image);
        MultiPatternScannerTests.Place(_image, 0x60, 0xDE, 0xAD, 0xBE, 0xEF);
        Assert.Equal(0x20, MultiPatternScanner.FindFirst(_region, pattern, new AobCacheOptions(CachePath)));
    }

    [Fact]
    public void FindAll_ScansOnlyPatternsTheFileLacksAndRecordsMissesAsHits()
    {
        MultiPatternScanner.FindFirst(_region, CompiledPattern.Parse("DE AD BE EF"), new AobCacheOptions(CachePath));
        Array.Clear(_image);
        MultiPatternScannerTests.Place(_image, 0x60, 0xDE, 0xAD, 0xBE, 0xEF);
        CompiledPattern[] patterns = [CompiledPattern.Parse("DE AD BE EF"), CompiledPattern.Parse("DE AD ?? EF"), CompiledPattern.Parse("C0 FF EE")];
        var results = new long[3];

        // Cached, scanned (the bytes as they stand now), missing.
        MultiPatternScanner.FindAll(_region, patterns, results, new AobCacheOptions(CachePath));
        Assert.Equal([0x20, 0x60, -1], results);

        // A cached -1 is a hit too: the pattern placed now is not scanned for.
        MultiPatternScannerTests.Place(_image, 0x80, 0xC0, 0xFF, 0xEE);
        MultiPatternScanner.FindAll(_region, patterns, results, new AobCacheOptions(CachePath));
        Assert.Equal([0x20, 0x60, -1], results);
        Assert.Equal(3, JsonAobCacheStore.Instance.Load(CachePath)!.Entries.Count);
    }

    [Fact]
    public void FindFirst_ScansWhenTheFileIsUnreadableAndRewritesIt()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        File.WriteAllText(CachePath, "{ not json");

        Assert.Equal(0x20, MultiPatternScanner.FindFirst(_region, CompiledPattern.Parse("DE AD BE EF"), new AobCacheOptions(CachePath)));
        Assert.Equal(0x20, JsonAobCacheStore.Instance.Load(CachePath)!.Entries["DE AD BE EF"]);
    }

    public void Dispose()
    {
        _region.Dispose();
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }
}
