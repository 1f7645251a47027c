/*
 * Drives a real DispatchForm for the test route against an in-process RoomServer, reading its
 * private fields and calling its private methods by reflection. The constructor makes the form's
 * awaits resume on the test thread and waits until the form's SwitchPilot is ready and its board
 * is built, and every test starts from that state. Tests that need a driver open a second
 * MainMenuForm as another user in the same room, and Dispose ends that drive before it closes the
 * form and the server. Every wait goes through Until, so a state that never comes fails the test
 * after ten seconds.
 */
using System.Reflection;
using SelectOR.Room;

namespace SelectOR.Tests;

/// <summary>The rules the dispatch room rests on, through DispatchForm itself on the test route and the room server stand-in.</summary>
public sealed class DispatchRulesTests : IDisposable
{
    /// <summary>
    /// The line zone between the two stations; the tests expect it to depend on Bosque and to be
    /// listed under it.
    /// </summary>
    const string Line = "Línea Alameda – Bosque";
    /// <summary>
    /// The server is given port 0, and the form and the driver reach it through _room.Port.
    /// </summary>
    readonly RoomServer _room = new RoomServer(0, RouteDataTests.Route).Start();
    readonly DispatchForm _f;

    public DispatchRulesTests()
    {
        Supa.SignInAsync(new AppPrefs()).Wait();   // signed out: the room's backend reads are refused at once
        WindowsFormsSynchronizationContext.AutoInstall = true;   // the form's awaits come back to this thread, which Until pumps
        // ChiefMe and IssueTicket are swapped for completed tasks: ChiefMe gives (true, false),
        // and IssueTicket gives a fixed 64-character ticket with a null error.
        _f = new DispatchForm(RouteDataTests.Route, "127.0.0.1", _room.Port, "ana", RouteGraph.Load)
        {
            ChiefMe = () => Task.FromResult((true, false)),
            IssueTicket = () => Task.FromResult((new string('a', 64), (string)null)),
        };
        _f.Show();
        // Fields read later, such as _pilot and _board, are only there once this holds.
        Until(() => Pilot?.Ready == true && Get<RouteBoard>("_board") != null);
    }

    MainMenuForm _drv;

    public void Dispose()
    {
        // The driver's link is closed first and Until waits for Drive.Running to go false before
        // its window is disposed; only tests that called Driver set _drv.
        if (_drv != null) { Drive.Link?.Dispose(); Until(() => !Drive.Running); _drv.Dispose(); }
        _f.Dispose(); _room.Dispose();
    }

    SwitchPilot Pilot => Get<SwitchPilot>("_pilot");
    /// <summary>
    /// Reads a private instance field by name; a renamed field makes GetField return null and the
    /// call throw.
    /// </summary>
    T Get<T>(string field) => (T)typeof(DispatchForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_f);
    /// <summary>
    /// The overload is matched on the runtime types of the arguments, so a null argument throws in
    /// GetType. Static methods are found too, and Invoke ignores _f for them.
    /// </summary>
    object Call(string method, params object[] a) => typeof(DispatchForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, a.Select(x => x.GetType()).ToArray(), null).Invoke(_f, a);
    /// <summary>
    /// Reads a public or private instance field of any object, such as a MainMenuForm, a train row
    /// or a notice.
    /// </summary>
    static T Of<T>(object o, string field) => (T)o.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    string Said() => Get<string>("_itinMsg");
    void TakeAlameda()
    {
        // Wait(0) on the toggle's task does not block. The take is confirmed by polling until the
        // pilot names this form's user as Alameda's chief.
        Call("Select", "Alameda");
        ((Task)Call("HeaderToggle", Get<SchematicHeader>("_sel"), false)).Wait(0);
        Until(() => Pilot.JefeOfZone("Alameda") == "ana");
    }

