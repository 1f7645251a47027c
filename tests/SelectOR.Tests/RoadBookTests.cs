/*
 * Checks trip planning on the test route's Y junction with a RoadBook fed map points, and the same
 * plan made by clicks on the main window's map. It then checks an InfrMap built from an encoded
 * trail and its compact JSON round trip, and how LiveSmoother places a row between two reports. At
 * turns a track offset into lat/lon, so every test places its points by edge and metre.
 */
using System.Reflection;
using System.Text.Json;

namespace SelectOR.Tests;

/// <summary>RoadBook on the test route's Y (trunk 5 → junction 2 → main 6 | branch 7), the trip plan on the main window's map, InfrMap and LiveSmoother.</summary>
public class RoadBookTests
{
    internal static readonly RouteGraph G = RouteGraph.Load(RouteDataTests.Route);
    /// <summary>
    /// Finds the edge by its Vec and unprojects the point at that offset on it; an unknown vec
    /// gives index -1.
    /// </summary>
    internal static (double Lat, double Lon) At(int vec, double off)
    {
        var (x, y) = G.PointAt(Array.FindIndex(G.Edges, e => e.Vec == vec), off);
        return G.Unproj(x, y);
    }
    static RoadBook Book(params (double Lat, double Lon)[] pts)
    {
        // Reset runs before Graph is set, and each point must snap within 10 to be accepted before
        // Replan.
        var b = new RoadBook(); b.Reset(RouteDataTests.Route); b.Graph = G;
        foreach (var p in pts) Assert.True(b.AddPoint(p.Lat, p.Lon, 10));
        b.Replan();
        return b;
    }

    [Fact]
    public void PlansThroughTheJunctionWithTheLimitAhead()
    {
        // 100 on edge 5 to 300 on edge 6 is (400 - 100) + 300 = 600, and the 60 km/h limit at
        // offset 100 on edge 6 lies 300 + 100 = 400 ahead.
        var b = Book(At(5, 100), At(6, 300));
        Assert.True(b.HasPlan);
        Assert.Equal(600, b.TotalLen, 0);
        Assert.Equal((400.0, 60.0), b.LimitsAhead.Select(l => (Math.Round(l.d), l.kmh)).Single());
        // 300 along the plan from offset 100 on edge 5 lands at 400, the end of edge 5.
        var (lat, lon) = b.LatLonAt(300);
        Assert.Equal(At(5, 400), (Math.Round(lat, 7), Math.Round(lon, 7)), new Near());
    }

    internal static object Call(MainMenuForm f, string name, params object[] a) => typeof(MainMenuForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, a);
    internal static T Get<T>(MainMenuForm f, string name) => (T)typeof(MainMenuForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    /// <summary>The main window on the test route with "Plan de viaje" on (the route read first, so that nothing waits).</summary>
    internal static MainMenuForm Planning()
    {
        var f = new MainMenuForm(new AppPrefs { ContentDir = TestData.Content });
        // Selecting the first route starts its load, and awaiting Loaded means later plan clicks
        // find the route ready.
        Get<ListBox>(f, "_routes").SelectedIndex = 0;
        ((Task)Call(f, "Loaded")).Wait();
        Call(f, "TogglePlan");
        return f;
    }
    /// <summary>
    /// A left click at lat/lon with an empty screen point.
    /// </summary>
    internal static void Pick(MainMenuForm f, (double Lat, double Lon) p) => Call(f, "PlanClick", p.Lat, p.Lon, MouseButtons.Left, Point.Empty);

    [Fact]
    public void PlanFromPicksOnTheMainMapShowsItsLengthAndLimitsAhead()
    {
        using var f = Planning();
        var map = Get<RouteLiveMap>(f, "_map");
        Pick(f, At(5, 100));
        Assert.Equal("Plan de viaje: pulsa en la vía para poner sus puntos (dos por lo menos).", map.Status);
        Pick(f, At(6, 300));
        Assert.Equal("Plan de viaje: 600 m · límites: 60 km/h a 400 m", map.Status);
        Pick(f, At(7, 100));   // from the main line to the branch: no way without reversing
        Assert.Equal("Plan de viaje: no hay camino por las vías entre sus puntos.", map.Status);
    }

    [Fact]
    public void NoPlanFromOneBranchToTheOtherAndNoLimitAgainstItsDirection()
    {
        // Edges 6 and 7 are the two exits of the same junction, so no plan joins them.
        Assert.False(Book(At(6, 300), At(7, 100)).HasPlan);
        var back = Book(At(6, 300), At(5, 100));
        Assert.Equal(600, back.TotalLen, 0);
        // The limit on edge 6 applies only in direction 1, so the reversed trip sees none.
        Assert.Empty(back.LimitsAhead);
    }

    class Near : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 1e-6 && Math.Abs(a.Item2 - b.Item2) < 1e-6;
        /// <summary>
        /// A constant hash leaves every comparison to Equals, with its 1e-6 tolerance on both
        /// values.
        /// </summary>
        public int GetHashCode((double, double) a) => 0;
    }

    [Fact]
    public void InfrMapOfATrailRoundTripsThroughCompactJson()
    {
        // Nine points at 0..400 on edge 5, then twelve at 50..600 on edge 6.
        var trail = Enumerable.Range(0, 9).Select(i => At(5, i * 50)).Concat(Enumerable.Range(1, 12).Select(i => At(6, i * 50)));
        var (m, err) = InfrMap.Build(G, RouteDataTests.Route, new InfrPlace { Trail = MainMenuForm.EncodePolyline(trail), D0 = 304, D1 = 600, LimitKmh = 30, MaxKmh = 72 });
        Assert.Null(err);
        // Length 400 + 600 = 1000; D0 and D1 are kept, and LimitKmh 30 becomes the monitor-given
        // starting speed.
        Assert.Equal((1000.0, 304.0, 600.0, 30.0, true), (Math.Round(m.Len), Math.Round(m.DInf), Math.Round(m.DEnd), m.InitKmh, m.InitFromMonitor));
        // The 60 km/h limit at offset 100 on edge 6 sits 400 + 100 = 500 along the trail.
        Assert.Equal(500, m.Limits.Single().d, 0);
        var r = InfrMap.FromCompact(JsonSerializer.Serialize(m.ToCompact()), 72);
        Assert.Equal((1000.0, 304.0, 600.0, 30.0, true, 72.0), (r.Len, r.DInf, r.DEnd, r.InitKmh, r.InitFromMonitor, r.TrainKmh));
        Assert.Equal((500.0, 60.0), r.Limits.Single());
        Assert.Equal(m.Context.Count, r.Context.Count);
        // At 700, beyond the limit at 500, the limit is 60.
        Assert.Equal(60, r.LimitAt(700));
    }

    [Fact]
    public void LiveSmootherDrawsARowBetweenItsTwoReports()
    {
        var s = new LiveSmoother();
        LiveRow Row(double lat, double age) => new LiveRow { Id = "7", Name = "Ana López", Lat = lat, Lon = -3.7, SpeedKmh = 80, AgeS = age };
        // A report 10 s old at 40.0, then a fresh one at 40.01.
        s.Update(new List<LiveRow> { Row(40.0, 10) });
        s.Update(new List<LiveRow> { Row(40.01, 0) });
        var m = s.Current(null).Single();
        Assert.InRange(m.Lat, 40.0024, 40.003);   // 7.5 s atrás: un cuarto del camino (40.0025)
        // Short keeps the first word of the name, and the first row takes the first palette color.
        Assert.Equal(("Ana", LiveMates.Palette[0], false), (m.Short, m.Color, m.HasHeading));
    }
}
