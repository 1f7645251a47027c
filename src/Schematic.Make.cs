using System.Drawing;

namespace SelectOR;

// el trazado de una zona: eje, trazas, topología, cadenas, filas y abscisas; luego su dibujo
public sealed partial class Schematic
{
    /// <summary>
    /// Traza el esquema de la zona: una estación (sus andenes y gargantas), un tramo de línea (el eje de sus
    /// anclajes) o una banda (su eje y ramales). Sin geo no hay señales ni pasos a nivel. Falso si no queda
    /// nada que dibujar.
    /// </summary>
    bool Make(RoomMapGeo geo)
    {
        var g = _g;
        if (g?.Edges == null || g.Edges.Length == 0) return false;
        var c = new LayoutContext
        {
            schematic = this, g = g, geo = geo, sciss = Scissors(g), vPar = VPar, vMaxB = VMax,
            dense = new(), roles = new(), ns = new(), group = new(), T = new(), divergeOf = new(), internalEdge = new(),
            chains = new(), chainOf = new(), weakC = new(), cpts = new(), cptsR = new(), cv = new(), rel = new(),
            forced = new(), after = new(), lvl = new(), lv = new(), rowOf = new(), nrow = new(), xrow = new(),
            groupAt = new(), occ = new(), segs = new(), realX = new(),
        };
        if (!SetAxis(c)) return false;
        Trace(c);
        Topology(c);
        if (c.T.Count == 0) return false;
        Chain(c);
        Level(c);
        SetKnots(c);
        DrawTracks(c);
        Furnish(c);
        if (Tracks.Count == 0) return false;
        if (!IsBand && !_line) Apex();
        return true;
    }

    /// <summary>Eje: el de la banda o el de los anclajes de la línea (curvo), o la recta de los andenes de la estación.</summary>
    bool SetAxis(LayoutContext c)
    {
        var g = _g;
        if (_sp == null && _line && _anchors != null && _anchors.Count >= 2) _sp = new List<(double S, double T)>(_anchors);
        if (_sp != null)
        {
            if (_spCum == null) PrepareSpine();
            (_cx, _cy) = (_sp.Average(p => p.S), _sp.Average(p => p.T));
            double dx = _sp[^1].S - _sp[0].S, dy = _sp[^1].T - _sp[0].T, l = Math.Max(1e-9, Math.Sqrt(dx * dx + dy * dy));
            (_ax, _ay) = (dx / l, dy / l);
            var pts = _anchors ?? _sp;
            if (_want is { } w && U(w.S, w.T) < pts.Average(p => U(p.S, p.T))) _flip = -_flip;
            var us = pts.Select(p => U(p.S, p.T)).ToList();
            (_u0, _u1) = (us.Min(), us.Max());
            // la banda es la de sus aristas; la línea, lo que corre junto a sus anclajes
            (c.loU, c.hiU, c.vNear) = IsBand ? (double.MinValue, double.MaxValue, double.MaxValue) : (_u0 - 20, _u1 + 20, 40d);
            return true;
        }
        var plats = new List<(int e, double off)>();
        for (int e = 0; e < g.Edges.Length; e++)
            foreach (var (off, name) in g.Edges[e].Platforms) if (Mine(name)) plats.Add((e, off));
        if (plats.Count == 0) return false;
        var pp = plats.Select(p => g.PointAt(p.e, p.off)).ToList();
        (_cx, _cy) = (pp.Average(p => p.X), pp.Average(p => p.Y));
        double sxx = 0, sxy = 0, syy = 0;
        foreach (var (e, off) in plats)
            foreach (double d in new[] { -60d, 0, 60 })
            {
                var (x, y) = g.PointAt(e, Math.Max(0, Math.Min(g.Edges[e].Len, off + d)));
                sxx += (x - _cx) * (x - _cx); sxy += (x - _cx) * (y - _cy); syy += (y - _cy) * (y - _cy);
            }
        double an = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        (_ax, _ay) = (Math.Cos(an), Math.Sin(an));
        if (_want is { } wt && (wt.S - _cx) * _ax + (wt.T - _cy) * _ay < 0) (_ax, _ay) = (-_ax, -_ay);
        double lo = pp.Min(p => U(p.X, p.Y)), hi = pp.Max(p => U(p.X, p.Y)), vs = pp.Max(p => Math.Abs(V(p.X, p.Y)));
        // distancias por la vía desde los andenes propios y desde los de las demás estaciones
        var sd = StationDist(g);
        var mine = sd.Where(_bandSt == null ? kv => kv.Key == Station : c.InBandStation).Select(kv => kv.Value).ToList();
        c.myDist = mine.Count == 0 ? null : mine.Count == 1 ? mine[0]
            : mine.SelectMany(d => d).GroupBy(kv => kv.Key).ToDictionary(q => q.Key, q => q.Min(kv => kv.Value));
        c.otherDist = sd.Where(_bandSt == null ? c.OtherStation : c.OutOfBandStation).Select(kv => kv.Value).ToList();
        // las gargantas: las agujas a menos de 600 m de los andenes que no quedan más cerca de otra estación;
        // la zona sigue 60 m más allá de la última
        if (c.myDist != null)
            foreach (var kv in c.myDist)
            {
                if (kv.Value > 600 || g.EdgesAt(kv.Key).Count < 3 || c.CloserToOther(kv.Key)) continue;
                var (x, y) = c.NodePosition(kv.Key);
                if (double.IsNaN(x) || Math.Abs(V(x, y)) > VMax) continue;
                lo = Math.Min(lo, U(x, y)); hi = Math.Max(hi, U(x, y));
            }
        (_u0, _u1) = (lo - 60, hi + 60);
        (c.loU, c.hiU, c.vNear) = (_u0, _u1, Math.Min(VMax, Math.Max(60, vs + 45)));
        return true;
    }

