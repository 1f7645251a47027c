namespace SelectOR.Tests;

// La ruta de prueba: vía 0 (andén de Alameda) hasta la aguja 2; de ella, recto la vía 1 (andén de Bosque,
// tope al final) y desviada la vía 2, un apartadero.
public class SchematicTests
{
    static readonly RouteGraph G = RouteGraph.Load(RouteDataTests.Route);
    static readonly RoomMapGeo Geo = RoomMapGeo.Build(G, RouteDataTests.Route);
    static int EdgeOf(int vec) => Array.FindIndex(G.Edges, e => e.Vec == vec);

    [Fact]
    public void ZonesAreTheStationsAndTheLineBetweenThem()
    {
        var zs = Schematic.Zones(G);
        Assert.Equal(new[] { ("Alameda", false), ("Bosque", false), ("Línea Alameda – Bosque", true) }, zs.Select(z => (z.Name, z.Line)));
        Assert.True(zs[2].Anchors.Count >= 4);
    }

    [Fact]
    public void StationSchematicHasItsTracksSwitchPlatformAndSignals()
    {
        var s = Schematic.Build(G, Geo, "Alameda");
        Assert.Equal(new[] { 5, 6, 7 }, s.Tracks.Select(t => G.Edges[t.Edge].Vec).OrderBy(v => v));
        var sw = Assert.Single(s.Switches);
        Assert.Equal((2, EdgeOf(6)), (sw.Node, sw.LegEdge[sw.Straight]));
        var pl = Assert.Single(s.Platforms);
        Assert.Equal(("Vía 1", "Alameda"), (pl.Label, pl.Station));
        // el apartadero sale hacia el norte: fila de arriba; la vía general sigue en la suya
        var row = s.Tracks.ToDictionary(t => G.Edges[t.Edge].Vec, t => t.RowIdx);
        Assert.True(row[7] < row[5] && row[5] == row[6]);
        Assert.Equal(2, s.Signals.Count);
        Assert.All(s.Signals, q => Assert.Equal(row[5] * Schematic.Row, q.At.Y));
        Assert.Equal(new[] { -1, 1 }, s.Signals.Select(q => q.Face).OrderBy(f => f));
    }

    [Fact]
    public void JunctionNearerAnotherStationIsLeftToIt()
    {
        var s = Schematic.Build(G, Geo, "Bosque");
        Assert.Empty(s.Switches);
        Assert.Equal("Alameda", Assert.Single(s.Exits).Station);
        Assert.Single(s.Buffers);
    }

    [Fact]
    public void TrayectosFindTheLineBetweenTheStations()
    {
        var t = Assert.Single(Trayectos.Build(G, Schematic.Zones(G)));
        Assert.Equal(("Línea Alameda – Bosque", "Alameda", "Bosque"), (t.Name, t.A, t.B));
        Assert.Contains(t.Vias, v => v.Items.Any(i => i.Vec == 6 && i.ToB));
    }

    [Fact]
    public void OptionsGoFromASignalToTheNextOneAndToTheBuffer()
    {
        // la entrada de Alameda (vía 0, hacia la aguja) y una salida supuesta en la vía 1 en el mismo sentido
        var sbe = new Dictionary<int, List<(double off, int dir, int obj)>>
        {
            [EdgeOf(5)] = new() { (380, 1, 1) }, [EdgeOf(6)] = new() { (300, 1, 2) },
        };
        var o = SchematicCircuits.Options(G, sbe, EdgeOf(5), 380, 1, 3000);
        Assert.Equal(new[] { (2, 0, 320.0), (-1, 1, 258.0) }, o.Select(x => (x.Dest, x.Switches.Single().pos, Math.Round(x.Len))));
        Assert.Equal((2, 0), o[0].Switches[0]);
    }

    [Fact]
    public void RouteSchemaLeavesOutAZoneThatFailsAndPlacesTheOthers()
    {
        var log = new List<string>();
        var zs = Schematic.Zones(G).Append(new Schematic.Zone { Name = "Cerrada" }).ToList();
        var r = Schematic.RouteZones(G, Geo, "Ruta", zs, log.Add, "Alameda", false);
        Assert.Equal(new[] { "Alameda", "Línea Alameda – Bosque", "Bosque" }, r.Parts.Select(p => p.Station));
        Assert.Contains("Cerrada: sin esquema", log);
        // la línea principal de izquierda a derecha, sin pisarse, con hilos entre ellas
        Assert.True(r.Parts[0].Bounds.Right < r.Parts[1].Bounds.Left && r.Parts[1].Bounds.Right < r.Parts[2].Bounds.Left);
        Assert.True(r.Links.Count >= 2);
    }
}
