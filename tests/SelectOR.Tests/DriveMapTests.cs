using System.Reflection;

namespace SelectOR.Tests;

/// <summary>The driving map: Conducir from the main window, with the simulator stand-in as the simulator folder.</summary>
[Collection("Drive")]
public sealed class DriveMapTests : IDisposable
{
    readonly string _or = Path.Combine(Path.GetTempPath(), "selector-drivemap");
    readonly MainMenuForm _f;
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Posted = new();

    public DriveMapTests()
    {
        if (Directory.Exists(_or)) Directory.Delete(_or, true);
        Directory.CreateDirectory(_or);
        foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)) File.Copy(f, Path.Combine(_or, Path.GetFileName(f)));
        _f = new MainMenuForm(new AppPrefs { ContentDir = TestData.Content, OrDir = _or });
        _f.Show();
        OnLoop(() => Get<ListBox>("_routes").SelectedIndex = 0);
    }

    /// <summary>Runs a step of the window on a context of this thread that Until pumps, as the window's loop would (not the
    /// test's: the drive goes on after the test method, until Dispose ends it).</summary>
    static void OnLoop(Action step)
    {
        var test = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new TimetableTests.Loop(Posted));
        try { step(); }
        finally { SynchronizationContext.SetSynchronizationContext(test); }
    }

    /// <summary>Presses Conducir.</summary>
    void Conducir() => OnLoop(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Get<RoundButton>("_drive"), new object[] { EventArgs.Empty }));

    public void Dispose()
    {
        Drive.Link?.Dispose();   // the stand-in ends when the link closes
        Until(() => Get<RoundButton>("_drive").Enabled);   // the drive and its window part ended
        _f.Dispose();
        Drive.Cleanup();
        Environment.SetEnvironmentVariable("SELECTOR_SIM_SECONDS", null);
        try { Directory.Delete(_or, true); } catch { }
    }

    T Get<T>(string field) => (T)typeof(MainMenuForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_f);
    RouteLiveMap Map => Get<RouteLiveMap>("_map");
    RoomMapView View => Get<RoomMapView>("_view");
    DriveTrail Trail => Get<DriveTrail>("_trail");
    object Own => typeof(MainMenuForm).GetField("_own", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_f);
    static void Until(Func<bool> ok)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!ok())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            while (Posted.TryTake(out var a)) OnLoop(a);
            Application.DoEvents(); Thread.Sleep(20);
        }
    }
    void Mouse(string on, Point p) => typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Map, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });

    [Fact]
    public void TheMapShowsTheTrainItsTrailAndTheSwitchesAndSignalsAndASwitchIsThrownFromItsMenu()
    {
        Conducir();
        Until(() => Map.Data != null && View?.SignalsOk == true && Trail.Points.Count >= 3);
        var v = View;
        var (lat, lon, _, _, _) = ((double, double, double, double, DateTime))Own;
        using (var bmp = new Bitmap(Map.Width, Map.Height))
        using (var g = Graphics.FromImage(bmp))
        {
            Map.Overlay(g, Map.ScreenOf);
            var p = Map.ScreenOf(lat, lon);
            Assert.Equal(Theme.Accent.ToArgb(), bmp.GetPixel((int)p.X, (int)p.Y).ToArgb());
        }
        Assert.All(Enumerable.Range(0, v.Geo.Heads.Count), h => Assert.Equal(0, v.HeadState(h)));   // at stop until a way is set
        var sw = v.Geo.Switches.Single(w => !w.Hidden);
        Assert.Equal(0, v.SwitchPos(sw));
        var at = Point.Round(Map.ScreenOf(sw.Lat, sw.Lon));
        Mouse("OnMouseDown", at);
        Mouse("OnMouseUp", at);
        var menu = OverlayMenu.Current;
        Assert.Equal(new[] { true, false }, menu.Items.Select(i => i.Checked));
        menu.Choose(1);
        Until(() => Map.Status == string.Format(I18n.T("Aguja {0}: puesta a la posición {1}."), 0, 1) && v.SwitchPos(sw) == 1);
    }

    [Fact]
    public void AThrowTheSimulatorRefusesIsSaidInTheStatus()
    {
        Conducir();
        Until(() => Drive.Link?.Connected == true && View != null);
        Drive.Link.Throw(0, 2);   // the test route's switch has two exits
        Until(() => Map.Status == string.Format(I18n.T("Aguja {0}: el simulador no la ha movido a la posición {1} ({2})."), 0, 2, "fail"));
    }

    [Fact]
    public void ALinkThatNeverConnectsDrawsNothingAndTheLayerGoesWhenTheDriveEnds()
    {
        Environment.SetEnvironmentVariable("SELECTOR_SIM_SECONDS", "8");
        Conducir();
        Drive.Link.Dispose();   // before the stand-in connects: it runs on without the map
        Until(() => View != null && Map.Data != null);
        var sw = View.Geo.Switches.Single(w => !w.Hidden);
        var at = Point.Round(Map.ScreenOf(sw.Lat, sw.Lon));
        Mouse("OnMouseDown", at);
        Mouse("OnMouseUp", at);
        Assert.NotNull(OverlayMenu.Current);   // a switch's menu open when the drive ends goes with it
        Assert.Null(View.SwitchPos);
        Assert.False(View.SignalsOk);
        Until(() => { Assert.Null(Own); Assert.Empty(View?.AiTrains ?? new()); Assert.Empty(Trail.Points); return Get<RoundButton>("_drive").Enabled; });
        Assert.DoesNotContain("DrawDrive", Map.Overlay?.GetInvocationList().Select(d => d.Method.Name) ?? new string[0]);   // the live players' layer stays
        Assert.Null(View);
        Assert.Null(OverlayMenu.Current);
    }
}
