/*
 * Checks what MainMenuForm reads from the test content folder: the single route, the one train
 * with its two vehicle folders, and the map data MapOf builds from a loaded RouteGraph.
 */
namespace SelectOR.Tests;

public class MainMenuTests
{
    static string Route => Path.Combine(TestData.Content, "ROUTES", "TESTRUTA");

    [Fact]
    public void TheRouteListIsFilledFromTheContentFolder()
    {
        using var f = new MainMenuForm(new AppPrefs { ContentDir = TestData.Content });
        Assert.Equal(new[] { "TESTRUTA" }, f.Routes);
        // No route has been selected yet, so RouteDir stays null.
        Assert.Null(f.RouteDir);
    }

    [Fact]
    public void TheRouteMapHoldsEveryTrackAndTheStations()
    {
        var g = RouteGraph.Load(Route);
        var d = MainMenuForm.MapOf(g);
        // MapOf yields one X entry per graph edge.
        Assert.Equal(g.Edges.Length, d.X.Length);
        Assert.Equal(new[] { "Alameda", "Bosque" }, d.StName.OrderBy(n => n));
        Assert.True(LiveMates.Haversine(d.StLat[0], d.StLon[0], d.StLat[1], d.StLon[1]) > 100);
    }

    [Fact]
    public void TrainsListTheFoldersOfTheirVehicles()
    {
        using var f = new MainMenuForm(new AppPrefs { ContentDir = TestData.Content });
        var t = Assert.Single(f.Trains());
        Assert.Equal("Regional", t.Name);
        Assert.Equal(new[] { "TESTLOCO", "TESTTREN" }, t.Folders.Select(Path.GetFileName));
    }
}
