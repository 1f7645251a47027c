/*
 * Tests room clients against a RoomServer started on a system-chosen port with the test route.
 * Join makes a SwitchPilot, starts it and waits until it is Ready, and Chief also takes the chief
 * role and the zone "Alameda". Until polls with message pumping for up to 6 s, so events raised by
 * the clients reach their handlers. Every client is kept in _gone and disposed before the server.
 */
using SelectOR.Room;

namespace SelectOR.Tests;

/// <summary>SwitchPilot and RoomRadio against the room server stand-in, started here on a free port with the test route.</summary>
public sealed class RoomTests : IDisposable
{
    static readonly string Ticket = new string('a', 64);
    /// <summary>
    /// Port 0 lets the system choose a free port, which is then read back through Port.
    /// </summary>
    readonly RoomServer _room = new RoomServer(0, RouteDataTests.Route).Start();
    readonly List<IDisposable> _gone = new();

    public void Dispose() { foreach (var d in _gone) d.Dispose(); _room.Dispose(); }

    static void Until(Func<bool> ok)
    {
        var end = DateTime.UtcNow.AddSeconds(6);
        // DoEvents pumps this thread's messages between checks, and the assertion fails once 6 s
        // have passed.
        while (!ok()) { Assert.True(DateTime.UtcNow < end, "the room did not answer"); Application.DoEvents(); Thread.Sleep(20); }
    }

    SwitchPilot Join(string name)
    {
        var p = new SwitchPilot("127.0.0.1", _room.Port, name, 1);
        _gone.Add(p);
        p.EnsureStarted();
        Until(() => p.Ready);
        return p;
    }

    /// <summary>A chief of zone "Alameda" holding signals 5 and 7 and the switch node 2.</summary>
    SwitchPilot Chief(string name)
    {
        var p = Join(name);
        // The role must be held, as seen through JefeMe, before JefeAdd is sent.
        p.JefeTake(Ticket);
        Until(() => p.JefeMe == name);
        p.JefeAdd("Alameda", new[] { 5, 7 }, new[] { 2 }, new[] { "-6376_14345_7" }, false);
        Until(() => p.JefeOfZone("Alameda") == name);
        return p;
    }

    [Fact]
    public void PilotJoinsAgainOnceTheRoomServerIsBack()
    {
        var ana = Join("ana");
        // The port is kept so a new server can start on the same one.
        int port = _room.Port;
        _room.Dispose();
        Until(() => !ana.Ready);
        using var back = new RoomServer(port, RouteDataTests.Route).Start();
        var end = DateTime.UtcNow.AddSeconds(16);
        // EnsureStarted is repeated every 100 ms for up to 16 s until the pilot has joined again.
        while (!ana.Ready) { Assert.True(DateTime.UtcNow < end, "the pilot did not join again"); ana.EnsureStarted(); Thread.Sleep(100); }
    }

    [Fact]
    public void TakenZoneIsMineAndBusyForTheNext()
    {
        var ana = Chief("ana");
        Assert.Equal("ana", ana.JefeOfNode(2));
        var bea = Join("bea");
        string err = null;
        bea.JefeError += e => err = e;
        bea.JefeTake(Ticket);
        Until(() => bea.JefeMe == "bea");
        bea.JefeAdd("Alameda", new[] { 5 }, new int[0], new string[0], false);
        Until(() => err != null);
        // The refusal names the zone and the chief who holds it.
        Assert.Equal("busy Alameda ana", err);
    }

    [Fact]
    public void ThrownSwitchChangesItsStateAndOthersMayNotThrowIt()
    {
        var ana = Chief("ana");
        var bea = Join("bea");
        // Switch 0's slice of States, starting at SwitchOffset(0) and SwitchAuth(0) entries long,
        // must hold exactly one value.
        int Pos(SwitchPilot p) => p.States.Skip(p.SwitchOffset(0)).Take(p.SwitchAuth(0)).Single();
        Assert.Equal(0, Pos(bea));
        ana.JefeThrowNode(2, 1);
        Until(() => Pos(bea) == 1 && Pos(ana) == 1);
        string err = null;
        bea.MapError += e => err = e;
        bea.JefeThrowNode(2, 0);
        Until(() => err != null);
        // The refusal names the chief, and the switch stays at 1.
        Assert.Equal(("jefe ana", 1), (err, Pos(ana)));
    }

