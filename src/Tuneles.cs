using Orts.Formats.Msts;

namespace SelectOR;

/// <summary>Tramos de túnel de la ruta: las secciones del .tdb cuya forma de vía es de túnel (TunnelShape en tsection.dat).</summary>
public static class Tuneles
{
    public sealed class Tunnel { public int E; public double A, B; }   // arista y tramo (A &lt; B)

    public static Task<List<Tunnel>> For(string routeDir, RouteGraph g) => Task.Run(() =>
    {
        var list = new List<Tunnel>();
        var tdbPath = Directory.GetFiles(routeDir, "*.tdb").FirstOrDefault();
        if (tdbPath == null || !(TrackGeometry.Sections(routeDir) is TrackSectionsFile ts)) return list;
        var nodes = new TrackDatabaseFile(tdbPath).TrackDB.TrackNodes;
        for (int e = 0; e < g.Edges.Length; e++)
        {
            var v = g.Edges[e].Vec > 0 && g.Edges[e].Vec < nodes.Length ? nodes[g.Edges[e].Vec]?.TrVectorNode : null;
            if (v == null) continue;
            double at = 0, len = g.Edges[e].Len;
            foreach (var s in v.TrVectorSections)
            {
                double l = TrackGeometry.Length(ts, s.SectionIndex);
                if (ts.TrackShapes.TryGetValue(s.ShapeIndex, out var sh) && sh.TunnelShape && l > 0)
                {
                    double a = Math.Min(at, len), b = Math.Min(at + l, len);
                    if (list.Count > 0 && list[^1].E == e && list[^1].B >= a - 0.01) list[^1].B = b;   // seguidos: uno solo
                    else list.Add(new Tunnel { E = e, A = a, B = b });
                }
                at += l;
            }
        }
        return list;
    });
}
