using System.Reflection;
using SelectOR.Backend;

namespace SelectOR.Tests;

// data/ViaUnica: la ruta de prueba con un apartadero más corto, para que la línea Alameda – Bosque sea de vía única:
// vía 5 (andén de Alameda) hasta la aguja; recto la vía 6 (andén de Bosque, tope), desviada la 7.
[Collection("Supa")]
public class TimetableTests
{
    static readonly RouteGraph G = RouteGraph.Load(Path.Combine(AppContext.BaseDirectory, "data", "ViaUnica"));
    static IEnumerable<int> Vecs(HorarioSalaForm.RoutePlan p) => p.Parts.Select(x => G.Edges[x.Edge].Vec);

    static HorarioSalaForm.Service Svc(string name, string from, string to, string first) =>
        new() { Name = name, Kind = "media", Origin = from, Destination = to, Consist = "Regional", First = first, Last = first };

    static HorarioCheck.Result Run(int max, params HorarioSalaForm.Service[] s) =>
        HorarioCheck.Run(new HorarioCheck.Input { G = G, Services = s.ToList(), Max = max, ConsistVmax = c => 25 });

    [Fact]
    public void PlanRouteGoesBetweenTheStationsThroughTheViaAndBack()
    {
        var p = HorarioSalaForm.PlanRoute(G, "Alameda", "Bosque", "v=6", "ida");
        Assert.Equal(new[] { 5, 6 }, Vecs(p));
        Assert.Equal(-1, p.TurnAt);
        var v = HorarioSalaForm.PlanRoute(G, "Alameda", "Bosque", "v=6,99", "vuelta");
        Assert.Equal(new[] { 5, 6, 6, 5 }, Vecs(v));
        Assert.Equal(2, v.TurnAt);
        Assert.Equal(2 * p.Length, v.Length, 1);
        Assert.Equal(new[] { 99 }, v.MissingVias);
    }

    [Fact]
    public void ViaThatNeedsAReversalHasNoPathAndCircularHasNoWayBack()
    {
        Assert.Null(HorarioSalaForm.PlanRoute(G, "Alameda", "Bosque", "v=7", "ida"));
        Assert.Equal(-1, HorarioSalaForm.PlanRoute(G, "Alameda", "Bosque", null, "circular").TurnAt);
    }

    [Fact]
    public void TwoServicesMeetingOnTheSingleTrackAreFlagged()
    {
        var r = Run(8, Svc("C1", "Alameda", "Bosque", "08:00"), Svc("C2", "Bosque", "Alameda", "08:00"));
        var i = Assert.Single(r.Issues, x => x.Where.StartsWith("Vía única"));
        Assert.Equal("C1 · C2", i.Service);
        Assert.True(i.ShiftSvc == 1 && i.ShiftMin > 0);
    }

    [Fact]
    public void DeparturesOverTheCapAreDropped()
    {
        var r = Run(1, Svc("C1", "Alameda", "Bosque", "08:00"), Svc("C2", "Alameda", "Bosque", "08:01"));
        Assert.Single(r.Trips, t => t.Dropped && t.Svc == 1);
        Assert.Contains(r.Issues, x => x.Svc == 1 && x.When == "08:01" && x.Sev == 1);
    }

    [Fact]
    public void ServiceSavedByTheEditorComesBackFromTheBackend()
    {
        int port = TestData.FreePort();
        var store = Path.Combine(Path.GetTempPath(), "hor-" + Guid.NewGuid().ToString("N") + ".json");
        using var server = new BackendServer(port, store, new List<Account> { new Account { id = "1", username = "u", password = "p" } }).Start();
        // todo en este hilo, el del formulario: lo que sigue a cada espera vuelve a él, como en la ventana
        var (q, ctx) = (new System.Collections.Concurrent.BlockingCollection<Action>(), SynchronizationContext.Current);
        var loop = new Loop(q);
        SynchronizationContext.SetSynchronizationContext(loop);
        T Pump<T>(T t) where T : Task { while (!t.IsCompleted) if (q.TryTake(out var a, 20)) a(); return t; }
        try
        {
            Assert.Null(Pump(Supa.SignInAsync(new AppPrefs { BackendUrl = $"http://127.0.0.1:{port}", User = "u", Password = "p" })).Result);
            var places = new List<HorarioServicioForm.Place> { new() { Name = "Alameda" }, new() { Name = "Bosque" } };
            using var f = new HorarioServicioForm(null, places, new List<string> { "Regional" }, null, null, Supa.RpcAsync, "TESTRUTA", RouteDataTests.Route);
            T Get<T>(string n) => (T)typeof(HorarioServicioForm).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            Get<RoundedInput>("_name").Box.Text = "R2";
            Get<RoundedInput>("_first").Box.Text = "07:30";
            Get<RoundedInput>("_last").Box.Text = "21:30";
            Get<RoundedInput>("_every").Box.Text = "60";
            SynchronizationContext.SetSynchronizationContext(loop);   // el formulario pone el suyo al crearse
            Pump((Task)typeof(HorarioServicioForm).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null));
            Assert.True(f.SavedId > 0);
            var s = Assert.Single(HorarioSalaForm.Parse(Pump(Supa.RpcAsync("room_ai_services_list", new { p_route = "TESTRUTA" })).Result.Json));
            Assert.Equal((f.SavedId, "R2", "Alameda", "Bosque", "07:30", 60, "todas", "ida"), (s.Id, s.Name, s.Origin, s.Destination, s.First, s.Every, s.Stops, s.Trip));
        }
        finally { SynchronizationContext.SetSynchronizationContext(ctx); File.Delete(store); }
    }

    internal sealed class Loop(System.Collections.Concurrent.BlockingCollection<Action> q) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object s) => q.Add(() => d(s));
    }
}
