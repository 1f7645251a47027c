/*
 * Builds the departures board from AI services. The first test saves three trips through a local
 * backend and reads them back through Salidas. The second gives SalidasRows services directly to
 * check repeats, past, now and coming states, and rows that belong to the next day.
 */
using SelectOR.Backend;

namespace SelectOR.Tests;

[Collection("Supa")]
public class SchedBoardTests
{
    /// <summary>
    /// First, Every (in minutes, as the test rows show) and Last describe a repeating departure;
    /// Every 0 means a single one.
    /// </summary>
    static HorarioSalaForm.Service Svc(string first, int every = 0, string last = "") =>
        new() { Name = "S" + first, Kind = "media", Origin = "Alameda", Destination = "Bosque", Consist = "Regional", First = first, Every = every, Last = last };

    [Fact]
    public async Task ServicesSavedInTheBackendAreTheBoardsRowsInTimeOrder()
    {
        int port = TestData.FreePort();
        var store = Path.Combine(Path.GetTempPath(), "sal-" + Guid.NewGuid().ToString("N") + ".json");
        using var server = new BackendServer(port, store, new List<Account> { new Account { id = "1", username = "u", password = "p" } }).Start();
        try
        {
            Assert.Null(await Supa.SignInAsync(new AppPrefs { BackendUrl = $"http://127.0.0.1:{port}", User = "u", Password = "p" }));
            // Saved out of time order, with R9 inactive.
            foreach (var (name, first, active) in new[] { ("R2", "09:10", true), ("R1", "08:30", true), ("R9", "09:05", false) })
                Assert.Null((await Supa.RpcAsync("room_ai_service_save_trip", new
                {
                    p_id = (long?)null, p_name = name, p_kind = "media", p_origin = "Alameda", p_destination = "Bosque", p_consist = "Regional",
                    p_first = first, p_every = 0, p_last = first, p_stops = "Bosque", p_active = active, p_route = "TESTRUTA", p_spec = "{}", p_trip = "ida"
                })).Error);
            var (rows, err) = await MainMenuForm.Salidas("TESTRUTA", new DateTime(2024, 5, 10, 9, 0, 0));
            Assert.Null(err);
            // R9 is absent because it is inactive, rows are in time order, and at 09:00 the 08:30
            // departure is past.
            Assert.Equal(new[] { ("08:30", "R1", true), ("09:10", "R2", false) }, rows.Select(r => (r.Time, r.Who, r.Past)));
            Assert.All(rows, r => Assert.Equal(("Alameda → Bosque", "Bosque", "Regional", "hoy"), (r.Route, r.Path, r.Train, r.Day)));
        }
        finally { File.Delete(store); }
    }

    [Fact]
    public void EveryDepartureUpToTheLastComesOnceAndEarlyOnesAreTomorrows()
    {
        // At 23:30, the 23:31 service's last time of 22:00 comes before its first, so it departs
        // only once.
        var rows = MainMenuForm.SalidasRows(new[] { Svc("07:00", 30, "08:00"), Svc("23:00"), Svc("23:31", 15, "22:00") }, new DateTime(2024, 5, 10, 23, 30, 0));
        Assert.Equal(new[] { "23:00", "23:31", "07:00", "07:30", "08:00" }, rows.Select(r => r.Time));
        Assert.Equal(new[] { "past", "now", "coming", "coming", "coming" }, rows.Select(r => r.State));
        // The morning runs come after the late ones because they are tomorrow's.
        Assert.Equal(new[] { false, false, true, true, true }, rows.Select(r => r.NextDay));
    }
}
