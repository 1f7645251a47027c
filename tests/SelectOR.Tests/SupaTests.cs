/*
 * Signs in to a BackendServer started on a free loopback port with two seeded accounts, one of
 * them superadmin, and checks Supa's RPC results and error codes. Each test instance gets its own
 * port and its own temporary JSON store; Dispose stops the server and removes the store. Supa
 * keeps its sign-in state statically, so these tests share the "Supa" collection with other tests
 * that sign in, and each test signs in first to set the state it checks.
 */
using SelectOR.Backend;

namespace SelectOR.Tests;

/// <summary>Supa against the backend stand-in, started here on a free loopback port.</summary>
[Collection("Supa")]   // Supa is static: tests that sign in share this collection
public sealed class SupaTests : IDisposable
{
    readonly BackendServer _server;
    readonly string _url, _store = Path.Combine(Path.GetTempPath(), "supa-" + Guid.NewGuid().ToString("N") + ".json");

    public SupaTests()
    {
        int port = TestData.FreePort();
        _url = $"http://127.0.0.1:{port}";
        _server = new BackendServer(port, _store, new List<Account>
        {
            new Account { id = "11111111-0000-0000-0000-000000000001", username = "jefe", password = "a", superadmin = true },
            new Account { id = "22222222-0000-0000-0000-000000000002", username = "maquinista", password = "b" },
        }).Start();
    }

    /// <summary>
    /// A failing delete is swallowed so that cleanup never fails a test.
    /// </summary>
    public void Dispose() { _server.Dispose(); try { File.Delete(_store); } catch { } }

    /// <summary>
    /// Success is a null result and failure an error text, as the assertions below rely on.
    /// </summary>
    Task<string> SignIn(string user, string pw) => Supa.SignInAsync(new AppPrefs { BackendUrl = _url, User = user, Password = pw });

    [Fact]
    public async Task SavedAlertIsReadBackAndMissingFunctionGivesPGRST202()
    {
        Assert.Null(await SignIn("jefe", "a"));
        Assert.True(Supa.IsSuperadmin);
        // The nulls are cast to nullable types so the anonymous object's properties get a type and
        // are sent as null.
        var (_, err) = await Supa.RpcAsync("room_alert_save", new { p_id = (long?)null, p_level = "grave", p_text = "Vía cortada", p_place = "", p_lat = (double?)null, p_lon = (double?)null, p_route = "R1" });
        Assert.Null(err);
        var (json, err2) = await Supa.RpcAsync("room_alerts_get", new { p_route = "R1" });
        Assert.Null(err2);
        Assert.Contains("Vía cortada", System.Text.Json.JsonDocument.Parse(json).RootElement[0].GetProperty("text").GetString());
        Assert.Contains("PGRST202", (await Supa.RpcAsync("no_such_function", new { })).Error);
    }

    [Fact]
    public async Task WrongPasswordLeavesSignedOutAndCallsAreRefused()
    {
        // A failed sign-in must clear any login left by an earlier test, so the RPC afterwards
        // gives null json and an error.
        Assert.NotNull(await SignIn("jefe", "wrong"));
        Assert.False(Supa.IsLoggedIn);
        var (json, err) = await Supa.RpcAsync("room_alerts_get", new { p_route = "R1" });
        Assert.Null(json);
        Assert.NotNull(err);
    }

    [Fact]
    public async Task PlainUserIsNotSuperadminAndAdminCallsAreDenied()
    {
        Assert.Null(await SignIn("maquinista", "b"));
        Assert.True(Supa.IsLoggedIn);
        Assert.False(Supa.IsSuperadmin);
        Assert.Contains("42501", (await Supa.RpcAsync("dispatch_chiefs_list", new { })).Error);
    }
}
