/*
 * Unit tests for the app's static helpers: language fallback in I18n, place-name matching,
 * polyline decoding and freight-name cleanup, reading brake settings from a test engine file, the
 * loopback simulator link, and route id lookup. TestData gives every test file the path of the
 * data folder and a free TCP port for servers started in tests. The assembly attribute runs tests
 * one at a time, so shared static state such as I18n.Lang can be changed by one test and set back
 * before another reads it.
 */
using System.Net.Sockets;
using System.Text;

// libgdiplus under Mono is not safe to draw from several threads at once: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelectOR.Tests;

public static class TestData
{
    /// <summary>
    /// Resolves under the test assembly's base directory, so the data folder must sit in the build
    /// output.
    /// </summary>
    public static string Dir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    public static string Content => Path.Combine(Dir, "Content");
    /// <summary>
    /// Binding to port 0 lets the OS choose an unused port, which is read back from LocalEndpoint;
    /// the listener is then stopped so the caller can bind that port itself.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0); l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }
}

public class I18nTests
{
    [Fact]
    public void UntranslatedTextFallsBackToSpanish()
    {
        // The language is global, so the previous value is kept and put back in finally, using
        // "es" when it was null.
        var was = I18n.Lang;
        try
        {
            I18n.Lang = "de";      // no table shipped for German
            Assert.Equal("Rutas de prueba", I18n.T("Rutas de prueba"));
            Assert.Equal("pt-BR", I18n.Resolve("pt_br"));
            Assert.True(I18n.English);
        }
        finally { I18n.Lang = was ?? "es"; }
    }
}

public class PlaceTests
{
    [Fact]
    public void SamePlaceIgnoresCaseAndAccentsAndMatchesPrefixesOnlyWhenFuzzy()
    {
        // Case, accents and the doubled space are ignored. With the third argument false, a name
        // followed by a hyphen matches the longer name, but "Mad" does not match "Madrid".
        Assert.True(MainMenuForm.SamePlace("Álamo  de Abajo", "alamo de abajo"));
        Assert.False(MainMenuForm.SamePlace("Madrid", "Madrid-Atocha"));
        Assert.True(MainMenuForm.SamePlace("Madrid", "Madrid-Atocha", false));
        Assert.False(MainMenuForm.SamePlace("Mad", "Madrid", false));
    }

    [Fact]
    public void DecodePolylineReadsTheEncodedPoints()
    {
        var p = MainMenuForm.DecodePolyline("_p~iF~ps|U_ulLnnqC_mqNvxq`@");
        Assert.Equal(3, p.Count);
        Assert.Equal(38.5, p[0].Lat, 5);
        Assert.Equal(-120.2, p[0].Lon, 5);
        Assert.Equal(-126.453, p[2].Lon, 5);
    }

    [Fact]
    public void FreightNameDropsTrackNumbersAndStationSidings()
    {
        // A name that is a known station followed by a track word gives null, while a plain
        // trailing track number is just dropped.
        var st = new HashSet<string> { "Villanueva" };
        Assert.Equal("Cargadero Norte", MainMenuForm.FreightName("Cargadero Norte 2", st));
        Assert.Null(MainMenuForm.FreightName("Villanueva Vía 3", st));
    }
}

public class JoyCabTests
{
    [Fact]
    public void CombinedControlGivesTheDynamicBrakeSplit()
    {
        var c = JoyCab.Parse(Path.Combine(TestData.Content, "TRAINS", "TRAINSET", "TESTLOCO", "TESTLOCO.eng"));
        Assert.NotNull(c);
        Assert.Equal("DYNAMIC_BRAKE", c.Brake);
        Assert.Equal(0.5, c.Split, 6);
    }
}

public class LocalMapLinkTests
{
    static async Task<string> Roundtrip(LocalMapLink link, string hello, string line)
    {
        using var c = new TcpClient();
        await c.ConnectAsync("127.0.0.1", link.Port);
        var w = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        await w.WriteLineAsync(hello);
        await w.WriteLineAsync(line);
        // Polls up to 50 times at 40 ms, about two seconds, for the link to record a train; a
        // refused hello leaves Trains empty, so that case waits the full time.
        for (int i = 0; i < 50 && link.Trains.Count == 0; i++) await Task.Delay(40);
        return link.Connected ? "linked" : "refused";
    }

    [Fact]
    public async Task TheSimulatorLinksWithItsTokenAndReportsItsTrain()
    {
        using var link = LocalMapLink.Start();
        // A wrong token is refused and its TRAINS line is never stored. With the right token, the
        // extra fields after the direction flag fill TrainTrack for T1, and the ";bad" tail does
        // not stop the train being stored.
        Assert.Equal("refused", await Roundtrip(link, "HELLO 0000", "TRAINS T1 0 1 10.5 20 90 0"));
        Assert.Empty(link.Trains);
        await Roundtrip(link, "HELLO " + link.Token, "TRAINS T1 0 1 10.5 20 90 1 7 0 1 33.5;bad");
        var t = Assert.Single(link.Trains);
        Assert.Equal(("T1", 10.5, true), (t.name, t.x, t.backwards));
        Assert.Equal((7, 0, 1, 33.5), link.TrainTrack["T1"]);
    }
}

public class RouteIdsTests
{
    [Fact]
    public void TheIdComesFromTheTrkBeforeTheGivenName()
    {
        Assert.Equal("TESTRUTA", RouteIds.IdOf(Path.Combine(TestData.Content, "ROUTES", "TESTRUTA"), "Otro nombre"));
        // Without a trk in the folder, the given name is used as the id.
        Assert.Equal("Otro nombre", RouteIds.IdOf(TestData.Dir, "Otro nombre"));
    }
}
