/*
 * Builds RoomMapGeo from the test route and checks that it finds the junction at node 2 under its
 * world key, both signals with their edge, offset, facing and object number, two-state heads, and
 * the one level crossing at offset 150.
 */
namespace SelectOR.Tests;

public class RoomMapGeoTests
{
    [Fact]
    public void BuildFindsTheSwitchesSignalsAndLevelCrossing()
    {
        var g = RouteGraph.Load(RouteDataTests.Route);
        var geo = RoomMapGeo.Build(g, RouteDataTests.Route);
        Assert.Equal(2, geo.ById[(-6376, 14345, 7)].Node);
        Assert.Equal(0, geo.OrderOf[2]);
        Assert.True(geo.CanControl, geo.SignalNote);   // signal objects from the simulator's signalling (stand-in)
        // The rounded cosine of each heading gives +1 or -1, so the two signals face opposite
        // ways.
        Assert.Equal(new[] { (5, 380.0, 1.0, 0), (6, 50.0, -1.0, 1) }, geo.Signals.Select(s => (g.Edges[s.Edge].Vec, Math.Round(s.Off), Math.Round(Math.Cos(s.Hdg)), s.Obj)).OrderBy(s => s.Vec));
        Assert.All(geo.Heads, h => Assert.True(h.Normal && h.Look.States.Length == 2));
        Assert.Equal(150, geo.LevelCrossings.Single().Off, 0);
    }
}