    /// <summary>bea drives the test route in this room from her main window (Conducir with the simulator stand-in),
    /// her train announced as R-1 to Bosque.</summary>
    SwitchPilot Driver()
    {
        // The same folder is used on every call, and Copy with overwrite true keeps a previous
        // run's files from making it fail.
        var or = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selector-sala-or")).FullName;
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(f, Path.Combine(or, Path.GetFileName(f)), true);   // the stand-in reads the route with the program
        _drv = new MainMenuForm(new AppPrefs { ContentDir = TestData.Content, OrDir = or, RoomHost = "127.0.0.1", RoomPort = _room.Port, User = "bea" });
        _drv.Show();
        Of<ListBox>(_drv, "_routes").SelectedIndex = 0;
        typeof(MainMenuForm).GetMethod("DriveRoute", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_drv, null);
        // Waits for the driver's own pilot and for the dispatcher's pilot to list a train whose No
        // is the driver's user. The number and destination are only set and announced after that.
        Until(() => Of<SwitchPilot>(_drv, "_sala")?.Ready == true && Pilot.Trains.Any(t => t.No == "bea"));
        typeof(MainMenuForm).GetField("_salaNo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_drv, "R-1");
        typeof(MainMenuForm).GetField("_salaDest", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_drv, "Bosque");
        // The announcement fields are written by reflection and then SalaAnnounce sends them,
        // which the listing test expects to show as R-1 to Bosque.
        typeof(MainMenuForm).GetMethod("SalaAnnounce", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_drv, null);
        return Of<SwitchPilot>(_drv, "_sala");
    }

    static void Until(Func<bool> ok)
    {
        // Polls every 20 ms and pumps the message loop with DoEvents so that the forms'
        // continuations run on this thread; after ten seconds the assertion fails with "timed
        // out".
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!ok()) { Assert.True(DateTime.UtcNow < end, "timed out"); Application.DoEvents(); Thread.Sleep(20); }
    }

    [Fact]
    public void LineZoneGoesWithItsNearestStationAndListsOnlyAsItsHead()
    {
        // DepOf maps the line zone to the station it hangs from. DepZones lists a station together
        // with the zones that depend on it, and Alameda has none.
        Assert.Equal("Bosque", Call("DepOf", Line));
        Assert.Equal(new[] { "Bosque", Line }, Call("DepZones", "Bosque"));
        Assert.Equal(new[] { "Alameda" }, Call("DepZones", "Alameda"));
        var zones = Get<List<Schematic.Zone>>("_zones");
        // Skip(1) drops the list's first item; the rest holds only the two stations, because the
        // line zone is not listed on its own.
        var list = Get<ListBox>("_list").Items.Cast<string>().Skip(1);
        Assert.Equal(new[] { "Alameda", "Bosque" }, list);
        // without dependencies the line zone heads its own, after the stations
        Get<Dictionary<string, string>>("_depOf").Clear();
        // Ours gets the zones in reverse order yet returns the stations first and the line after
        // them.
        Assert.Equal(new[] { "Alameda", "Bosque", Line }, Call("Ours", zones.AsEnumerable().Reverse()));
    }

    [Fact]
    public void TakingTheDependencyTakesItsLineAndABlockGoesToItsIndex()
    {
        Call("Select", "Bosque");
        var head = Get<SchematicHeader>("_sel");
        // The header of Bosque carries the line zone too, so one toggle takes both zones.
        Assert.Equal(new[] { "Bosque", Line }, head.Zones);
        ((Task)Call("HeaderToggle", head, false)).Wait(0);
        Until(() => Pilot.JefeOfZone("Bosque") == "ana" && Pilot.JefeOfZone(Line) == "ana");
        Until(() => Get<System.Collections.IList>("_bvias") != null && Pilot.Blocks != null);
        var vias = Get<List<(Trayectos.Trayecto, Trayectos.Via, Trayectos.Item)>>("_bvias");
        // Takes the last block way whose trayecto touches the line or Bosque. After B is posted
        // there, only that index must read "B0j" and every other block "00-".
        int i = vias.FindLastIndex(v => v.Item1.Zones.Contains(Line) || v.Item1.Zones.Contains("Bosque"));
        Call("PostBlock", vias[i].Item1, vias[i].Item2, 'B');
        Until(() => Pilot.Blocks[i] == "B0j");
        Assert.All(Pilot.Blocks.Where((b, k) => k != i), b => Assert.Equal("00-", b));
    }

