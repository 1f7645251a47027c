/*
 * Drives ObjetosSalaForm on the test route against a local backend, signed in as a superadmin in
 * the constructor. The form's Rpc is replaced by a delegate that runs Supa.RpcAsync on the pool,
 * records each (function, JSON) reply in _replies, and hands back an already finished task. Tests
 * invoke private form methods by reflection and then decode the recorded replies. A second class
 * feeds Parse and ParseAlerts with malformed bodies.
 */
using System.Reflection;
using SelectOR.Backend;

namespace SelectOR.Tests;

/// <summary>ObjetosSalaForm on the test route's map, saving to the backend stand-in (signed in as a superadmin).</summary>
[Collection("Supa")]
public sealed class ObjectsTests : IDisposable
{
    static readonly RouteGraph G = RouteGraph.Load(RouteDataTests.Route);
    readonly BackendServer _server;
    readonly string _store = Path.Combine(Path.GetTempPath(), "obj-" + Guid.NewGuid().ToString("N") + ".json");
    readonly ObjetosSalaForm _form;
    /// <summary>
    /// Replies are kept in call order, so the last room_objects_get entry is always the most recent
    /// reload.
    /// </summary>
    readonly List<(string Fn, string Json)> _replies = new();

    public ObjectsTests()
    {
        int port = TestData.FreePort();
        _server = new BackendServer(port, _store, new List<Account> { new Account { id = "11111111-0000-0000-0000-000000000001", username = "jefe", password = "a", superadmin = true } }).Start();
        // A null result from SignInAsync means the sign-in succeeded.
        Assert.Null(Supa.SignInAsync(new AppPrefs { BackendUrl = $"http://127.0.0.1:{port}", User = "jefe", Password = "a" }).Result);
        var map = MainMenuForm.MapOf(G);   // the route map as the start builds it
        _form = new ObjetosSalaForm(RouteDataTests.Route, "TESTRUTA", () => Task.FromResult(map));
        // Replies arrive already finished, so the form goes on on this thread: Mono's WinForms context posts to
        // the first thread that made one, which in a test run may be another test's.
        _form.Rpc = (fn, a) => { var r = Task.Run(() => Supa.RpcAsync(fn, a)).Result; _replies.Add((fn, r.Json)); return Task.FromResult(r); };
    }

    public void Dispose() { _form.Dispose(); _server.Dispose(); try { File.Delete(_store); } catch { } }

    /// <summary>
    /// Invokes a private instance method by name and returns the Task it started; the arguments
    /// must match its parameters.
    /// </summary>
    Task Call(string name, params object[] args) => (Task)typeof(ObjetosSalaForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, args);

    [Fact]
    public async Task PlacedWorkerComesBackAtItsWorldPlaceFacingTheTrack()
    {
        await Call("LoadMap");
        // Two points 1 m apart at mid-edge give the track's direction (ux, uy).
        var (x0, y0) = G.PointAt(0, G.Edges[0].Len / 2);
        var (x1, y1) = G.PointAt(0, G.Edges[0].Len / 2 + 1);
        double ux = x1 - x0, uy = y1 - y0;
        // Rotating (ux, uy) by 90° to (-uy, ux) puts the point 6 m to one side; e.g. a track
        // running along +x gives (x0, y0 + 6).
        var (lat, lon) = G.Unproj(x0 - 6 * uy, y0 + 6 * ux);   // 6 m beside the track
        await Call("Place", lat, lon);
        // Version 1 after the only save; Parse fills the version through its out parameter.
        var o = Assert.Single(ObjetosSalaForm.Parse(_replies.Last(r => r.Fn == "room_objects_get").Json, out long version));   // the form's reload
        Assert.Equal((1L, "obra_trabaja", "*"), (version, o.Kind, o.Figure));
        // World coordinates are the tile number times 2048 plus the offset inside the tile.
        Assert.True(OrGeo.TryLatLon(o.TileX * 2048d + o.X, o.TileZ * 2048d + o.Z, out double la, out double lo));
        Assert.InRange(LiveMates.Haversine(lat, lon, la, lo), 0, 0.05);
        double toTrack = Math.Atan2(uy, ux) * 180 / Math.PI;   // east uy, north ux: towards the track
        // Adding 540, taking % 360 and subtracting 180 folds the gap into -180..180; e.g. bearing
        // 10 against 350 gives (10 - 350 + 540) % 360 - 180 = 20.
        Assert.InRange(Math.Abs((o.Bearing - toTrack + 540) % 360 - 180), 0, 1);
    }

