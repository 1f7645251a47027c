using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.Json;
using WinFormsTextRenderer = System.Windows.Forms.TextRenderer;
using TFlags = System.Windows.Forms.TextFormatFlags;

namespace SelectOR;

/// <summary>
/// Mapa de una infracción: el tramo de vía alrededor del punto (±2 km), con los
/// límites de velocidad, el fragmento de la infracción y lo que llevaba el tren.
/// Se puede pasar a un JSON compacto y reconstruir a partir de él.
/// </summary>
public sealed class InfrMap
{
    static readonly Color Bg = Color.FromArgb(30, 34, 38);
    // Igual que Theme.Red (infracción): el mapa casa con el resto del panel de ocupado.
    static readonly Color Red = Color.FromArgb(239, 83, 80);

    public double[] X = Array.Empty<double>();   // m proyectados de cada punto del tramo
    public double[] Y = Array.Empty<double>();
    public double[] D = Array.Empty<double>();   // m desde el arranque de la ventana, crecientes
    public double Len;                            // largo de la ventana (m)
    public double DInf;                           // dónde empieza el fragmento
    public double DEnd;                           // dónde acaba
    public readonly List<(double d, double kmh)> Limits = new();
    public double InitKmh = double.NaN;           // límite vigente al entrar en la ventana
    public bool InitFromMonitor;                  // ese límite lo ha mandado el cliente
    public double TrainKmh = double.NaN;          // lo que llevaba el tren en la infracción
    /// <summary>Vías del entorno, dibujadas de fondo.</summary>
    public readonly List<(float[] X, float[] Y)> Context = new();

    /// <summary>Límite vigente a una distancia dada; double.NaN si no se conoce.</summary>
    public double LimitAt(double d)
    {
        double kmh = InitKmh;
        foreach (var (ld, lk) in Limits) { if (ld > d + 0.01) break; kmh = lk; }
        return kmh;
    }