    [Fact]
    public void KickRepliesSayWhyInWords()
    {
        // The form holds no zone yet, so RetireLoose is refused and the reason is left in
        // _itinMsg.
        Call("RetireLoose", 3);
        Until(() => Said() != null);
        Assert.Equal(I18n.T("Necesitas tener el mando de alguna dependencia."), Said());
        Call("Select", "Alameda");
        ((Task)Call("HeaderToggle", Get<SchematicHeader>("_sel"), false)).Wait(0);
        Until(() => Pilot.JefeOfZone("Alameda") == "ana");
        // KickWait returns the room's reply as text. Kicking oneself gives the refusal, while the
        // driver test expects null when a kick goes through.
        var err = (Task<string>)Call("KickWait", "ana", (Action)(() => Pilot.JefeKick("ana", "pruebas")));
        Until(() => err.IsCompleted);
        Assert.Equal(I18n.T("No puedes desconectarte a ti mismo."), err.Result);
    }

    [Fact]
    public void ItineraryFromMySignalToTheSidingThrowsItsSwitch()
    {
        Call("Select", "Alameda");
        ((Task)Call("HeaderToggle", Get<SchematicHeader>("_sel"), false)).Wait(0);
        Until(() => Pilot.JefeOfZone("Alameda") == "ana");
        // StartPick on the signal with Obj 0 fills _pick with that signal and its itinerary
        // options. The option whose Switches are exactly (2, 1) is the one the test treats as the
        // siding.
        var sig = Get<RoomMapGeo>("_geo").Signals.Single(s => s.Obj == 0);
        Call("StartPick", sig);
        var siding = Get<(RoomMapGeo.Sig, List<SchematicCircuits.ItinOption>)?>("_pick").Value.Item2.Single(o => o.Switches.SequenceEqual(new[] { (2, 1) }));
        Call("SetItin", sig, siding);
        // Once the room reports the itinerary from signal 0 as "set", the state at the pilot's
        // offset for switch 0 must read 1.
        Until(() => Pilot.ItinFrom(0)?.State == "set");
        Assert.Equal(1, Pilot.States[Pilot.SwitchOffset(0)]);
    }

    [Fact]
    public void DriversTrainIsListedAndDrawnWithItsNumberAndDestination()
    {
        Driver();
        // Reads the private _rows of _trainList and the Title and Sub of each row.
        IEnumerable<(string, string)> Rows() => Of<System.Collections.IList>(Get<object>("_trainList"), "_rows").Cast<object>().Select(r => (Of<string>(r, "Title"), Of<string>(r, "Sub")));
        // The row's title joins the announced number and the driver's user, and its subtitle joins
        // the service word and the destination set in Driver.
        Until(() => Rows().Contains(("R-1 · bea", I18n.T("Cercanías") + " → Bosque")));
        // LiveBoard rebuilds _trainSeen, where the driver's entry must be flagged true and have at
        // least one point.
        Call("LiveBoard");
        Assert.Contains(Get<List<(string, bool, PointF[])>>("_trainSeen"), t => t.Item1 == "bea" && t.Item2 && t.Item3.Length > 0);
    }

