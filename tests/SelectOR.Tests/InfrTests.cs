using System.Reflection;
using System.Text.Json;
using SelectOR.Backend;
using static SelectOR.Tests.RoadBookTests;

namespace SelectOR.Tests;

/// <summary>Speeding over the trip plan's limits while driving: the infraction kept by the backend stand-in
/// (signed in as a plain user) and its window.</summary>
[Collection("Supa")]
public sealed class InfrTests : IDisposable
{
    readonly BackendServer _server;
    readonly string _store = Path.Combine(Path.GetTempPath(), "infr-" + Guid.NewGuid().ToString("N") + ".json");
    readonly MainMenuForm _f;
    readonly SynchronizationContext _ctx = SynchronizationContext.Current;

    public InfrTests()
    {
        int port = TestData.FreePort();
        _server = new BackendServer(port, _store, new List<Account> { new Account { id = "22222222-0000-0000-0000-000000000002", username = "maquinista", password = "b" } }).Start();
        Assert.Null(Task.Run(() => Supa.SignInAsync(new AppPrefs { BackendUrl = $"http://127.0.0.1:{port}", User = "maquinista", Password = "b" })).Result);
        _f = Planning();
        // the backend's replies go on on the pool: Mono's WinForms context would wait for this (blocked) thread
        SynchronizationContext.SetSynchronizationContext(null);
        Pick(_f, At(5, 100)); Pick(_f, At(6, 300));
    }

    public void Dispose() { SynchronizationContext.SetSynchronizationContext(_ctx); _f.Dispose(); _server.Dispose(); try { File.Delete(_store); } catch { } }

    /// <summary>The user's infractions on the test route, once there are n.</summary>
    static List<JsonElement> Rows(int n, Func<JsonElement, bool> ok = null)
    {
        for (int i = 0; ; i++)
        {
            var (json, err) = Task.Run(() => Supa.RpcAsync("infractions_list", new { p_route = RouteIds.IdOf(RouteDataTests.Route) })).Result;
            Assert.Null(err);
            using var doc = JsonDocument.Parse(json);
            var rows = doc.RootElement.EnumerateArray().Select(r => r.Clone()).ToList();
            if (rows.Count >= n && rows.All(ok ?? (r => true)) || i == 50) return rows;
            Thread.Sleep(100);
        }
    }

    static int RedPixels(Form w)
    {
        using var bmp = new Bitmap(w.ClientSize.Width, w.ClientSize.Height);
        using (var g = Graphics.FromImage(bmp))
            typeof(Control).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, new object[] { new PaintEventArgs(g, w.ClientRectangle) });
        int n = 0;
        for (int x = 0; x < bmp.Width; x += 2) for (int y = 0; y < bmp.Height; y += 2) if (bmp.GetPixel(x, y).ToArgb() == Theme.Red.ToArgb()) n++;
        return n;
    }

    [Fact]
    public void GoingOverThePlansLimitKeepsOneInfractionPerExcursion()
    {
        // the own train from 100 m on the trunk to the plan's end, 300 m on the main line (60 km/h from its
        // 100 m on), at 90 km/h over the last point's 30 m too and past it, then back over the last leg at
        // 90 km/h to before the post; no limit is known before the post
        var fix = typeof(MainMenuForm).GetField("OwnFix", BindingFlags.NonPublic | BindingFlags.Instance);
        var map = Get<RouteLiveMap>(_f, "_map");
        void Fix((double Lat, double Lon) p, double kmh)
        {
            typeof(MainMenuForm).GetField("_own", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_f, ((double, double, double, double, DateTime)?)(p.Lat, p.Lon, 0d, kmh, DateTime.UtcNow));
            Get<DriveTrail>(_f, "_trail").Add(p.Lat, p.Lon);
            ((Action)fix.GetValue(_f))();
        }
        var run = Enumerable.Range(2, 7).Select(i => At(5, i * 50)).Concat(new[] { 50, 100, 150, 200, 250, 280, 290, 300, 350, 250, 150, 50 }.Select(m => At(6, m)));
        foreach (var p in run)
        {
            if (p == At(6, 350)) Assert.True(SpinWait.SpinUntil(() => map.Status.Contains("Infracción"), 5000));   // saved at the end point
            Fix(p, 90);
        }
        Assert.Equal(2, Get<RoadBook>(_f, "_plan").ReachedPoints);
        var r = Assert.Single(Rows(2));   // the pass back after the plan's end is not fined
        Assert.Equal((60.0, 90.0, 400.0, 600.0), (r.GetProperty("limit").GetDouble(), r.GetProperty("kmh").GetDouble(), Math.Round(r.GetProperty("d0").GetDouble()), Math.Round(r.GetProperty("d1").GetDouble())));
        Assert.Equal(15, MainMenuForm.DecodePolyline(r.GetProperty("trail").GetString()).Count);
        // past the plan's end: no limits ahead, and the infraction still said with the plan's line
        Assert.Equal("Plan de viaje: 600 m · sin límites por delante · Infracción: 90 km/h con límite de 60 km/h", map.Status);
        // the next drive starts on the plan again, with no infraction of this one
        Get<DriveTrail>(_f, "_trail").Clear();
        Fix(At(5, 100), 40);
        Assert.Equal("Plan de viaje: 600 m · límites: 60 km/h a 400 m", map.Status);
    }

    [Fact]
    public void InfractionWindowPaintsTheRecordAndKeepsItsCompactMap()
    {
        var trail = Enumerable.Range(0, 9).Select(i => At(5, i * 50)).Concat(Enumerable.Range(1, 12).Select(i => At(6, i * 50)));
        Call(_f, "SaveInfraction", new InfrPlace { Trail = MainMenuForm.EncodePolyline(trail), D0 = 304, D1 = 600, LimitKmh = 30, MaxKmh = 72 });
        using var w = (Form)Call(_f, "OpenInfraction", Assert.Single(Rows(1)), G, RouteDataTests.Route);   // InfrMap.Build on the route
        Assert.Empty(w.Controls);
        Assert.True(RedPixels(w) > 20);
        var kept = Assert.Single(Rows(1, x => x.TryGetProperty("map", out _)));
        Assert.Equal(1000, InfrMap.FromCompact(kept.GetProperty("map").GetRawText(), 72).Len);
        using var again = (Form)Call(_f, "OpenInfraction", kept, null, null);   // FromCompact, no route needed
        Assert.True(RedPixels(again) > 20);
        using var doc = JsonDocument.Parse("{\"id\":9,\"trail\":\"\",\"kmh\":72,\"limit\":30,\"d0\":0,\"d1\":0}");
        using var bad = (Form)Call(_f, "OpenInfraction", doc.RootElement, G, RouteDataTests.Route);
        Assert.Equal("El tramo guardado no se entiende.", Assert.Single(bad.Controls.OfType<Label>()).Text);
    }
}