    /// <summary>Traza de cada arista: su tramo continuo más largo dentro de la zona, en (u, v, PK), y si queda
    /// cortada por A o por B.</summary>
    void Trace(LayoutContext c)
    {
        var g = _g;
        // caja del mundo que puede tocar la zona, para no muestrear las aristas lejanas
        double w = Math.Max(c.vNear, c.vPar) + 5, x0 = double.MinValue, y0 = double.MinValue, x1 = double.MaxValue, y1 = double.MaxValue;
        if (!IsBand)
        {
            var q = _sp != null ? _sp.Concat(_branches.SelectMany(b => b.P)).ToList()
                : new[] { c.loU, c.hiU }.SelectMany(u => new[] { -w, w }.Select(v => ((double S, double T))(
                    _cx + (u * _ax - v * _ay) / _flip, _cy + (u * _ay + v * _ax) / _flip))).ToList();
            (x0, y0, x1, y1) = (q.Min(p => p.S) - w, q.Min(p => p.T) - w, q.Max(p => p.S) + w, q.Max(p => p.T) + w);
        }
        for (int e = 0; e < g.Edges.Length; e++)
        {
            var ed = g.Edges[e];
            bool extra = _extra != null && _extra.Contains(e);
            if (ed.X.Length < 2 || ed.Len <= 0) continue;
            if (!extra && (_skip != null && _skip.Contains(e) || _bandEdges != null && !_bandEdges.Contains(e)
                || ed.X.Max() < x0 || ed.X.Min() > x1 || ed.Y.Max() < y0 || ed.Y.Min() > y1)) continue;
            double lo = 0, hi = ed.Len;
            if (_clip != null && _clip.TryGetValue(e, out var cr)) (lo, hi) = (cr.A, cr.B);
            if (extra && _extraRange != null && _extraRange.TryGetValue(e, out var xr)) (lo, hi) = (xr.A, xr.B);
            List<(double, double, double)> run = new(), cur = new();
            foreach (var q in c.Densify(e))
            {
                if (q.Item3 >= lo - .01 && q.Item3 <= hi + .01 && c.KeepsPoint(e, q)) { cur.Add(q); continue; }
                if (cur.Count > run.Count) run = cur;
                cur = new();
            }
            if (cur.Count > run.Count) run = cur;
            if (run.Count < 2) continue;
            c.T[e] = (run.Select(q => (U(q.Item1, q.Item2), V(q.Item1, q.Item2), q.Item3)).ToList(), run[0].Item3 > 0.5, run[^1].Item3 < ed.Len - 0.5);
        }
    }

