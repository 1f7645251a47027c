/*
 * Runs the main window's live-position cycle against a local BackendServer that is started on a
 * free port with two accounts and a per-test JSON store. Tests read and set private MainMenuForm
 * fields through reflection, sign in through the static Supa, set or clear the own fix, and run
 * LiveTick. They then check the smoother's rows and the welcome counters. Dispose removes the
 * form, the server and the store file, and the "Supa" collection keeps these tests from running
 * alongside others that sign in through Supa.
 */
using System.Reflection;
using SelectOR.Backend;

namespace SelectOR.Tests;

/// <summary>Live players: the main window sends the own fix and reads the route's live rows through the backend stand-in.</summary>
[Collection("Supa")]
public sealed class LiveTests : IDisposable
{
    readonly BackendServer _server;
    /// <summary>
    /// A Guid in "N" format gives each test instance its own store file, so stored rows never carry
    /// over between tests.
    /// </summary>
    readonly string _url, _store = Path.Combine(Path.GetTempPath(), "live-" + Guid.NewGuid().ToString("N") + ".json");
    readonly MainMenuForm _f;

    public LiveTests()
    {
        int port = TestData.FreePort();
        _url = $"http://127.0.0.1:{port}";
        _server = new BackendServer(port, _store, new List<Account>
        {
            new Account { id = "1", username = "jefe", password = "a", superadmin = true },
            new Account { id = "2", username = "maquinista", password = "b" },
        }).Start();
        _f = new MainMenuForm(new AppPrefs { ContentDir = TestData.Content });   // after: its thread's context would take the server's loop
    }

    public void Dispose() { _f.Dispose(); _server.Dispose(); try { File.Delete(_store); } catch { } }

    /// <summary>
    /// Reads a private instance field by its exact name; a wrong name makes GetField return null
    /// and the call throws.
    /// </summary>
    T F<T>(string name) => (T)typeof(MainMenuForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_f);
    void Own((double, double, double, double, DateTime)? fix) => typeof(MainMenuForm).GetField("_own", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_f, fix);
    /// <summary>
    /// Runs the sign-in on the thread pool and blocks until it ends, so its continuations never
    /// need this thread's context.
    /// </summary>
    void SignIn(string user, string pw) => Task.Run(() => Supa.SignInAsync(new AppPrefs { BackendUrl = _url, User = user, Password = pw })).Wait();
    void Tick() => Task.Run(() => _f.LiveTick()).Wait();   // off the test thread: nothing pumps its messages

    [Fact]
    public void PositionSentByOneAccountIsReadByTheOtherAndDrawnOnTheRouteMap()
    {
        var ctx = SynchronizationContext.Current;
        // Selecting a route starts the map load, and with no context set its continuations run on
        // pool threads instead of waiting for a loop that never runs here.
        SynchronizationContext.SetSynchronizationContext(null);   // no message loop here: the route's map loads on without one
        F<ListBox>("_routes").SelectedIndex = 0;
        SynchronizationContext.SetSynchronizationContext(ctx);
        // Polls for up to 300 × 100 ms = 30 s until the route's map data has loaded.
        for (int i = 0; i < 300 && F<RouteLiveMap>("_map").Data == null; i++) Thread.Sleep(100);
        var data = F<RouteLiveMap>("_map").Data;
        SignIn("jefe", "a");
        // The fourth value comes back below as SpeedKmh 40, and the position is the first
        // station's.
        Own((data.StLat[0], data.StLon[0], 90, 40, DateTime.UtcNow));   // jefe drives: the fix Conducir keeps
        Tick();
        // Clearing the fix means the second account's tick only reads rows and sends none of its
        // own.
        Own(null);
        SignIn("maquinista", "b");
        Tick();
        // Only jefe's row is present, and Me is false because the reader is now maquinista.
        var m = Assert.Single(F<LiveSmoother>("_live").Current(data));
        Assert.Equal(("jefe", false, 40.0), (m.Name, m.Me, m.SpeedKmh));
        Assert.True(LiveMates.Haversine(m.Lat, m.Lon, data.StLat[0], data.StLon[0]) < 40);
        // Both accounts count as online, and only jefe, who sent a fix, counts as driving.
        Assert.Equal((2, 1), (F<RouteWelcome>("_welcome").Online, F<RouteWelcome>("_welcome").Driving));
    }

    [Fact]
    public void SignedOutOrBackendDownShowsNothingAndDoesNotFail()
    {
        SignIn("jefe", "wrong");
        Own((40, -3, 0, 0, DateTime.UtcNow));
        Tick();
        // A failed sign-in makes the tick report -1 online instead of throwing.
        Assert.Equal(-1, F<RouteWelcome>("_welcome").Online);
        SignIn("jefe", "a");
        Tick();
        Assert.Equal(1, F<RouteWelcome>("_welcome").Online);
        // Stopping the server mid-test checks that the next tick resets to -1 online and an empty
        // smoother instead of failing.
        _server.Dispose();
        Tick();
        Assert.Equal((-1, 0), (F<RouteWelcome>("_welcome").Online, F<LiveSmoother>("_live").Count));
    }
}
