namespace SelectOR.Tests;

public class I18nTests
{
    [Fact]
    public void SpanishTextComesBackAsItIs()
    {
        I18n.Lang = "es";
        Assert.Equal("Conducir", I18n.T("Conducir"));
    }
}
