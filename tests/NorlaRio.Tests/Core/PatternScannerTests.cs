namespace NorlaRio.Tests.Core;

public class PlaceholderTests
{
    [Fact]
    public void Builds() => Assert.True(true);
}
