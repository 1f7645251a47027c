namespace SelectOR;

/// <summary>
/// Proyección del mundo del simulador: el mundo es una homolosina de Goode interrumpida (esfera de
/// radio 6 370 997 m) cortada en cuadros de 2048 m. Coordenadas del mundo = cuadro × 2048 + local
/// (x este, z norte); el cuadro (-16385, 16385) toca la esquina superior izquierda del mapa
/// (-20 015 000, 8 673 000).
/// </summary>
public static class OrGeo
{
    const double R = 6370997, Tile = 2048, UlX = -20015000, UlY = 8673000, Off = 16385 * Tile;
    const double PhiT = 0.71098824738, MollK = 0.0528035274542, Deg = Math.PI / 180;   // 40°44'11.8"
    static readonly double Sq2 = Math.Sqrt(2), MollX = 2 * Math.Sqrt(2) / Math.PI;
    // Lóbulos: (de, hasta, meridiano central) en grados; norte y sur.
    static readonly (double From, double To, double Mid)[] North = { (-180, -40, -100), (-40, 180, 30) },
        South = { (-180, -100, -160), (-100, -20, -60), (-20, 80, 20), (80, 180, 140) };

    /// <summary>Latitud/longitud (grados WGS84) del punto del mundo (wx, wz); false fuera del mapa.</summary>
    public static bool TryLatLon(double wx, double wz, out double lat, out double lon)
    {
        lat = lon = double.NaN;
        double x = wx + Off + UlX, y = wz - Off + UlY;
        if (double.IsNaN(x) || double.IsNaN(y)) return false;
        double phi, kx;
        if (Math.Abs(y) <= R * PhiT) { phi = y / R; kx = R * Math.Cos(phi); }
        else
        {
            double s = (y / R + Math.Sign(y) * MollK) / Sq2;
            if (Math.Abs(s) > 1) return false;
            double th = Math.Asin(s), q = (2 * th + Math.Sin(2 * th)) / Math.PI;
            if (Math.Abs(q) > 1) return false;
            phi = Math.Asin(q); kx = MollX * R * Math.Cos(th);
        }
        foreach (var (from, to, mid) in phi >= 0 ? North : South)
        {
            if (x < R * from * Deg || x > R * to * Deg) continue;
            if (kx < 1e-9) return false;
            double l = mid + (x - R * mid * Deg) / kx / Deg;
            if (l < from - 1e-9 || l > to + 1e-9) return false;   // en un hueco entre lóbulos
            lat = phi / Deg; lon = l;
            return true;
        }
        return false;
    }

    /// <summary>Punto del mundo de (lat, lon); false si no es una posición válida. El mundo es uno
    /// para todas las rutas: routeDir no cambia el resultado.</summary>
    public static bool TryWorld(string routeDir, double lat, double lon, out double wx, out double wz)
    {
        wx = wz = double.NaN;
        if (!(Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180)) return false;
        double phi = lat * Deg, x, y;
        var lobe = (phi >= 0 ? North : South).First(b => lon <= b.To);
        if (Math.Abs(phi) <= PhiT) { x = R * (lon - lobe.Mid) * Deg * Math.Cos(phi); y = R * phi; }
        else
        {
            double th = phi, t = Math.PI * Math.Sin(phi);
            for (int i = 0; i < 50; i++)   // Newton: 2θ + sen 2θ = π sen φ
            {
                double d = 2 + 2 * Math.Cos(2 * th);
                if (d < 1e-12) break;
                double dt = (2 * th + Math.Sin(2 * th) - t) / d;
                th -= dt;
                if (Math.Abs(dt) < 1e-13) break;
            }
            x = MollX * R * (lon - lobe.Mid) * Deg * Math.Cos(th);
            y = R * (Sq2 * Math.Sin(th) - Math.Sign(phi) * MollK);
        }
        wx = x + R * lobe.Mid * Deg - UlX - Off;
        wz = y - UlY + Off;
        return true;
    }
}
