/*
 * Renders the test route's station schematic and its route board to bitmaps, then checks that the
 * hit-testing functions find each switch and signal at the screen point where it was drawn. The
 * graph and geometry are built once for all tests. Live supplies a fixed state: every switch at
 * position 1, none locked, aspect 0, and each figure taken from a state array that is left unset.
 * The last test sets one head's aspect byte and reads the colour of the lamp it lights.
 */
namespace SelectOR.Tests;

public class DrawTests
{
    static readonly RouteGraph G = RouteGraph.Load(RouteDataTests.Route);
    static readonly RoomMapGeo Geo = RoomMapGeo.Build(G, RouteDataTests.Route);

    static SchematicLive Live() => new SchematicLive
    {
        SwitchPos = o => 1, Locked = o => false, Aspect = s => 0,
        Figure = s => RoomMapDraw.ShowFigure(Geo, null, new byte[2 * Geo.Heads.Count], s),   // todas en parada
    };

    [Fact]
    public void StationSchematicMarksItsSwitchAndSignalsWhereLaidOut()
    {
        var s = Schematic.Build(G, Geo, "Alameda");
        Assert.NotEmpty(s.Switches);
        Assert.NotEmpty(s.Signals);
        float zoom = 2;
        // Puts the top-left corner of the bounds at (160, 140) on screen, and the bitmap adds 320
        // × 280 so the margins match on both sides. For example, bounds starting at x = 10 give
        // origin.X = 160 − 10 × 2 = 140.
        var origin = new PointF(160 - s.Bounds.Left * zoom, 140 - s.Bounds.Top * zoom);
        using var bmp = new Bitmap((int)(s.Bounds.Width * zoom) + 320, (int)(s.Bounds.Height * zoom) + 280);
        using (var g = Graphics.FromImage(bmp)) SchematicDraw.Draw(g, s, Live(), origin, zoom, new Rectangle(Point.Empty, bmp.Size));
        bmp.Save("/tmp/draw-station.png");
        // Maps a schematic point to the screen with the same origin and zoom the draw used.
        Point Scr(PointF p) => Point.Round(new PointF(origin.X + p.X * zoom, origin.Y + p.Y * zoom));
        foreach (var w in s.Switches)
        {
            // Within 4 px of the switch's screen point, SwitchesAt must return that switch's node,
            // and its pixel must differ from the background.
            Assert.Contains(SchematicDraw.SwitchesAt(s, origin, zoom, Scr(w.At), 4), q => q.node == w.Node);
            Assert.NotEqual(SchematicDraw.Bg.ToArgb(), bmp.GetPixel(Scr(w.At).X, Scr(w.At).Y).ToArgb());   // la aguja está pintada
            Assert.Contains(SchematicDraw.NumbersDrawn(s), n => n.num == SchematicDraw.SwitchLabel(s, w.Node));
        }
        foreach (var sg in s.Signals)
        {
            // Pos is passed as a screen point without conversion, while the foot At is converted
            // with Scr first.
            Assert.Same(sg, SchematicDraw.SignalAt(s, Point.Round(sg.Pos), 0));
            Assert.Same(sg, SchematicDraw.SignalAt(s, Scr(sg.At), 4));   // la caja llega al pie, sobre la vía
        }
    }

    [Fact]
    public void RouteBoardFindsSwitchAndSignalsAfterADraw()
    {
        var b = RouteBoard.Build(G, Geo);
        Assert.Null(RouteBoardDraw.SwitchAt(b, Point.Empty, 6));   // sin dibujo no hay transformación
        float zoom = 1.2f;
        var origin = new PointF(80 - b.Bounds.Left * zoom, 80 - b.Bounds.Top * zoom);
        using var bmp = new Bitmap((int)(b.Bounds.Width * zoom) + 160, (int)(b.Bounds.Height * zoom) + 160);
        using (var g = Graphics.FromImage(bmp)) RouteBoardDraw.Draw(g, b, Live(), origin, zoom, new Rectangle(Point.Empty, bmp.Size));
        bmp.Save("/tmp/draw-board.png");
        var w = b.Switches.Single();
        // A point 3 px right of the switch still lies within the 6 px radius.
        Assert.Same(w, RouteBoardDraw.SwitchAt(b, Point.Round(new PointF(origin.X + w.At.X * zoom + 3, origin.Y + w.At.Y * zoom)), 6));
        Assert.NotEmpty(b.Signals);
        // P is passed as a screen point unconverted, as Pos is for the station schematic.
        foreach (var sg in b.Signals) Assert.Same(sg, RouteBoardDraw.SignalAt(b, Point.Round(sg.P), 0));
        Assert.Equal(new[] { "Alameda", "Bosque" }, RouteBoardDraw.StationLabels(b).Select(l => l.name).OrderBy(n => n));
    }

    [Fact]
    public void AspectByteGivesTheColourOfTheLitLamp()
    {
        // Only signals whose entry head has a Look can show a lamp. The state array holds two
        // bytes per head, with the aspect in byte 2 × h.
        var sig = Geo.Signals.First(q => Geo.Heads[Geo.SignalEntryOf(q)].Look != null);
        var states = new byte[2 * Geo.Heads.Count];
        int h = Geo.SignalEntryOf(sig);
        Color Lit(byte aspect)
        {
            states[2 * h] = aspect;
            var (look, st) = RoomMapDraw.ShowFigure(Geo, null, states, sig).Heads[0];
            // The colour comes from the look's Col, at the Light of the single entry in the states
            // of the chosen state.
            return look.Col[look.States[st].Single().Light];
        }
        Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), Lit(2).ToArgb());   // vía libre: el foco verde (que parpadea)
        Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), Lit(0).ToArgb());   // parada: el rojo
    }
}