    /// <summary>Construye el mapa del tramo: el recorrido real entre el punto de parada
    /// (p.D0 o, si el cliente lo manda, las coordenadas en vivo) y p.D1, sacado de las
    /// vías de esta ruta con un RoadBook; ±2 km de margen y las vías cercanas como
    /// contexto. null + motivo si no se puede.</summary>
    public static (InfrMap? Map, string? Err) Build(RouteGraph g, string dir, InfrPlace p)
    {
        // La traza guardada del tren; el recorrido se clava en el punto de parada
        // (gps o D0) y en D1, y se sigue la vía entre medias.
        var path = MainMenuForm.DecodePolyline(p.Trail);
        if (path.Count < 2) return (null, I18n.T("El tramo guardado no se entiende."));
        var cum = new double[path.Count];
        for (int i = 1; i < path.Count; i++)
            cum[i] = cum[i - 1] + LiveMates.Haversine(path[i - 1].Lat, path[i - 1].Lon, path[i].Lat, path[i].Lon);

        // Live coordinates, when both are present, take the place of D0; if either is NaN the stop
        // point is placed on the trail from D0.
        var d0 = !double.IsNaN(p.Lat) && !double.IsNaN(p.Lon) ? (p.Lat, p.Lon) : Place(p.D0);
        var d1 = Place(p.D1);
        // Punto de la traza a una distancia dada.
        (double Lat, double Lon) Place(double d0)
        {
            var d = Math.Max(0, Math.Min(cum[^1], d0));            // fuera de la traza → se clava en su punta
            // Linear scan for the first segment whose end reaches d; i starts at 1 and stops at
            // the last index, so [i-1, i] is always a valid segment when the trail has at least
            // two points.
            int i = 1; while (i < cum.Length - 1 && cum[i] < d) i++;
            // Repeated trail points give a zero-length span; t falls back to 0 so the start of
            // that span is returned instead of dividing by zero.
            double span = cum[i] - cum[i - 1], t = span > 0 ? (d - cum[i - 1]) / span : 0;
            return (path[i - 1].Lat + (path[i].Lat - path[i - 1].Lat) * t,
                    path[i - 1].Lon + (path[i].Lon - path[i - 1].Lon) * t);
        }

        // RoadBook sobre las vías de la ruta: un punto de la traza cada 250 m,
        // pegado a la vía más cercana.
        var book = new RoadBook();
        book.Reset(dir);
        book.Graph = g;
        // Samples the trail about every 250 m of cumulative distance, and always the last point,
        // so the end of the trail is never dropped. nextAt moves on from the taken point, so a 600
        // m gap between points still yields only one sample.
        int npts = 0; { double nextAt = 0;
            for (int i = 0; i < path.Count; i++)
                if (cum[i] >= nextAt || i == path.Count - 1) { if (book.AddPoint(path[i].Lat, path[i].Lon, 40)) npts++; nextAt = cum[i] + 250; }
        }
        // Only points that AddPoint accepts (within the 40 given to it) are counted; with fewer
        // than two there is no path to plan.
        if (npts < 2) return (null, I18n.T("El tramo no coincide con las vías de esta ruta (¿otra versión?)."));
        book.Replan();
        if (!book.HasPlan || book.TotalLen < 50)
            return (null, I18n.T("No se ha podido seguir el tramo por las vías de la ruta."));

        // El recorrido COMPLETO del RoadBook (contexto) y, para el perfil, la ventana
        // que importa: ±2 km del punto de parada y del final.
        var ns = (int)Math.Ceiling(book.TotalLen / 8d) + 1;
        var xs = new double[ns]; var ys = new double[ns]; var ds = new double[ns];
        for (int i = 0; i < ns; i++) { double d = Math.Min(book.TotalLen, i * 8d);
            var w = book.LatLonAt(d); var q = g.Proj(w.Lat, w.Lon); xs[i] = q.X; ys[i] = q.Y; ds[i] = d; }

        // Distancia del recorrido más cercana a un punto, a partir de «from».
        double T(double lat, double lon, double from) {
            var q = g.Proj(lat, lon); double best = double.MaxValue, bd = from;
            for (int i = 0; i < ns; i++) if (ds[i] >= from) {
                double dd = (xs[i] - q.X) * (xs[i] - q.X) + (ys[i] - q.Y) * (ys[i] - q.Y);
                if (dd < best) { best = dd; bd = ds[i]; }
            }
            return bd;
        }
        // The end is searched from dInf onward so it never falls before the stop point on a route
        // that loops or doubles back, and it is clamped to at least dInf.
        double dInf = T(d0.Lat, d0.Lon, 0), dEnd = Math.Max(dInf, T(d1.Lat, d1.Lon, dInf));
        // The window runs 2 km either side of the stop point, and at least 200 m past the end of
        // the fragment, clamped to the plan. Example: dInf=500, dEnd=3000, TotalLen=5000 gives
        // lo=0 and hi=3200.
        double lo = Math.Max(0, dInf - 2000), hi = Math.Min(book.TotalLen, Math.Max(dInf + 2000, dEnd + 200));
        var m = new InfrMap { TrainKmh = p.MaxKmh };
        var px = new List<double>(); var py = new List<double>(); var pd = new List<double>();
        for (int i = 0; i < ns; i++)
            if (ds[i] >= lo - 0.01 && ds[i] <= hi + 0.01) { px.Add(xs[i]); py.Add(ys[i]); pd.Add(ds[i] - lo); }
        if (px.Count < 2) return (null, I18n.T("No se ha podido seguir el tramo por las vías de la ruta."));
        m.X = px.ToArray(); m.Y = py.ToArray(); m.D = pd.ToArray(); m.Len = hi - lo;
        m.DInf = dInf - lo; m.DEnd = dEnd - lo;
        // This assumes LimitsAhead is ordered by distance: each limit at or before lo overwrites
        // InitKmh, so the last of them is the one in force on entry.
        foreach (var (d, v) in book.LimitsAhead)
        {
            if (d <= lo + 0.01) m.InitKmh = v;                       // vigente al entrar
            else if (d <= hi) m.Limits.Add((d - lo, v));
        }
        // Si la vía no da límite al entrar ni antes del fragmento, vale el que
        // mandó el cliente para ese punto.
        if (double.IsNaN(m.InitKmh) && !double.IsNaN(p.LimitKmh) && !m.Limits.Any(l => l.d <= m.DInf))
        { m.InitKmh = p.LimitKmh; m.InitFromMonitor = true; }

        // Contexto: las vías de la ruta que tocan el recuadro del tramo + 400 m.
        double xMin = m.X.Min() - 400, xMax = m.X.Max() + 400, yMin = m.Y.Min() - 400, yMax = m.Y.Max() + 400;
        // An edge is kept if any of its vertices falls inside the box; an edge that only crosses
        // the box without a vertex inside it is left out.
        foreach (var e in g.Edges)
            if (e.X != null && e.X.Length >= 2 && Enumerable.Range(0, e.X.Length)
                    .Any(i => e.X[i] >= xMin && e.X[i] <= xMax && e.Y[i] >= yMin && e.Y[i] <= yMax))
                m.Context.Add((e.X, e.Y));
        return (m, null);
    }

