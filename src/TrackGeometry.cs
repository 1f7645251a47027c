using Orts.Formats.Msts;

namespace SelectOR;

/// <summary>
/// Geometría de las vías del .tdb: las secciones de tsection.dat (rectas y curvas) y, con ellas,
/// la polilínea en coordenadas del mundo de cada nodo vector.
/// </summary>
public static class TrackGeometry
{
    /// <summary>El tsection.dat de la ruta (GLOBAL y, encima, el propio de la ruta); null si no hay ninguno.</summary>
    public static object Sections(string routeDir)
    {
        TrackSectionsFile all = null;
        foreach (var f in new[] { Path.Combine(routeDir, "..", "..", "GLOBAL", "tsection.dat"), Path.Combine(routeDir, "tsection.dat"), Path.Combine(routeDir, "OpenRails", "tsection.dat") })
        {
            if (!File.Exists(f)) continue;
            var t = new TrackSectionsFile(f);
            if (all == null) all = t;
            else foreach (var kv in t.TrackSections) all.TrackSections[kv.Key] = kv.Value;
        }
        return all;
    }

    /// <summary>Largo en metros de una sección (0 si tsection.dat no la tiene).</summary>
    public static double Length(TrackSectionsFile ts, uint idx)
        => ts != null && ts.TrackSections.TryGetValue(idx, out var s) ? s.Curved ? s.Radius * Math.Abs(s.Angle) * Math.PI / 180 : s.Length : 0;

    /// <summary>
    /// Puntos del mundo (x este, z norte) de un nodo vector: el comienzo de cada sección, los
    /// intermedios de las curvas cada 5 m como mucho y el final de la última. Rumbo AY: 0 al norte,
    /// creciendo hacia el este; un ángulo de curva positivo gira a la derecha.
    /// </summary>
    public static List<(double X, double Z)> Points(TrVectorNode v, TrackSectionsFile ts)
    {
        var pts = new List<(double X, double Z)>();
        var secs = v.TrVectorSections;
        for (int i = 0; i < secs.Length; i++)
        {
            var s = secs[i];
            double x = s.TileX * 2048.0 + s.X, z = s.TileZ * 2048.0 + s.Z, h = s.AY;
            pts.Add((x, z));
            bool last = i == secs.Length - 1;
            TrackSection sec = null;
            if (ts == null || !ts.TrackSections.TryGetValue(s.SectionIndex, out sec)) continue;
            if (!sec.Curved) { if (last) pts.Add((x + sec.Length * Math.Sin(h), z + sec.Length * Math.Cos(h))); continue; }
            double sg = Math.Sign(sec.Angle), a = Math.Abs(sec.Angle) * Math.PI / 180, r = sec.Radius;
            double cx = x + sg * r * Math.Cos(h), cz = z - sg * r * Math.Sin(h);   // centro, a la derecha o a la izquierda
            int n = Math.Max(1, (int)Math.Ceiling(r * a / 5));
            for (int k = 1; k < (last ? n + 1 : n); k++)
            {
                double hk = h + sg * a * k / n;
                pts.Add((cx - sg * r * Math.Cos(hk), cz + sg * r * Math.Sin(hk)));
            }
        }
        return pts;
    }
}