    [Fact]
    public void ItinerarySetQueuedAndCancelled()
    {
        var ana = Chief("ana");
        var replies = new List<(bool, int)>();
        ana.ItinReply += (who, ok, o, text) => { lock (replies) replies.Add((ok, o)); };
        ana.ItinSet(5, 6, new[] { (2, 1) });
        // Both itineraries need node 2 but in different positions, so the second one is queued
        // behind the first.
        ana.ItinSet(7, 8, new[] { (2, 0) });
        Until(() => ana.Itins.Count == 2);
        Assert.Equal(new[] { ("set", 0), ("queue", 1) }, ana.Itins.Select(i => (i.State, i.Queue)));
        Assert.Equal(1, ana.States[0]);
        // Cancelling origin 5 lets the queued itinerary from 7 be set and moves the switch back to
        // 0.
        ana.ItinCmd("cancel", 5, -1, 0, 0, 0);
        Until(() => ana.Itins.Count == 1 && ana.States[0] == 0);
        Assert.Equal((7, "set"), (ana.Itins[0].Origin, ana.Itins[0].State));
        // Three replies come back, one for each of the two sets and the cancel, and all are
        // accepted.
        Until(() => replies.Count == 3);
        Assert.All(replies, r => Assert.True(r.Item1));
    }

    [Fact]
    public void BlockDirectionOfALineOfMyZone()
    {
        var trs = Trayectos.Build(RouteGraph.Load(RouteDataTests.Route), Schematic.Zones(RouteGraph.Load(RouteDataTests.Route)));
        var bea = Join("bea");
        string reply = null;
        bea.BlockReply += r => reply = r;
        bea.JefeTake(Ticket);
        Until(() => bea.JefeMe == "bea");
        // Before holding any zone, the block request is answered with "NO ".
        bea.SetBlock(0, 'A');
        Until(() => reply != null);
        Assert.StartsWith("NO ", reply);
        bea.JefeAdd(trs[0].Zones[0], new int[0], new int[0], new string[0], false);
        Until(() => bea.JefeOfZone(trs[0].Zones[0]) == "bea");
        bea.SetBlock(0, 'A');
        // Blocks is null until the first list arrives, hence the null-conditional read.
        Until(() => bea.Blocks?[0] == "A0j");
        // The hash the client holds equals Trayectos.Hash on the same line list.
        Assert.Equal(Trayectos.Hash(trs), bea.BlockHash);
    }

    [Fact]
    public void ChatLineReachesTheOtherClient()
    {
        var ana = Join("ana");
        var bea = Join("bea");
        string got = null;
        ana.Chat += (at, kind, from, text) => { if (kind == 'm') got = from + ": " + text; };
        bea.Say("hola a todos");
        Until(() => got != null);
        Assert.Equal("bea: hola a todos", got);
    }

    [Fact]
    public void ClearanceWithoutATrainIsRefusedToTheAskerOnly()
    {
        var ana = Chief("ana");
        var bea = Join("bea");
        var seen = new List<(string, int, int, string)>();
        // The lock guards the list because the handler may run on another thread.
        bea.TabAsked += (u, sig, st, text) => { lock (seen) seen.Add((u, sig, st, SwitchPilot.Lang(text))); };
        bool chief = false;
        ana.TabAsked += (u, sig, st, text) => chief = true;
        bea.Pass();
        Until(() => seen.Count == 1);
        // No train: signal -1 and state 0.
        Assert.Equal(("bea", -1, 0, "No llevas tren en la sala"), seen[0]);
        Assert.False(chief);
    }

    [Fact]
    public void PushToTalkReachesTheOtherSpeaker()
    {
        var tone = new ToneDevice();
        var was = RadioAudio.Device;
        // Device is static, so it is restored in finally even if the test fails.
        RadioAudio.Device = tone;
        try
        {
            using var form = new Form();
            var ana = Join("ana");
            var bea = Join("bea");
            using var talk = new RoomRadio(ana, form, "ana") { Bands = () => null, Choices = () => new[] { "*" } };
            using var hear = new RoomRadio(bea, form, "bea") { Bands = () => null, Choices = () => new[] { "*" } };
            // Talking starts only once bea shows up as a listener.
            Until(() => hear.Listeners.Contains("bea"));
            talk.Talk(true);
            Until(() => tone.Blocks >= 2);
            Assert.Equal("ana", hear.Speaking);
            talk.Talk(false);
            Until(() => hear.Speaking == null);
            Assert.Equal(RadioAudio.Block, tone.Last.Length);
            // The last block has the full block length and at least one non-zero sample.
            Assert.Contains(tone.Last, b => b != 0);
        }
        finally { RadioAudio.Device = was; }
    }
}