    /// <summary>Nudos con su posición, desvíos, grupos (escapes: agujas unidas por tramos de hasta 12 m) y la
    /// criba de las aristas que no se dibujan.</summary>
    void Topology(LayoutContext c)
    {
        var g = _g;
        foreach (int n in c.T.Keys.SelectMany(c.EndsOf).Where(n => n >= 0).Distinct().ToList())
        {
            var (x, y) = c.NodePosition(n);
            double d = c.myDist == null ? 0 : c.myDist.TryGetValue(n, out var m) ? m : double.MaxValue;
            c.ns[n] = (U(x, y), V(x, y), d, g.EdgesAt(n).Count, c.myDist == null ? 0 : 1500);
            if (c.RolesOf(n) is { } r && c.T.ContainsKey(r.Item3)) c.divergeOf[n] = r.Item3;
        }
        var root = new Dictionary<int, int>();
        int Find(int n) { while (root.TryGetValue(n, out int p) && p != n) n = p; return n; }
        foreach (int e in c.T.Keys)
        {
            var ed = g.Edges[e];
            if (ed.A < 0 || ed.B < 0 || ed.A == ed.B || ed.Len > 12 || g.EdgesAt(ed.A).Count < 3 || g.EdgesAt(ed.B).Count < 3
                || c.IsScissors(ed.A) || c.IsScissors(ed.B)) continue;
            int a = Find(ed.A), b = Find(ed.B);
            root[a] = root[b] = Math.Min(a, b);
        }
        foreach (int n in root.Keys.ToList()) c.group[n] = Find(n);
        foreach (var gr in c.group.GroupBy(kv => kv.Value, kv => kv.Key))
            c.groupAt[gr.Key] = (gr.Average(n => c.NodeUV(n).Item1), gr.Average(n => c.NodeUV(n).Item2));
        foreach (int e in c.T.Keys) if (c.IsGroupInternal(e)) c.internalEdge.Add(e);
        // fuera: lo que KeepEdge descarta, salvo los enlaces entre dos agujas (van de fila a fila, sin fila
        // propia) y, en una estación, las gargantas ajenas sin andén propio
        bool Joins(int e)
        {
            var ed = g.Edges[e];
            return !c.T[e].Item2 && !c.T[e].Item3 && ed.A >= 0 && ed.B >= 0 && g.EdgesAt(ed.A).Count >= 3 && g.EdgesAt(ed.B).Count >= 3;
        }
        bool Foreign(int e)
        {
            var ed = g.Edges[e];
            bool a = ed.A >= 0 && c.CloserToOther(ed.A), b = ed.B >= 0 && c.CloserToOther(ed.B);
            return (a || b) && !c.HasMinePlatform(e) && (a || c.T[e].Item2 || ed.A < 0 || g.IsDeadEnd(ed.A))
                && (b || c.T[e].Item3 || ed.B < 0 || g.IsDeadEnd(ed.B));
        }
        foreach (int e in c.T.Keys.Where(e => !c.internalEdge.Contains(e) && (!c.KeepEdge(e) && !Joins(e) || Foreign(e))).ToList()) c.T.Remove(e);
        foreach (int n in c.divergeOf.Keys.ToList()) if (!c.T.ContainsKey(c.divergeOf[n])) c.divergeOf.Remove(n);
        if (IsBand && c.T.Count > 0)
        {
            var us = c.T.Values.SelectMany(t => t.Item1).Select(p => p.Item1).ToList();
            (_u0, _u1) = (us.Min(), us.Max());
        }
    }

