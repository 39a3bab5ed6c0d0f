/*
 * Tests for L: game codes map to launcher languages, and L.T formats its arguments into texts.
 */
namespace AAEmuLauncher.Tests;

public class LTests
{
    [Fact]
    public void GameCodesPickTheLauncherLanguage()
    {
        Assert.Equal("uk", L.FromGameCode("de"));
        Assert.Equal("en", L.FromGameCode("en_us"));
        Assert.Equal("zh", L.FromGameCode("zh_cn"));
        Assert.Equal("ru", L.FromGameCode("fr"));
    }

    [Fact]
    public void TextsTakeTheirArguments() =>
        Assert.Equal("В игре: 42", L.T("InGame", 42));
}