    // ---- JSON compacto: coordenadas enteras relativas al primer punto ----
    public Dictionary<string, object> ToCompact(double step = 20, int ctxPts = 260)
    {
        var x0 = X[0]; var y0 = Y[0];
        var mx = new List<int>(); var my = new List<int>();
        double last = -1e9;
        for (int i = 0; i < X.Length; i++)
            if (D[i] - last >= step - 0.01 || i == X.Length - 1)
            { mx.Add((int)Math.Round(X[i] - x0)); my.Add((int)Math.Round(Y[i] - y0)); last = D[i]; }
        // contexto desde el centro del recorrido, simplificado, con techo de puntos
        var ctx = new List<int[]>(); int used = 0;
        var cx = (X.Min() + X.Max()) / 2; var cy = (Y.Min() + Y.Max()) / 2;
        // Lines are taken nearest first, by the closest vertex to the centre of the box, so the
        // point cap drops the farthest lines first.
        foreach (var l in Context.OrderBy(c => c.X.Zip(c.Y, (a, b) => (a - cx) * (a - cx) + (b - cy) * (b - cy)).Min()))
        {
            var keep = Simplify(l.X, l.Y, 6);
            // A line that would go over the cap is skipped rather than cut; smaller lines further
            // out can still fit.
            if (used + keep.Count > ctxPts) continue;
            var flat = new int[keep.Count * 2];
            for (int i = 0; i < keep.Count; i++) { flat[2 * i] = (int)Math.Round(l.X[keep[i]] - x0); flat[2 * i + 1] = (int)Math.Round(l.Y[keep[i]] - y0); }
            ctx.Add(flat); used += keep.Count;
        }
        var r = new Dictionary<string, object>
        {
            ["x"] = mx, ["y"] = my,
            ["len"] = (int)Math.Round(Len), ["di"] = (int)Math.Round(DInf), ["de"] = (int)Math.Round(DEnd),
            ["lim"] = Limits.Select(l => new[] { (int)Math.Round(l.d), (int)Math.Round(l.kmh) }).ToList(),
            ["ctx"] = ctx,
        };
        // The entry limit is written only when known; FromCompact leaves InitKmh as NaN when "ini"
        // is missing.
        if (!double.IsNaN(InitKmh)) r["ini"] = (int)Math.Round(InitKmh);
        if (InitFromMonitor) r["mon"] = 1;
        return r;
    }

