/*
 * Checks the test route's track data: the junction, edges, platforms, limits and dead ends of the
 * graph, snapping of a point to the nearest track within a distance, the lat/lon to world round
 * trip, the error message of a broken track file, and the lamp scan.
 */
using Orts.Formats.Msts;

namespace SelectOR.Tests;

public class RouteDataTests
{
    /// <summary>
    /// The route is read from the data folder copied beside the test binaries.
    /// </summary>
    internal static readonly string Route = Path.Combine(AppContext.BaseDirectory, "data", "Content", "ROUTES", "TESTRUTA");
    static readonly RouteGraph G = RouteGraph.Load(Route);
    static int EdgeOf(int vec) => Array.FindIndex(G.Edges, e => e.Vec == vec);

    [Fact]
    public void GraphOfTheTestRoute()
    {
        Assert.Equal(3, G.Count);
        Assert.True(G.JunctionOf(2, out int order, out int trail, out var key, out var exits));
        // Junction 2 comes first in order, its trailing edge is 5, and it carries its world key.
        Assert.Equal((0, EdgeOf(5), (-6376, 14345, 7)), (order, trail, key));
        Assert.Equal(new[] { EdgeOf(6), EdgeOf(7) }, exits);
        var a = G.Edges[EdgeOf(5)];
        Assert.Equal(400, a.Len, 0);
        Assert.Equal(new[] { (100.0, "Alameda"), (300.0, "Alameda") }, a.Platforms.Select(p => (Math.Round(p.Off), p.Station)));
        // One limit of 60 km/h at offset 100, valid in direction 1.
        Assert.Equal((100.0, 60.0, 1), G.Edges[EdgeOf(6)].LimitDirs.Select(l => (Math.Round(l.Off), l.Kmh, l.Dir)).Single());
        Assert.True(G.IsDeadEnd(3));
    }

    [Fact]
    public void NearestSnapsOnlyWithinTheGivenDistance()
    {
        var (x, y) = G.PointAt(EdgeOf(6), 250);
        // Moving 5 along y from the point at 250 on edge 6 leaves it 5 from the track.
        var (lat, lon) = G.Unproj(x, y + 5);
        Assert.True(G.Nearest(lat, lon, 8, out int e, out double off, out double d));
        Assert.Equal((EdgeOf(6), 250.0, 5.0), (e, Math.Round(off), Math.Round(d)));
        // A limit of 4 is below the distance of 5, so nothing snaps and the edge comes back as -1.
        Assert.False(G.Nearest(lat, lon, 4, out e, out _, out _));
        Assert.Equal(-1, e);
    }

    [Fact]
    public void WorldAndLatLonRoundTrip()
    {
        Assert.True(OrGeo.TryWorld(Route, 40.4168, -3.7038, out double wx, out double wz));
        // Dividing world coordinates by 2048 gives the tile numbers.
        Assert.Equal((-6376, 14345), ((int)Math.Round(wx / 2048), (int)Math.Round(wz / 2048)));
        Assert.True(OrGeo.TryLatLon(wx, wz, out double lat, out double lon));
        Assert.Equal((40.4168, -3.7038), (Math.Round(lat, 6), Math.Round(lon, 6)));
        // al sur, entre los lóbulos de -60° y 20° hay un hueco: fuera del mapa
        Assert.True(OrGeo.TryWorld(Route, -60, -20, out wx, out wz));
        Assert.False(OrGeo.TryLatLon(wx + 200000, wz, out _, out _));
    }

    [Fact]
    public void BrokenStfFileSaysWhereItFails()
    {
        var f = Path.GetTempFileName();
        File.WriteAllText(f, "SIMISA@@@@@@@@@@JINX0T0t______\n\nTrackDB (\n\tTrackNodes ( 1\n");
        var ex = Assert.Throws<STFException>(() => new TrackDatabaseFile(f));
        Assert.EndsWith(":4: falta ')' de TrackNodes", ex.Message);
        File.Delete(f);
    }

    [Fact]
    public void LampScannerLightsTheLampPost()
    {
        var r = LampScanner.Scan(Route);
        // One shape and one lamp, placed twice.
        Assert.Equal((1, 1, 2), (r.Shapes, r.Lamps, r.Placed));
        Assert.Contains("farola.s", r.Text);
    }
}