    [Fact]
    public void ClearanceAtTheSignalAheadIsAskedAndGiven()
    {
        TakeAlameda();
        Driver().Pass();
        var notices = Get<System.Collections.IList>("_notices");
        Until(() => notices.Count > 0);
        Assert.Equal(0, Of<int>(notices[0], "Sig"));   // Alameda's signal, ahead of the train on its track
        // The notices are drawn to an 800 × 600 bitmap before the click, and the click is aimed at
        // the centre of the first notice's BtnOk rectangle.
        using (var bmp = new Bitmap(800, 600)) using (var g = Graphics.FromImage(bmp)) Call("DrawNotices", g, new Rectangle(0, 0, 800, 600));
        var ok = Of<RectangleF>(notices[0], "BtnOk");
        Call("NoticeClick", Point.Round(new PointF(ok.X + ok.Width / 2, ok.Y + ok.Height / 2)));
        Until(() => Of<string>(_drv, "_salaSaid") == string.Format(I18n.T("{0} te da paso en la señal {1}"), "ana", 0));
    }

    [Fact]
    public void DriverIsToldARefusalInWordsAndAKickTakesItsTrainOut()
    {
        TakeAlameda();
        Driver().ThrowNode(2, 1);   // the switch of Alameda, which ana holds
        Until(() => Of<string>(_drv, "_salaSaid") == string.Format(I18n.T("Eso es de la dependencia de {0}."), "ana"));
        // Kicking the driver gives a null reply; the train then leaves the dispatcher's list and
        // the driver's window shows the reason that was passed.
        var err = (Task<string>)Call("KickWait", "bea", (Action)(() => Pilot.JefeKick("bea", "pruebas de la sala")));
        Until(() => err.IsCompleted);
        Assert.Null(err.Result);
        Until(() => Pilot.Trains.Count == 0);
        Until(() => Of<string>(_drv, "_salaSaid") == string.Format(I18n.T("Te han desconectado de la sala: {0}"), "pruebas de la sala"));
    }

    [Fact]
    public void RetiringWagonsNotThereOrAnsweringNoRequestIsRefused()
    {
        TakeAlameda();
        // Retiring wagon 7 is refused because it is not in the room.
        Call("RetireLoose", 7);
        Until(() => Said() == I18n.T("Ya no está en la sala."));
        // Answering request 0 for the driver is refused with the text about having to drive in the
        // room or hold this zone's command.
        Pilot.TabAnswer("bea", 0, true);
        Until(() => Said() == I18n.T("Para eso tienes que estar conduciendo en la sala o tener el mando de esta dependencia."));
    }

    [Fact]
    public void RetiringAllAiTrainsFromAnAiTrainsMenuIsToldAsSuch()
    {
        TakeAlameda();
        // Puts one AI train named "R 1" in the timetable, starting at Alameda.
        _room.Timetable("[{\"id\":7,\"name\":\"R 1\",\"origin\":\"Alameda\",\"consist\":\"loco\"}]");
        var seen = Get<List<(string, bool, PointF[])>>("_trainSeen");
        // LiveBoard is called on each poll so that _trainSeen is rebuilt until an AI train shows
        // up.
        Until(() => { Call("LiveBoard"); return seen.Any(t => RoomAi.Is(t.Item1)); });
        var q = seen.First(t => RoomAi.Is(t.Item1)).Item3[0];
        var o = Get<PointF>("_origin"); float z = Get<float>("_zoom");   // the station's schematic, as TrainAt measures it
        // The click goes to the AI train's first point mapped to the screen as origin + point ×
        // zoom, and TrainClick must report a hit.
        Assert.True((bool)Call("TrainClick", Point.Round(new PointF(o.X + q.X * z, o.Y + q.Y * z))));
        var menus = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);   // Mono's list of the open strips
        menus.Select(w => w.Target).OfType<ContextMenuStrip>().Where(m => m.Visible).SelectMany(m => m.Items.OfType<ToolStripMenuItem>()).First(i => i.Text == I18n.T("Retirar todos los trenes de la IA")).PerformClick();
        // Passes only when the room's reply is shown and no AI train is left in the pilot's list.
        Until(() => Said() == I18n.T("La sala ha retirado los trenes de la IA.") && !Pilot.Trains.Any(t => RoomAi.Is(t.No)));
    }
}
