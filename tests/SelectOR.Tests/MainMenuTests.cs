namespace SelectOR.Tests;

public class MainMenuTests
{
    [Fact]
    public void TheRouteListIsFilledFromTheContentFolder()
    {
        using var f = new MainMenuForm(new AppPrefs { ContentDir = TestData.Content });
        Assert.Contains(f.Routes, r => Directory.GetFiles(Path.Combine(TestData.Content, "ROUTES", r), "*.trk").Length == 1);
        Assert.Null(f.RouteDir);
    }
}