    public static InfrMap? FromCompact(string json, double trainKmh)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            static int[] Ints(string k, JsonElement r)
                => r.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Select(v => v.GetInt32()).ToArray() : Array.Empty<int>();
            var ax = Ints("x", r); var ay = Ints("y", r);
            // X and Y must have the same count and at least two points; otherwise there is no
            // route.
            if (ax.Length < 2 || ax.Length != ay.Length) return null;
            var m = new InfrMap { TrainKmh = trainKmh };
            m.X = ax.Select(v => (double)v).ToArray(); m.Y = ay.Select(v => (double)v).ToArray();
            // Las distancias se rehacen sobre los puntos y se escalan al largo guardado.
            var cum = new double[ax.Length];
            for (int i = 1; i < cum.Length; i++) cum[i] = cum[i - 1] + Math.Sqrt((m.X[i] - m.X[i - 1]) * (m.X[i] - m.X[i - 1]) + (m.Y[i] - m.Y[i - 1]) * (m.Y[i] - m.Y[i - 1]));
            double len = r.TryGetProperty("len", out var el) ? el.GetDouble() : cum[^1];
            // The stored points are rounded and thinned, so the sum of their distances differs
            // from the true length. Scaling by len keeps di, de and the limit distances on the
            // same scale. Example: sum 3950 and len 4000 gives k≈1.0127.
            double k = cum[^1] > 0 ? len / cum[^1] : 1;
            for (int i = 0; i < cum.Length; i++) cum[i] *= k;
            m.D = cum; m.Len = len;
            m.DInf = r.TryGetProperty("di", out var di) ? di.GetDouble() : 0;
            m.DEnd = r.TryGetProperty("de", out var de) ? de.GetDouble() : m.DInf;
            if (r.TryGetProperty("lim", out var lim) && lim.ValueKind == JsonValueKind.Array)
                foreach (var l in lim.EnumerateArray()) if (l.GetArrayLength() >= 2) m.Limits.Add((l[0].GetDouble(), l[1].GetDouble()));
            if (r.TryGetProperty("ini", out var ini)) m.InitKmh = ini.GetDouble();
            // Only the presence of "mon" counts; its value is not read.
            m.InitFromMonitor = r.TryGetProperty("mon", out _);
            if (r.TryGetProperty("ctx", out var ctx) && ctx.ValueKind == JsonValueKind.Array)
                foreach (var l in ctx.EnumerateArray())
                {
                    var f = l.EnumerateArray().Select(q => (float)q.GetInt32()).ToArray();
                    // Context is stored flat as x,y pairs; fewer than two points cannot be drawn,
                    // and an odd last value is dropped.
                    if (f.Length >= 4) { var xs = new float[f.Length / 2]; var ys = new float[f.Length / 2];
                        for (int i = 0; i < xs.Length; i++) { xs[i] = f[2 * i]; ys[i] = f[2 * i + 1]; }
                        m.Context.Add((xs, ys)); }
                }
            return m;
        }
        catch { return null; }
    }

    static List<int> Simplify(float[] x, float[] y, double tol)
    {
        // Douglas-Peucker recursivo
        var keep = new List<int> { 0 };
        void Rec(int a, int b)
        {
            double worst = 0; int wi = -1;
            double vx = x[b] - x[a], vy = y[b] - y[a];
            double len2 = vx * vx + vy * vy;
            for (int i = a + 1; i < b; i++)
            {
                // Distance to the segment, not to the infinite line: t is clamped to [0,1]. If a
                // and b coincide, the distance is measured to a.
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((x[i] - x[a]) * vx + (y[i] - y[a]) * vy) / len2)) : 0;
                double ex = x[a] + t * vx - x[i], ey = y[a] + t * vy - y[i];
                double d2 = ex * ex + ey * ey;
                if (d2 > worst) { worst = d2; wi = i; }
            }
            // Splits at the farthest point while it lies more than tol away. Indices are added
            // between the two recursive calls, so keep stays in ascending order.
            if (wi >= 0 && worst > tol * tol) { Rec(a, wi); keep.Add(wi); Rec(wi, b); }
        }
        // A one-point line keeps only index 0.
        if (x.Length > 1) { Rec(0, x.Length - 1); keep.Add(x.Length - 1); }
        return keep;
    }

    /// <summary>Color de un límite por rangos de velocidad; gris si no se conoce.</summary>
    public static Color LimitColor(double kmh) => double.IsNaN(kmh) ? Color.FromArgb(150, 158, 166) :
        kmh <= 30 ? Color.FromArgb(239, 83, 80) :       // rojo
        kmh <= 50 ? Color.FromArgb(255, 138, 101) :     // naranja fuerte
        kmh <= 70 ? Color.FromArgb(255, 183, 77) :      // naranja
        kmh <= 90 ? Color.FromArgb(255, 213, 79) :      // amarillo
        kmh <= 110 ? Color.FromArgb(205, 220, 57) :     // amarillo-verde
        kmh <= 140 ? Color.FromArgb(102, 187, 106) :    // verde
        kmh <= 180 ? Color.FromArgb(77, 182, 172) :     // verde-azulado
        Color.FromArgb(100, 181, 246);                  // azul: alta velocidad

    static string K(double kmh) => Math.Round(kmh).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>Mapa: el recorrido rotado para que la marcha vaya a la derecha, las
    /// vías del entorno de fondo, el fragmento en rojo, la vía coloreada por límite,
    /// carteles de velocidad, el punto de la infracción, escala y norte.</summary>
    public void PaintMap(Graphics g, Rectangle r, Font fSmall, Font fBold, float k)
    {
        // The incoming clip is saved and restored at the end, since everything below is clipped to
        // the rounded frame.
        var gr = g.Clip;
        using (var path = Theme.Round(r, (int)(8 * k)))
        {
            using var br = new SolidBrush(Bg);
            g.FillPath(br, path);
            g.SetClip(path);
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Se rota para que la dirección de marcha (del primer al último punto)
        // apunte a la derecha.
        int a = 0, b = X.Length - 1;
        // The angle uses only the first and last points, so a loop whose ends coincide is left
        // with an arbitrary angle of about 0.
        double ang = Math.Atan2(Y[b] - Y[a], X[b] - X[a]);
        double ca = Math.Cos(-ang), sa = Math.Sin(-ang);
        double cx0 = (X.Min() + X.Max()) / 2, cy0 = (Y.Min() + Y.Max()) / 2;
        // mx, my and sc start at zero and are set only after the bounds pass below; P must not be
        // used for drawing before that.
        double mx = 0, sc = 0, my = 0;
        PointF P(double px, double py)
        {
            px -= cx0; py -= cy0;
            double x = px * ca - py * sa, y = px * sa + py * ca;
            return new PointF((float)(r.X + r.Width / 2.0 + (x - mx) * sc),
                              (float)(r.Y + r.Height / 2.0 + (y - my) * sc));
        }
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        for (int i = 0; i < X.Length; i++)
        {
            double px = X[i] - cx0, py = Y[i] - cy0;
            double x = px * ca - py * sa, y = px * sa + py * ca;
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
        }
        // A 50 m floor keeps a straight or very short route from blowing up the scale.
        double w = Math.Max(50, maxX - minX), h = Math.Max(50, maxY - minY);
        float pad = 26 * k, padV = 34 * k;
        sc = Math.Min((r.Width - 2 * pad) / w, (r.Height - 2 * padV) / h);
        mx = (minX + maxX) / 2; my = (minY + maxY) / 2;

        // Contexto
        using (var gray = new Pen(Color.FromArgb(78, 86, 94), Math.Max(1f, 1.4f * k)))
            foreach (var (cxs, cys) in Context)
            {
                var pts = new PointF[cxs.Length];
                for (int i = 0; i < cxs.Length; i++) pts[i] = P(cxs[i], cys[i]);
                g.DrawLines(gray, pts);
            }
        // El fragmento, en rojo, por debajo de la vía: ahí es donde el tren
        // estaba en la infracción.
        if (DEnd > DInf + 1)
        {
            // This pen is wider than the black casing and the coloured track, and is drawn before
            // them, so only a red halo shows around the fragment.
            using var fr = new Pen(Color.FromArgb(110, Red), 11 * k) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            var pts = new List<PointF>();
            for (int i = 0; i < D.Length; i++) if (D[i] >= DInf - 0.01 && D[i] <= DEnd + 0.01)
                    pts.Add(P(X[i], Y[i]));
            if (pts.Count > 1) g.DrawLines(fr, pts.ToArray());
        }
        var pr = new PointF[D.Length];
        for (int i = 0; i < D.Length; i++) pr[i] = P(X[i], Y[i]);
        using (var blk = new Pen(Color.FromArgb(14, 16, 18), 7.4f * k) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            g.DrawLines(blk, pr);
        // Tramos coloreados por el límite vigente en su arranque
        for (int i = 1; i < D.Length; i++)
        {
            // Each segment takes the limit in force at its start point.
            var c = LimitColor(LimitAt(D[i - 1]));
            using var pen = new Pen(c, 4.2f * k) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(pen, P(X[i - 1], Y[i - 1]), P(X[i], Y[i]));
        }
        // Marcas de cambio de límite: un tic en la vía, no un cartel a pelo.
        foreach (var (d, v) in Limits)
        {
            // Changes at the very ends of the window get no tick, since their direction could not
            // be sampled 3 m either side.
            if (d <= 0.5 || d >= Len - 0.5) continue;
            var prev = PointAtD(Math.Max(0, d - 3), P); var next = PointAtD(Math.Min(Len, d + 3), P);
            var c = PointAtD(d, P);
            // The tick runs at right angles to the local direction, measured over ±3 m of route.
            double an = Math.Atan2(next.Y - prev.Y, next.X - prev.X) + Math.PI / 2;
            float half = 6.5f * k;
            var a1 = new PointF(c.X + (float)Math.Cos(an) * half, c.Y + (float)Math.Sin(an) * half);
            var a2 = new PointF(c.X - (float)Math.Cos(an) * half, c.Y - (float)Math.Sin(an) * half);
            using (var black = new Pen(Color.FromArgb(14, 16, 18), 4.2f * k)) g.DrawLine(black, a1, a2);
            using (var white = new Pen(Color.White, 2 * k)) g.DrawLine(white, a1, a2);
        }
        // Sentido de la marcha: flecha sobre el último tramo.
        {
            var p1 = P(X[^2], Y[^2]); var p2 = P(X[^1], Y[^1]);
            double an = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
            float s = 9 * k; var tip = new PointF(p2.X + (float)Math.Cos(an) * 4 * k, p2.Y + (float)Math.Sin(an) * 4 * k);
            var b1 = new PointF(tip.X - (float)Math.Cos(an - 0.5) * s, tip.Y - (float)Math.Sin(an - 0.5) * s);
            var b2 = new PointF(tip.X - (float)Math.Cos(an + 0.5) * s, tip.Y - (float)Math.Sin(an + 0.5) * s);
            // The arrow has the colour of the limit in force at the end of the window.
            using var ab = new SolidBrush(LimitColor(LimitAt(Len)));
            g.FillPolygon(ab, new[] { tip, b1, b2 });
        }

        // Carteles de velocidad anclados a su punto de la vía: el vigente al entrar
        // (d=0) y cada cambio. El que ha mandado el cliente va en trazo discontinuo.
        var shown = new List<(double d, double kmh, bool guessed)>();
        if (!double.IsNaN(InitKmh)) shown.Add((0d, InitKmh, InitFromMonitor));
        shown.AddRange(Limits.Select(l => (l.d, l.kmh, false)));
        var placed = new List<PointF>();
        float sr = 10.5f * k;
        // Candidatos de posición del cartel: el primero que esté libre.
        bool Free(PointF c) => !placed.Any(q => Math.Abs(q.X - c.X) < 2 * sr + 3 * k && Math.Abs(q.Y - c.Y) < 2 * sr + 3 * k) &&
            c.X - sr >= r.X + 2 && c.X + sr <= r.Right - 2 && c.Y - sr >= r.Y + 2 && c.Y + sr <= r.Bottom - 2;
        foreach (var (cx, cy, guessed) in shown)
        {
            var node = PointAtD(cx, P);
            float d1 = 22 * k; float d2 = 22 * k + 2 * sr + 4 * k; float di = 2 * sr + 4 * k;
            var cands = new[] { new PointF(node.X, node.Y - d1), new PointF(node.X, node.Y + d1),
                new PointF(node.X, node.Y - d2), new PointF(node.X, node.Y + d2),
                new PointF(node.X + di, node.Y - d1), new PointF(node.X - di, node.Y - d1),
                new PointF(node.X + di, node.Y + d1), new PointF(node.X - di, node.Y + d1),
                new PointF(node.X + di, node.Y - d2), new PointF(node.X - di, node.Y - d2),
                new PointF(node.X + di, node.Y + d2), new PointF(node.X - di, node.Y + d2) };
            var best = cands.FirstOrDefault(Free);
            // A PointF at (0,0) counts as empty, so a free place exactly at the origin is treated
            // as not found. If nothing is free, the first choice is used even if it overlaps.
            if (best.IsEmpty) best = cands[0];
            placed.Add(best);
            using (var lp = new Pen(Color.FromArgb(160, 230, 230, 230), 1f))
                g.DrawLine(lp, node, new PointF(best.X, best.Y + (best.Y < node.Y ? sr : -sr)));
            var rect = new RectangleF(best.X - sr, best.Y - sr, 2 * sr, 2 * sr);
            using var brw = new SolidBrush(guessed ? Color.FromArgb(225, 228, 232) : Color.White);
            g.FillEllipse(brw, rect);
            using var pen = new Pen(Red, 2.6f * k) { DashStyle = guessed ? DashStyle.Dash : DashStyle.Solid };
            g.DrawEllipse(pen, rect.X + 1.3f * k, rect.Y + 1.3f * k, rect.Width - 2.6f * k, rect.Height - 2.6f * k);
            WinFormsTextRenderer.DrawText(g, K(cy), fBold, Rectangle.Round(rect), Color.Black, TFlags.HorizontalCenter | TFlags.VerticalCenter | TFlags.SingleLine | TFlags.NoPadding);
        }
        // Marcador en el punto de parada y, si hay, lo que llevaba el tren.
        {
            var tp = PointAtD(DInf, P);
            float sr2 = 7.5f * k;
            using (var brr = new SolidBrush(Red)) g.FillEllipse(brr, tp.X - sr2, tp.Y - sr2, 2 * sr2, 2 * sr2);
            using (var pws = new Pen(Color.White, 1.8f * k)) g.DrawEllipse(pws, tp.X - sr2, tp.Y - sr2, 2 * sr2, 2 * sr2);
            WinFormsTextRenderer.DrawText(g, "!", fBold, new Rectangle((int)(tp.X - sr2), (int)(tp.Y - sr2), (int)(2 * sr2), (int)(2 * sr2)), Color.White, TFlags.HorizontalCenter | TFlags.VerticalCenter | TFlags.NoPadding);
            if (!double.IsNaN(TrainKmh))
            {
                string s = K(TrainKmh) + " km/h";
                var sz = WinFormsTextRenderer.MeasureText(g, s, fBold, Size.Empty, TFlags.NoPadding);
                var box = new Rectangle((int)(tp.X - sz.Width / 2f - 5 * k), (int)(tp.Y + sr2 + 4 * k), sz.Width + (int)(10 * k), sz.Height + (int)(4 * k));
                if (box.Bottom > r.Bottom - 2) box.Y = (int)(tp.Y - sr2 - 4 * k - box.Height);
                using (var bg = new SolidBrush(Color.FromArgb(220, 60, 24, 24)))
                using (var gp = Theme.Round(box, box.Height / 2)) g.FillPath(bg, gp);
                WinFormsTextRenderer.DrawText(g, s, fBold, box, Color.FromArgb(255, 205, 205), TFlags.HorizontalCenter | TFlags.VerticalCenter | TFlags.NoPadding);
            }
        }
        // Escala en metros y el norte
        {
            var steps = new[] { 100.0, 200, 250, 500, 1000, 2000 };
            double want = r.Width * 0.22 / sc;
            // The largest round length up to 22% of the width; if even 100 m is too long, 100 m is
            // still used.
            double s = steps.LastOrDefault(v => v <= want); if (s <= 0) s = 100;
            float len2 = (float)(s * sc); var s0 = new PointF(r.X + 10 * k, r.Bottom - 10 * k);
            using (var p = new Pen(Color.FromArgb(200, 220, 224, 228), 1.5f * k))
            {
                g.DrawLine(p, s0.X, s0.Y, s0.X + len2, s0.Y);
                g.DrawLine(p, s0.X, s0.Y - 4 * k, s0.X, s0.Y);
                g.DrawLine(p, s0.X + len2, s0.Y - 4 * k, s0.X + len2, s0.Y);
            }
            string lab = s >= 1000 ? (s / 1000).ToString("0", CultureInfo.InvariantCulture) + " km" : s.ToString("0", CultureInfo.InvariantCulture) + " m";
            WinFormsTextRenderer.DrawText(g, lab, fSmall, new Point((int)(s0.X + len2 + 5 * k), (int)(s0.Y - 8 * k)),
                Color.FromArgb(200, 220, 224, 228), TFlags.NoPadding);
        }
        {
            float nx = r.Right - 16 * k, ny = r.Y + 18 * k; float nlen = 9 * k;
            // Norte en el mapa: (0, -1) girado por el ángulo del tramo
            double nux = 0 * ca - -1 * sa, nuy = 0 * sa + -1 * ca;
            var nb = new PointF(nx + (float)nux * nlen, ny + (float)nuy * nlen);
            using (var p = new Pen(Color.FromArgb(210, 220, 224, 228), 1.6f * k) { EndCap = LineCap.ArrowAnchor })
                g.DrawLine(p, nx - (float)nux * nlen * 0.6f, ny - (float)nuy * nlen * 0.6f, nb.X, nb.Y);
            WinFormsTextRenderer.DrawText(g, "N", fSmall, new Point((int)(nb.X + nux * 4 * k - 4 * k), (int)(nb.Y + nuy * 4 * k - 7 * k)), Color.FromArgb(210, 220, 224, 228), TFlags.NoPadding);
        }
        g.Clip = gr;
    }

    /// <summary>Punto del recorrido a una distancia dada (para anclar etiquetas).</summary>
    PointF PointAtD(double d, Func<double, double, PointF> P)
    {
        // Same segment search as Place in Build. d is clamped by t, so points beyond the route sit
        // on its ends.
        int i = 1; while (i < D.Length - 1 && D[i] < d) i++;
        double span = D[i] - D[i - 1], t = span > 0 ? Math.Max(0, Math.Min(1, (d - D[i - 1]) / span)) : 0;
        return P(X[i - 1] + (X[i] - X[i - 1]) * t, Y[i - 1] + (Y[i] - Y[i - 1]) * t);
    }

    /// <summary>Perfil de velocidad: límite a escalones a lo largo del tramo, con el
    /// fragmento sombreado en rojo y lo que llevaba el tren en línea discontinua.</summary>
    public void PaintProfile(Graphics g, Rectangle r, Font fSmall, Font fBold, float k)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var back = Theme.Round(r, (int)(8 * k))) { using var br = new SolidBrush(Bg); g.FillPath(br, back); }
        // The scale starts from 40 and grows to the highest limit or train speed, with 18% of
        // headroom.
        double vmax = 40; foreach (var (_, v) in Limits) vmax = Math.Max(vmax, v);
        if (!double.IsNaN(InitKmh)) vmax = Math.Max(vmax, InitKmh);
        if (!double.IsNaN(TrainKmh)) vmax = Math.Max(vmax, TrainKmh);
        vmax *= 1.18;
        int mL = (int)(34 * k), mT = (int)(10 * k), mB = (int)(20 * k), mR = (int)(10 * k);
        var a = new Rectangle(r.X + mL, r.Y + mT, r.Width - mL - mR, r.Height - mT - mB);
        float xOf(double d) => a.X + (float)(d / Math.Max(1, Len) * a.Width);
        float yOf(double v) => a.Bottom - (float)(v / vmax * a.Height);
        var grid = Color.FromArgb(52, 58, 64);
        var labc = Color.FromArgb(150, 158, 166);
        // The first grid step that gives at most 5 lines. Past 500 km/h of scale none qualifies
        // and First throws.
        double step = new[] { 20.0, 40, 50, 100 }.First(s => vmax / s <= 5);
        using (var gp = new Pen(grid, 1f))
        {
            for (double v = step; v < vmax; v += step)
            { g.DrawLine(gp, a.X, yOf(v), a.Right, yOf(v));
                WinFormsTextRenderer.DrawText(g, K(v), fSmall, new Rectangle(r.X, (int)yOf(v) - 8, mL - (int)(5 * k), 16), labc, TFlags.NoPadding | TFlags.Right | TFlags.VerticalCenter); }
        }
        // Hitos de −2 a +2 km alrededor del punto de la infracción.
        using (var gp = new Pen(grid, 1f))
            for (int i = -2; i <= 2; i++)
            {
                double d0 = DInf + i * 1000;
                // A milestone is drawn only if it falls inside the window, with 1 m of slack.
                if (d0 < -1 || d0 > Len + 1) continue;
                float x0 = xOf(d0);
                g.DrawLine(gp, x0, a.Y, x0, a.Bottom);
                WinFormsTextRenderer.DrawText(g, i == 0 ? "0" : (i > 0 ? "+" : "−") + Math.Abs(i) + " km",
                    fSmall, new Rectangle((int)x0 - 30, a.Bottom + (int)(3 * k), 60, (int)(14 * k)), labc, TFlags.HorizontalCenter | TFlags.NoPadding);
            }
        if (DEnd > DInf + 1)
        {
            using var fb = new SolidBrush(Color.FromArgb(46, Red));
            g.FillRectangle(fb, xOf(DInf), a.Y, Math.Max(2, xOf(DEnd) - xOf(DInf)), a.Height);
        }
        // El límite vigente, por bloques
        var cuts = new List<(double d, double kmh)>();
        // Cuts are the entry limit at 0 and then each change in order; each block runs until the
        // next cut or to Len.
        if (!double.IsNaN(InitKmh)) cuts.Add((0, InitKmh));
        cuts.AddRange(Limits);
        for (int i = 0; i < cuts.Count; i++)
        {
            double d0 = cuts[i].d, d1 = i + 1 < cuts.Count ? cuts[i + 1].d : Len, v = cuts[i].kmh;
            using var fill = new SolidBrush(Color.FromArgb(i % 2 == 0 ? 34 : 54, LimitColor(v)));
            g.FillRectangle(fill, xOf(d0), yOf(v), Math.Max(1, xOf(d1) - xOf(d0)), a.Bottom - yOf(v));
        }
        using (var dash = new Pen(Color.FromArgb(150, 220, 224, 228), 1f) { DashStyle = DashStyle.Dot })
            for (int i = 1; i < cuts.Count; i++)
                g.DrawLine(dash, xOf(cuts[i].d), a.Y, xOf(cuts[i].d), a.Bottom);
        // Escalón de cada límite con su valor escrito al lado, del color del rango.
        // Si no cabe junto al escalón se prueban otras alturas; si no, se omite.
        var placed = new List<RectangleF>();
        for (int i = 0; i < cuts.Count; i++)
        {
            double d0 = cuts[i].d, d1 = i + 1 < cuts.Count ? cuts[i + 1].d : Len, v = cuts[i].kmh;
            var c = LimitColor(v);
            using (var lp = new Pen(c, 2.4f * k)) g.DrawLine(lp, xOf(d0), yOf(v), xOf(d1), yOf(v));
            if (i + 1 < cuts.Count)
                using (var sp = new Pen(Color.FromArgb(120, c), 1.2f * k)) g.DrawLine(sp, xOf(d1), yOf(v), xOf(d1), yOf(cuts[i + 1].kmh));
            string txt = K(v);
            var sz = WinFormsTextRenderer.MeasureText(g, txt, fSmall, Size.Empty, TFlags.NoPadding);
            float lx = Math.Min(Math.Max(a.X, xOf(d0) + 3 * k), a.Right - sz.Width);
            float yv = yOf(v);
            // A label goes below its step when a neighbouring step is higher, so it does not sit
            // on the riser of that step.
            bool below = i + 1 < cuts.Count && cuts[i + 1].kmh > v || i > 0 && cuts[i - 1].kmh > v;
            var ys = below ? new[] { yv + 3 * k, yv - 14 * k, yv + 17 * k, yv - 28 * k }
                           : new[] { yv - 14 * k, yv + 3 * k, yv - 28 * k, yv + 17 * k };
            var box = RectangleF.Empty;
            foreach (var y in ys)
            {
                var q = new RectangleF(lx - 2 * k, y - 1 * k, sz.Width + 4 * k, sz.Height + 2 * k);
                if (q.Top < a.Y - 2 || q.Bottom > a.Bottom + 2 || placed.Any(o => o.IntersectsWith(q))) continue;
                box = q; break;
            }
            // If none of the four heights fits, the label is left out.
            if (box.IsEmpty) continue;
            placed.Add(box);
            using (var lb = new SolidBrush(Color.FromArgb(200, Bg))) g.FillRectangle(lb, box);
            WinFormsTextRenderer.DrawText(g, txt, fSmall, new Point((int)(box.X + 2 * k), (int)(box.Y + 1 * k)), c, TFlags.NoPadding);
        }
        if (cuts.Count == 0)
            WinFormsTextRenderer.DrawText(g, I18n.T("Sin postes de velocidad en este tramo"), fSmall, a, labc, TFlags.HorizontalCenter | TFlags.VerticalCenter | TFlags.NoPadding);
        // Lo que llevaba el tren, en rojo discontinuo sobre el fragmento.
        if (!double.IsNaN(TrainKmh))
        {
            float yt = yOf(TrainKmh);
            float xA = xOf(DInf), xB = Math.Max(xOf(DInf) + 2, xOf(DEnd));
            using (var p = new Pen(Red, 2 * k) { DashStyle = DashStyle.Dash })
                g.DrawLine(p, xA, yt, xB, yt);
            float rr = 4.5f * k;
            using (var br = new SolidBrush(Red)) g.FillEllipse(br, xA - rr, yt - rr, 2 * rr, 2 * rr);
            var sl = K(TrainKmh); var ssz = WinFormsTextRenderer.MeasureText(g, sl, fBold, Size.Empty, TFlags.NoPadding);
            // The label goes left of the marker and moves to the right of the fragment if it would
            // leave the plot area.
            int lx = (int)xA - ssz.Width - (int)(6 * k); if (lx < a.X) lx = (int)xB + (int)(6 * k);
            WinFormsTextRenderer.DrawText(g, sl, fBold, new Point(lx, (int)yt - ssz.Height / 2), Color.FromArgb(255, 160, 160), TFlags.NoPadding);
        }
    }
}