    /// <summary>Cadenas: las aristas que siguen recto por cada nudo (o a través de un escape) forman una vía.</summary>
    void Chain(LayoutContext c)
    {
        var g = _g;
        foreach (int e in c.T.Keys.Where(c.KeepExternal).ToList()) c.chainOf[e] = new List<int> { e };
        foreach (int n in c.ns.Keys)
        {
            if (c.group.ContainsKey(n)) continue;
            var at = g.EdgesAt(n).Where(c.chainOf.ContainsKey).ToList();
            if (c.RolesOf(n) is { } r) { if (c.chainOf.ContainsKey(r.Item1) && c.chainOf.ContainsKey(r.Item2)) c.MergeChains(r.Item1, r.Item2); }
            else if (at.Count == 2 && g.EdgesAt(n).Count == 2) c.MergeChains(at[0], at[1]);
        }
        foreach (var gr in c.group.GroupBy(kv => kv.Value, kv => kv.Key))
        {
            var outer = gr.SelectMany(n => g.EdgesAt(n).Where(c.chainOf.ContainsKey).Select(e => (e, n))).ToList();
            double Ang((int e, int n) t) { var a = new AngleContext { n = t.n }; return c.GroupLegAngle(t.e, ref a); }
            foreach (var a in outer) foreach (var b in outer)
                if (a.e < b.e && Math.Abs(NormAngle(Ang(a) - Ang(b))) > 150) c.MergeChains(a.e, b.e);
        }
        c.chains.AddRange(c.chainOf.Values.Distinct());
        foreach (var ch in c.chains) { c.cpts.Add(c.ChainPoints(ch)); c.cptsR.Add(c.KeptChainPoints(ch)); c.cv.Add(c.WeightedMedianX(ch)); }
    }

    /// <summary>Filas: cada cadena que no es un simple enlace entre filas va a una fila, en el orden en que
    /// corren unas junto a otras; las que no se solapan pueden compartirla.</summary>
    void Level(LayoutContext c)
    {
        var g = _g;
        bool Link(int ci)
        {
            if (c.chains[ci].Count != 1) return false;
            int e = c.chains[ci][0];
            var ed = g.Edges[e]; var t = c.T[e];
            if (c.sciss.Diagonals.Contains(e)) return true;
            if (t.Item2 || t.Item3 || ed.A < 0 || ed.B < 0 || g.EdgesAt(ed.A).Count < 3 || g.EdgesAt(ed.B).Count < 3) return false;
            var (u0, u1) = c.USpan(e);
            return u1 - u0 < 150 && (!c.NotDiverging(ed.A, e) || !c.NotDiverging(ed.B, e) || c.group.ContainsKey(ed.A) || c.group.ContainsKey(ed.B));
        }
        var rowCh = Enumerable.Range(0, c.chains.Count).Where(i => !Link(i)).ToList();
        // orden lateral de las cadenas que corren juntas: la mayoría de sus muestras cada 8 m
        foreach (int a in rowCh) foreach (int b in rowCh)
        {
            if (a >= b) continue;
            double lo = Math.Max(c.cpts[a][0].u, c.cpts[b][0].u), hi = Math.Min(c.cpts[a][^1].u, c.cpts[b][^1].u);
            int l = 0, r = 0;
            for (double u = lo; u <= hi; u += 8)
                if (c.LateralAt(a, u) is double xa && c.LateralAt(b, u) is double xb && Math.Abs(xa - xb) >= 0.8) { if (xa < xb) l++; else r++; }
            if (l + r == 0) continue;
            c.forced[(a, b)] = l >= r ? -1 : 1; c.forced[(b, a)] = l >= r ? 1 : -1;
        }
        foreach (int ci in rowCh.OrderByDescending(c.ChainHasPlatform).ThenByDescending(c.ChainSpan))
        {
            var clash = new LevelClashContext { b = ci, owner = c };
            int best = -1; double bd = 6;
            for (int k = 0; k < c.lvl.Count; k++)
            {
                double dv = Math.Abs(c.lvl[k].Item1 - c.cv[ci]);
                if (dv < bd && !c.lvl[k].Item2.Any(o => c.chains[o].Any(clash.Clashes)) && c.FitsAt(ci, k)) { bd = dv; best = k; }
            }
            if (best >= 0) { c.lvl[best].Item2.Add(ci); continue; }
            int at = c.lvl.FindIndex(q => q.Item1 > c.cv[ci]);
            if (at < 0) at = c.lvl.Count;
            var ok = Enumerable.Range(0, c.lvl.Count + 1).Where(k => c.FitsAt(ci, k)).ToList();
            if (ok.Count > 0) at = ok.OrderBy(k => Math.Abs(k - at)).First();
            c.lvl.Insert(at, (c.cv[ci], new List<int> { ci }));
        }
        foreach (var l in c.lvl) c.lv.Add(c.lv.Count == 0 ? l.Item1 : Math.Max(l.Item1, c.lv[^1] + 0.01));
        for (int k = 0; k < c.lvl.Count; k++) foreach (int e in c.LevelEdges(c.lvl[k]).ch) c.rowOf[e] = k;
        Rows = Math.Max(1, c.lvl.Count);
        // fila de cada nudo: la de la vía que sigue recto por él (en un escape, la más repetida)
        int? R(int e) => c.rowOf.TryGetValue(e, out int v) ? v : null;
        foreach (int n in c.ns.Keys)
        {
            int gr = c.GroupOf(n);
            if (c.nrow.ContainsKey(gr)) continue;
            int? r = c.RolesOf(n) is { } ro && !c.group.ContainsKey(n) ? R(ro.Item2) ?? R(ro.Item1) ?? R(ro.Item3) : null;
            r ??= c.group.Where(kv => kv.Value == gr).Select(kv => kv.Key).DefaultIfEmpty(n).SelectMany(g.EdgesAt)
                .Select(R).Where(v => v.HasValue).GroupBy(v => v).OrderByDescending(q => q.Count()).Select(q => q.Key).FirstOrDefault();
            if (r.HasValue) c.nrow[gr] = r.Value;
        }
    }

