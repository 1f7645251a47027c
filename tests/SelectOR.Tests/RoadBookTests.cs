using System.Text.Json;

namespace SelectOR.Tests;

/// <summary>RoadBook on the test route's Y (trunk 5 → junction 2 → main 6 | branch 7), InfrMap and LiveSmoother.</summary>
public class RoadBookTests
{
    static readonly RouteGraph G = RouteGraph.Load(RouteDataTests.Route);
    static (double Lat, double Lon) At(int vec, double off)
    {
        var (x, y) = G.PointAt(Array.FindIndex(G.Edges, e => e.Vec == vec), off);
        return G.Unproj(x, y);
    }
    static RoadBook Book(params (double Lat, double Lon)[] pts)
    {
        var b = new RoadBook(); b.Reset(RouteDataTests.Route); b.Graph = G;
        foreach (var p in pts) Assert.True(b.AddPoint(p.Lat, p.Lon, 10));
        b.Replan();
        return b;
    }

    [Fact]
    public void PlansThroughTheJunctionWithTheLimitAhead()
    {
        var b = Book(At(5, 100), At(6, 300));
        Assert.True(b.HasPlan);
        Assert.Equal(600, b.TotalLen, 0);
        Assert.Equal((400.0, 60.0), b.LimitsAhead.Select(l => (Math.Round(l.d), l.kmh)).Single());
        var (lat, lon) = b.LatLonAt(300);
        Assert.Equal(At(5, 400), (Math.Round(lat, 7), Math.Round(lon, 7)), new Near());
    }

    [Fact]
    public void NoPlanFromOneBranchToTheOtherAndNoLimitAgainstItsDirection()
    {
        Assert.False(Book(At(6, 300), At(7, 100)).HasPlan);
        var back = Book(At(6, 300), At(5, 100));
        Assert.Equal(600, back.TotalLen, 0);
        Assert.Empty(back.LimitsAhead);
    }

    class Near : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 1e-6 && Math.Abs(a.Item2 - b.Item2) < 1e-6;
        public int GetHashCode((double, double) a) => 0;
    }

    static string Encode(IEnumerable<(double Lat, double Lon)> pts)
    {
        var sb = new System.Text.StringBuilder(); int pla = 0, plo = 0;
        void V(int v) { v = v < 0 ? ~(v << 1) : v << 1; while (v >= 0x20) { sb.Append((char)((0x20 | (v & 0x1f)) + 63)); v >>= 5; } sb.Append((char)(v + 63)); }
        foreach (var (la, lo) in pts) { int a = (int)Math.Round(la * 1e5), o = (int)Math.Round(lo * 1e5); V(a - pla); V(o - plo); pla = a; plo = o; }
        return sb.ToString();
    }

    [Fact]
    public void InfrMapOfATrailRoundTripsThroughCompactJson()
    {
        var trail = Enumerable.Range(0, 9).Select(i => At(5, i * 50)).Concat(Enumerable.Range(1, 12).Select(i => At(6, i * 50)));
        var (m, err) = InfrMap.Build(G, RouteDataTests.Route, new InfrPlace { Trail = Encode(trail), D0 = 304, D1 = 600, LimitKmh = 30, MaxKmh = 72 });
        Assert.Null(err);
        Assert.Equal((1000.0, 304.0, 600.0, 30.0, true), (Math.Round(m.Len), Math.Round(m.DInf), Math.Round(m.DEnd), m.InitKmh, m.InitFromMonitor));
        Assert.Equal(500, m.Limits.Single().d, 0);
        var r = InfrMap.FromCompact(JsonSerializer.Serialize(m.ToCompact()), 72);
        Assert.Equal((1000.0, 304.0, 600.0, 30.0, true, 72.0), (r.Len, r.DInf, r.DEnd, r.InitKmh, r.InitFromMonitor, r.TrainKmh));
        Assert.Equal((500.0, 60.0), r.Limits.Single());
        Assert.Equal(m.Context.Count, r.Context.Count);
        Assert.Equal(60, r.LimitAt(700));
    }

    [Fact]
    public void LiveSmootherDrawsARowBetweenItsTwoReports()
    {
        var s = new LiveSmoother();
        LiveRow Row(double lat, double age) => new LiveRow { Id = "7", Name = "Ana López", Lat = lat, Lon = -3.7, SpeedKmh = 80, AgeS = age };
        s.Update(new List<LiveRow> { Row(40.0, 10) });
        s.Update(new List<LiveRow> { Row(40.01, 0) });
        var m = s.Current(null).Single();
        Assert.InRange(m.Lat, 40.0024, 40.003);   // 7.5 s atrás: un cuarto del camino (40.0025)
        Assert.Equal(("Ana", LiveMates.Palette[0], false), (m.Short, m.Color, m.HasHeading));
    }
}