    [Fact]
    public void AlertIsSavedAndDeletedInTheAlertsWindow()
    {
        // The query is lazy, so every Count or ElementAt sees the replies recorded so far.
        var gets = _replies.Where(r => r.Fn == "room_alerts_get");
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => All(k).Prepend(k));
        // clicks go through the message queue: a click that opens a modal window must not hold up the timer
        static void Click(Form f, string text) => f.BeginInvoke(new Action(All(f).OfType<RoundButton>().First(b => b.Text == text).PerformClick));
        int step = 0, ticks = 0;
        // The WinForms timer ticks through this thread's message loop, so its handler keeps
        // working while OpenAlerts holds the test thread in its windows.
        using var t = new Timer { Interval = 100 };
        t.Tick += (s, e) =>
        {
            // InvokeRequired is false only for windows made on this thread, which leaves out
            // windows left open by other tests.
            var forms = Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).ToList();   // this thread's windows
            // After 150 ticks (about 15 s) every window is closed so the test ends, and then step
            // is below 3 and the assertion fails.
            if (++ticks > 150) { forms.ForEach(f => f.Close()); return; }
            if (forms.OfType<FormDialog>().FirstOrDefault() is FormDialog d)
            {
                ((RoundedInput)d.Field("text")).Box.Text = "Desprendimiento en el km 3";
                ((ComboBox)d.Field("level")).SelectedIndex = 2;
                d.AcceptButton.PerformClick();
            }
            else if (forms.FirstOrDefault(f => All(f).OfType<RoundButton>().Any(b => b.Text == "Sí")) is Form box) Click(box, "Sí");
            else if (forms.FirstOrDefault(f => All(f).OfType<ListBox>().Any()) is Form w && gets.Count() > step)
            {
                var list = All(w).OfType<ListBox>().First();
                if (step == 0) { step = 1; Click(w, "Nuevo"); }
                else if (step == 1 && list.Items.Count == 1) { step = 2; list.SelectedIndex = 0; Click(w, "Quitar"); }
                else if (step == 2 && list.Items.Count == 0) { step = 3; Click(w, "Cerrar"); }
            }
        };
        t.Start();
        // Wait returns once the alerts window has closed, either through "Cerrar" or through the
        // tick limit.
        Call("OpenAlerts").Wait();
        Assert.Equal(3, step);
        // The second reply is the reload after the save: one alert, with a null Lat because no
        // place was given.
        var a = Assert.Single(ObjetosSalaForm.ParseAlerts(gets.ElementAt(1).Json));
        Assert.Equal(("grave", "Desprendimiento en el km 3", (double?)null), (a.Level, a.Text, a.Lat));
        // The last reload after "Quitar" is an empty array once spaces are removed.
        Assert.Equal("[]", gets.Last().Json.Replace(" ", ""));
    }
}

public class ObjectsParseTests
{
    [Fact]
    public void MalformedBodiesGiveWhatWasReadBeforeTheFault()
    {
        // The second object has only an id, so only the first object is returned, and its missing
        // note reads as "".
        var objs = ObjetosSalaForm.Parse("{\"version\":4,\"objects\":[{\"id\":1,\"kind\":\"roca\",\"figure\":\"*\",\"tile_x\":1,\"tile_z\":2,\"x\":3,\"z\":4,\"bearing\":90,\"lat\":40,\"lon\":-3},{\"id\":2}]}", out long v);
        Assert.Equal((4L, "roca", ""), (v, Assert.Single(objs).Kind, objs[0].Note));
        // A body that is not JSON gives an empty list.
        Assert.Empty(ObjetosSalaForm.Parse("<html>", out v));
        // ParseAlerts only reads an array, so a single object gives no alerts.
        Assert.Empty(ObjetosSalaForm.ParseAlerts("{\"id\":1}"));
        var a = Assert.Single(ObjetosSalaForm.ParseAlerts("[{\"id\":5,\"level\":null,\"text\":\"Obras\",\"lat\":\"40\",\"lon\":-3}]"));
        // A null level reads as "precaucion", a missing place reads as "", the quoted lat "40"
        // gives a null Lat, and the numeric lon is kept.
        Assert.Equal(("precaucion", "", (double?)null, -3.0), (a.Level, a.Place, a.Lat, a.Lon.Value));
    }
}