    /// <summary>Abscisas: entre dos sucesos consecutivos (nudos, puntas de traza) a más de Gap el hueco crece con
    /// KnotGap; los que distan menos van juntos.</summary>
    void SetKnots(LayoutContext c)
    {
        var us = c.T.Values.SelectMany(t => new[] { t.Item1[0].Item1, t.Item1[^1].Item1 })
            .Concat(c.ns.Where(kv => c.NodeInView(kv.Key) || c.myDist == null).Select(kv => kv.Value.Item1)).OrderBy(u => u).ToList();
        _knots = new List<(double u, double o)>();
        foreach (double u in us)
            if (_knots.Count == 0 || u - _knots[^1].u > Gap) _knots.Add((u, _knots.Count == 0 ? 0 : _knots[^1].o + KnotGap(u - _knots[^1].u)));
        if (_knots.Count < 2) _knots = null;
    }

    /// <summary>Cada arista: a lo largo de su fila, con rampas a 45° hacia la fila del nudo de cada punta; los
    /// enlaces, recto de nudo a nudo.</summary>
    void DrawTracks(LayoutContext c)
    {
        foreach (var kv in c.T)
        {
            int e = kv.Key;
            if (c.internalEdge.Contains(e)) { Missing.Add(e); continue; }
            var pts = kv.Value.Item1;
            var s0 = c.EndRow(e, 0); var s1 = c.EndRow(e, 1);
            bool flat = c.rowOf.TryGetValue(e, out int row);
            float x0 = X(s0.u), x1 = X(s1.u), y0 = s0.row * Row, y1 = s1.row * Row;
            var P = new List<PointF> { new(x0, y0) };
            if (flat)
            {
                float yr = row * Row, dir = x1 >= x0 ? 1 : -1, d0 = Math.Abs(y0 - yr), d1 = Math.Abs(y1 - yr), span = Math.Abs(x1 - x0);
                if (d0 + d1 > span) { float k = span / (d0 + d1); d0 *= k; d1 *= k; }
                P.Add(new(x0 + dir * d0, yr)); P.Add(new(x1 - dir * d1, yr));
            }
            P.Add(new(x1, y1));
            var tr = new Track
            {
                Edge = e, Pts = Dedup(P), Flat = flat, Linear = !flat, RowIdx = flat ? row : s0.row,
                EndNode = new[] { s0.n, s1.n }, EndKind = new[] { s0.k, s1.k },
                V = pts.Select(p => p.Item2).OrderBy(v => v).ElementAt(pts.Count / 2),
                Map = flat ? pts.Select(p => (p.Item3, p.Item1)).ToArray() : null,
            };
            tr.LenPx = Length(tr.Pts);
            Tracks.Add(tr); _byEdge[e] = tr;
            _offRange[e] = (pts[0].Item3, pts[^1].Item3);
            _full[e] = pts.Select(p => (p.Item3, p.Item1, p.Item2)).ToList();
            c.RecordSegments(tr.Pts, e); c.RecordRuns(tr.Pts);
        }
    }
}
