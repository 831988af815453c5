using NorlaRio.Core.Memory.Scanners;

namespace NorlaRio.Tests.Core;

public class PatternScannerTests
{
    // 48 8B 05 at 0, 48 89 05 at 8, C3 at 7, AA last.
    private static readonly byte[] Code = [0x48, 0x8B, 0x05, 0x10, 0x20, 0x30, 0x40, 0xC3, 0x48, 0x89, 0x05, 0xAA];

    [Fact]
    public void FindPattern_FindsCodeByMaskAndByPatternString()
    {
        Assert.Equal(8, PatternScanner.FindPattern(Code, [0x48, 0x00, 0x05, 0xAA], "x?xx"));
        Assert.Equal(8, PatternScanner.FindPattern(Code, "48 ?? 05 AA"));
    }

    [Theory]
    [InlineData("48 8B 05", 0)]
    [InlineData("C3 ? 89", 7)]           // single '?' wildcard
    [InlineData("89 ZZ 05", 9)]          // a token that is no byte is dropped and the rest closes up
    [InlineData("89 100 05", 9)]         // so is a value above FF
    [InlineData("48\t8B 05", 2)]         // a tab does not separate: "48\t8B" is dropped
    [InlineData("?? ??", 0)]             // all wildcards match at 0
    [InlineData("ZZ", -1)]               // no byte parsed
    [InlineData("C3 49", -1)]            // no match
    [InlineData("AA 00", -1)]            // would run past the end
    public void FindPattern_PatternStringRules(string pattern, long expected)
    {
        Assert.Equal(expected, PatternScanner.FindPattern(Code, pattern));
    }

    [Fact]
    public void FindPattern_MaskRules()
    {
        // A partial match restarts one byte after the window start, not after the mismatch.
        Assert.Equal(1, PatternScanner.FindPattern([0xAA, 0xAA, 0xAA, 0xBB], [0xAA, 0xAA, 0xBB], "xxx"));
        // A mask of another length, or a pattern longer than the span, gives -1.
        Assert.Equal(-1, PatternScanner.FindPattern(Code, [0x48, 0x8B], "x"));
        Assert.Equal(-1, PatternScanner.FindPattern([0x48], [0x48, 0x8B], "xx"));
    }
}
