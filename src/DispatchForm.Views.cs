/*
 * Picks and frames what the dispatch canvas shows: a station schematic, the whole-route overview,
 * or the route-wide board, each with its own zoom and origin pair (_zoom/_origin,
 * _ovZoom/_ovOrigin, _bZoom/_bOrigin) that Fit, FitOverview, FitBoard and CenterOn compute and Ov
 * and Bp apply. ShowZone is the entry point for a selected zone: it handles band items, normalizes
 * the name through DepOf, builds and caches schematics, then either focuses the board or fits the
 * schematic. MakeBoard builds the board from built schematics so its switches carry the schematic
 * lever numbers and labels, and LiveBoard overlays pilot state on it on each call. ZoneAt,
 * StationAt and SegDist turn a click point back into a zone or station name.
 */
using System.Drawing.Drawing2D;

namespace SelectOR;

/// <summary>Panel de despacho: esquemas de estación y puesto de mando de la ruta con el estado vivo del simulador.</summary>
public sealed partial class DispatchForm : Form
{
    void ShowZone(string zone)
    {
        // Nothing can be built or shown until _g is set, so the call is ignored entirely.
        if (_g == null) return;
        // Band entries in the list open their band view instead of a zone, so they return before
        // the zone name is normalized.
        if (IsBandItem(zone, out int bnd)) { ShowBand(bnd); return; }
        zone = DepOf(zone);
        if (ShowDepInRoute(zone)) return;
        _depParts = null;   // consulta directa: fuera la sección de una jefatura
        _curBand = 0;
        int b = BandOfZone(zone);
        // Opening a different band re-fills the list; BeginInvoke defers Refill until after this
        // call so the list is not rebuilt in the middle of the selection.
        if (b > 0 && b != _openBand) { _openBand = b; BeginInvoke(Refill); }
        // Estación sin foto local (zona autozone recortada por TDB): al mapa, no es un esquema en blanco.
        if (_schema && _board != null && !_noSchema.Contains(zone) && !_depWaiting)
        {
            // Schematics are cached per zone, including a null result, so a zone whose build
            // throws is not rebuilt on every selection.
            if (!_cache.TryGetValue(zone, out var pc))
            {
                var z5 = _zones?.FirstOrDefault(q => q.Name == zone) ?? new Schematic.Zone { Name = zone };
                try { pc = Schematic.Build(_g, _geo, z5); } catch { pc = null; }
                _cache[zone] = pc;
            }
            // A failed build or one with no tracks puts the zone in _noSchema, which keeps this
            // pre-build from being retried for that zone.
            if (pc == null || pc.Tracks.Count == 0) _noSchema.Add(zone);
        }
        _curZone = zone;
        // In board mode the station is shown on the route board: _cur is cleared so Fit does
        // nothing, and FocusZone frames the zone on the board instead.
        if (Board)
        {
            _cur = null;   // un mapa en vez de un esquema
            _curZone = zone;
            _title.Text = Tr("PUESTO DE MANDO") + "  ·  " + zone;
            if (_unread.Remove(zone)) _list.Invalidate();
            _sel = new SchematicHeader { Name = zone, Zones = DepZones(zone) };
            _heads = new List<SchematicHeader> { _sel };
            RefreshHeaders(); UpdateJefe();
            FocusZone(zone);
            return;
        }
        // Same cache lookup as above; on a cache miss the zone is built from its Schematic.Zone
        // entry, or from a bare zone with only the name when it is not in _zones.
        if (!_cache.TryGetValue(zone, out var c))
        {
            var z = _zones?.FirstOrDefault(q => q.Name == zone) ?? new Schematic.Zone { Name = zone };
            try { c = Schematic.Build(_g, _geo, z); } catch { c = null; }
            _cache[zone] = c;
        }
        _cur = c;
        _curZone = zone;
        _title.Text = Tr("PUESTO DE MANDO") + "  ·  " + zone;
        if (_unread.Remove(zone)) _list.Invalidate();
        _sel = new SchematicHeader { Name = zone, Zones = DepZones(zone) };
        _heads = new List<SchematicHeader> { _sel };
        RefreshHeaders(); UpdateJefe();
        // Fit needs _cur already set, so it runs last.
        Fit();
    }

    void RefreshHeaders()
    {
        // Each header's Jefe lists the distinct non-null owners of its zones, null when none; Mine
        // is true only if every zone is Mine, which also holds for an empty zone list.
        foreach (var h in _heads)
        {
            var owners = h.Zones.Select(OwnerOf).Where(o => o != null).Distinct().ToList();
            h.Jefe = owners.Count == 0 ? null : string.Join(", ", owners);
            h.Mine = h.Zones.All(Mine);
            h.Selected = h == _sel;
        }
    }

    void Fit()
    {
        // A canvas narrower than 50 pixels gives no useful zoom, so it only repaints with the
        // previous framing.
        if (_cur == null || _canvas.Width < 50) { _canvas.Invalidate(); return; }
        var box = _cur.Bounds;
        float zx;   // si hay andenes, se encuadra con margen alrededor de ellos y de sus agujas cercanas
        // Example: platforms span x 1000..1500, so switches are kept between 580 and 1920; with
        // switches at 700 and 1800, lo = 580 and hi = 1920, and the box is cropped to that span
        // only if it is narrower than the full bounds.
        if (_cur.Platforms.Count > 0)
        {
            float px0 = _cur.Platforms.Min(q => q.Bar.Left), px1 = _cur.Platforms.Max(q => q.Bar.Right);
            var xs = _cur.Switches.Where(w => w.At.X > px0 - 420f && w.At.X < px1 + 420f).Select(w => w.At.X)
                .ToList();
            float lo = Math.Min(px0, xs.Count > 0 ? xs.Min() : px0) - 120f;
            float hi = Math.Max(px1, xs.Count > 0 ? xs.Max() : px1) + 120f;
            if (hi - lo < box.Width) box = RectangleF.FromLTRB(Math.Max(box.Left, lo), box.Top,
                Math.Min(box.Right, hi), box.Bottom);
        }
        zx = (_canvas.Width - Theme.Px(300d)) / Math.Max(1f, box.Width);
        float zy = (_canvas.Height - Theme.Px(130d)) / Math.Max(1f, box.Height);
        // The zoom is the tighter of the two axis fits after reserving Theme.Px(300) horizontally
        // and Theme.Px(130) vertically, then clamped to 0.35..2.2 so tiny or huge stations stay
        // readable.
        _zoom = Math.Max(0.35f, Math.Min(2.2f, Math.Min(zx, zy)));
        // The origin centers the box on the canvas, then shifts it down by Theme.Px(18).
        _origin = new PointF((_canvas.Width - box.Width * _zoom) / 2f - box.Left * _zoom,
            (_canvas.Height - box.Height * _zoom) / 2f - box.Top * _zoom + Theme.Px(18d));
        _fitted = true;
        _canvas.Invalidate();
    }

    // --- vista general (alejar) ---
    void FitOverview()
    {
        if (_g == null || _canvas.Width < 50 || _routeBox.Width <= 0f) { _canvas.Invalidate(); return; }
        float margin = Theme.Px(60d);
        // Unlike Fit there is no clamp: the route box is scaled to fit inside a Theme.Px(60)
        // margin on every side, and the smaller of the two axis ratios wins so the whole route
        // stays visible.
        _ovZoom = Math.Min((_canvas.Width - 2f * margin) / _routeBox.Width,
            (_canvas.Height - 2f * margin) / Math.Max(1f, _routeBox.Height));
        _ovOrigin = new PointF((_canvas.Width - _routeBox.Width * _ovZoom) / 2f - _routeBox.Left * _ovZoom,
            (_canvas.Height - _routeBox.Height * _ovZoom) / 2f - _routeBox.Top * _ovZoom);
        _ovFitted = true;
        _canvas.Invalidate();
    }
    /// <summary>
    /// Maps route coordinates to canvas pixels with the overview zoom and origin; ZoneAt uses it to
    /// hit-test stations and track edges.
    /// </summary>
    PointF Ov(double x, double y) => new PointF((float)(_ovOrigin.X + x * _ovZoom), (float)(_ovOrigin.Y + y * _ovZoom));
    /// <summary>
    /// Maps board coordinates to canvas pixels with the board zoom and origin set by FitBoard or
    /// CenterOn.
    /// </summary>
    PointF Bp(PointF q) => new PointF(_bOrigin.X + q.X * _bZoom, _bOrigin.Y + q.Y * _bZoom);

    void FitBoard()
    {
        if (_board == null || _canvas.Width < 50) { _canvas.Invalidate(); return; }
        var r = _board.Bounds;
        float margin = Theme.Px(50d);
        // Fits the whole board inside a Theme.Px(50) margin; Math.Max(1f, …) keeps a zero-width or
        // zero-height board from dividing by zero.
        _bZoom = Math.Min((_canvas.Width - 2f * margin) / Math.Max(1f, r.Width),
            (_canvas.Height - 2f * margin) / Math.Max(1f, r.Height));
        _bOrigin = new PointF((_canvas.Width - r.Width * _bZoom) / 2f - r.Left * _bZoom,
            (_canvas.Height - r.Height * _bZoom) / 2f - r.Top * _bZoom);
        _bFitted = true;
        _canvas.Invalidate();
    }

    /// <summary>Sobre el puente de mando, lleva la vista a la zona pedida y la centra a mayor zoom.</summary>
    void FocusZone(string zone)
    {
        if (_board == null) return;
        RectangleF r = RectangleF.Empty;
        // Stations are compared by Name because FirstOrDefault returns a default entry with a null
        // Name when none matches.
        var st = _board.Stations.FirstOrDefault(s => s.Name == zone);
        if (st.Name != null)
            r = RectangleF.Inflate(st.Box, 220f, 160f);
        else if (_zones?.FirstOrDefault(z => z.Name == zone) is { } z5 && z5.Anchors is { Count: > 0 } anc)
        {   // zona de largo recorrido (tramo, no estación): encuadre por el rectángulo de sus áreas
            var pts = anc.Select(a => _board.W(a.X, a.Y)).ToList();
            r = RectangleF.FromLTRB(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y));
            r.Inflate(150f, 150f);
        }
        // A zone with neither a station nor anchors leaves r empty, and the whole board is shown
        // instead.
        if (r.IsEmpty) { FitBoard(); return; }
        CenterOn(r);
    }

    void CenterOn(RectangleF r, float minZoom = 0f)
    {
        float m = Theme.Px(40d);
        // Zoom fits r inside a Theme.Px(40) margin, capped at 4 and never below minZoom; the
        // origin then puts r's center at the canvas center.
        _bZoom = Math.Max(minZoom, Math.Min(4f, Math.Min((_canvas.Width - 2f * m) / Math.Max(1f, r.Width),
            (_canvas.Height - 2f * m) / Math.Max(1f, r.Height))));
        _bOrigin = new PointF(_canvas.Width / 2f - (r.X + r.Width / 2f) * _bZoom,
            _canvas.Height / 2f - (r.Y + r.Height / 2f) * _bZoom);
        _bFitted = true;
        _canvas.Invalidate();
    }

    /// <summary>Rótulo de estación bajo el cursor (clic), o null.</summary>
    string StationAt(Point p)
    {
        if (_board == null) return null;
        // The first label rectangle containing the point wins, in the order StationLabels yields
        // them.
        foreach (var (name, r) in RouteBoardDraw.StationLabels(_board))
            if (r.Contains(p)) return name;
        return null;
    }

    /// <summary>Puente de mando de toda la ruta, con la numeración de agujas de los esquemas de estación.</summary>
    static RouteBoard MakeBoard(RouteGraph g, RoomMapGeo geo, List<Schematic.Zone> zones,
        Dictionary<string, Schematic> built)
    {
        // Maps a switch node to the zone that claims it and its lever number; passed to
        // RouteBoard.Build as the numbering lookup.
        var closet = new Dictionary<int, (string Zone, int Lever)>();
        var swName = new Dictionary<int, string>();  // nombre OR, el mismo que la pantalla de despacho
        // Station zones are walked before line zones, and the first zone to claim a node keeps it,
        // so a switch shared by a station and a line section gets the station's number.
        foreach (var z in zones.Where(z => !z.Line).Concat(zones.Where(z => z.Line)))   // arco de tramo: propietario débil
        {
            if (!built.TryGetValue(z.Name, out var s) || s == null) continue;
            foreach (int n in s.Switches.Select(w => w.Node).Concat(s.SlipNodes))
            {
                int lv = SchematicDraw.SwitchNumber(s, n);
                string nm = SchematicDraw.SwitchLabel(s, n);
                if (lv <= 0 && !nm.StartsWith("T")) continue;   // entra quien tiene palanca o nombre de tijeras
                if (closet.ContainsKey(n)) continue;
                // A switch admitted only by its T name has lever 0 or less, so it is stored as
                // lever 1.
                closet[n] = (z.Name, Math.Max(lv, 1));
                swName[n] = nm;
            }
        }
        var board = RouteBoard.Build(g, geo,
            n => closet.TryGetValue(n, out var v) ? ((string, int)?)v : null);
        foreach (var sw in board.Switches)
            if (swName.TryGetValue(sw.Node, out var nm)) sw.Label = nm;
        foreach (var tij in board.Scissors)
        {   // la tijera toma el nombre de su primera aguja, sin la letra final
            string tish = tij.S.Select(w => w.Label).FirstOrDefault(x => x != null && x.StartsWith("T"));
            // TrimEnd strips every trailing a–d, so "T12b" and "T12ab" both become "T12".
            if (tish != null) tij.Name = tish.TrimEnd('a', 'b', 'c', 'd');
        }
        return board;
    }

    /// <summary>Refleja en el puente de mando el estado vivo: trenes, vías ocupadas, agujas, señales e itinerarios.</summary>
    SchematicLive LiveBoard()
    {
        // The fields are copied once so the lambdas below and the loops see the same pilot, geo
        // and board throughout the call.
        var pilot = _pilot;
        var geo = _geo;
        var board = _board;
        if (pilot == null || geo == null || board == null || !pilot.Ready) return null;
        var states = pilot.States;
        var sig = pilot.SigStates;
        // Signal states are usable only when there are exactly two entries per signal head and at
        // least one head; otherwise aspects, figures and signal routes fall back to defaults.
        bool sigOk = sig != null && sig.Length == 2 * geo.Heads.Count && geo.Heads.Count > 0;
        // The Locked lambda reads this set when called, so the nodes AddItins adds at the end of
        // the method are seen by later Locked lookups.
        var itinLocked = new HashSet<int>();
        var live = new SchematicLive
        {
            SwitchPos = n => states == null
                ? 0 : states.Skip(pilot.SwitchOffset(n)).Take(pilot.SwitchAuth(n)).Count(v => v > MstsSwitch.Pos0),
            Aspect = s => sigOk ? Convert.ToInt32(sig[geo.SignalEntryOf(s) * 2]) : 2,   // sin datos: verde tranquilo (la foto no se oscurece por ignorancia)
            SignalWhy = o => sigOk ? pilot.SignalWhy(o) : null,
            Figure = s => sigOk ? RoomMapDraw.ShowFigure(geo, pilot.SigBlocks, pilot.SigStates, s) : default,
            Locked = n => itinLocked.Contains(n),
        };
        // Switch position lookup by graph node: the node is mapped through geo.OrderOf to the
        // switch order that SwitchPos expects, and unknown nodes count as 0.
        Func<int, int> pilotScore = n => geo.OrderOf.TryGetValue(n, out int o) ? live.SwitchPos(o) : 0;
        // Cleared and refilled on each call, so it only holds trains seen in this pass.
        _trainSeen.Clear();
        foreach (var (name, tileX, tileZ, x, z, kmh, isP) in pilot.Trains)
        {
            if (!TrainLL(name, tileX, tileZ, x, z, out double tLo, out double tLa)) continue;
            var body = new List<PointF>();
            void add(double lon, double lat) => body.Add(board.W(lon, lat));
            try
            {
                if (pilot.TrainTrack.TryGetValue(name, out var tt))
                {
                    var (tk, pos, dir, len) = tt;
                    // The train body covers at least 5 units of path even for a shorter reported
                    // length.
                    var ps = geo.Graph.PathPieces(tk, tLo, tLa, dir, pos, 0d, Math.Max(len, 5d), pilotScore);
                    if (ps != null)
                        foreach (var (E, A, B) in ps)
                        {
                            // Each piece marks occupancy before the board lookup, so track is
                            // occupied even where the board has no matching piece.
                            OccRange(live, E, A, B);
                            var fb = board.Piece(E, A, B);
                            if (fb == null) continue;
                            // Pieces walked from A to B with A greater than B are reversed so the
                            // body points follow the path direction.
                            if (A > B) Array.Reverse(fb);
                            foreach (var q in fb)
                            {
                                if (body.Count != 0
                                    && Math.Abs(body[^1].X - q.X) + Math.Abs(body[^1].Y - q.Y) <= .01f)
                                    continue;                 // fuera del punto duplicado entre piezas
                                body.Add(q);
                            }
                        }
                }
            }
            catch { body.Clear(); }

            // Sin piezas sobre el puente: se sigue el camino por delante en coordenadas.
            if (body.Count < 2)
            {
                try
                {
                    body.Clear();
                    if (pilot.TrainTrack.TryGetValue(name, out var tt))
                    {
                        var (tk, pos, dir, len) = tt;
                        var ahead = geo.Graph.PathAhead(tk, tLo, tLa, dir, pos, 0d, Math.Max(len, 5d),
                            pilotScore, out _);
                        if (ahead != null)
                            for (int k = 0; k < ahead.Count; k++)
                            {
                                if (k > 0)
                                {                  // entre punto y punto va el tramo de traza recta
                                    var (alo, ala) = ahead[k - 1];
                                    var (blo, bla) = ahead[k];
                                    double seg = LiveMates.Haversine(alo, ala, blo, bla);
                                    // Example: points 100 apart give extra = 12, so 11
                                    // interpolated points at u = 1/12 … 11/12; 500 apart caps at
                                    // 40; under 16 apart yields no points in between.
                                    int extra = (int)Math.Min(40d, seg / 8d);
                                    for (int e = 1; e < extra; e++)
                                    {
                                        double u = (double)e / extra;
                                        add(alo + (blo - alo) * u, ala + (bla - ala) * u);
                                    }
                                }
                                add(ahead[k].Item1, ahead[k].Item2);
                            }
                    }
                }
                catch { }
            }
            // When both attempts produced nothing, a single point at the train's head position
            // still puts the train on the board.
            if (body.Count == 0) { var (hx, hy) = board.G.Proj(tLo, tLa); add(hx, hy); }   // al menos la cabeza en el mapa (tLo/tLa: latitud y longitud)
            if (body.Count != 0)
            {
                string speed = kmh >= 1d ? $"{kmh:0} km/h" : Tr("parado");
                // Player trains use the player label and subtitle; loose and AI trains use their
                // own labels, and anything else is labelled as AI; loose trains are subtitled as
                // loose whatever their speed.
                live.Trains.Add((isP ? PlayerLabel(pilot, name)
                        : RoomLoose.Is(name) ? RoomLoose.Label(name)
                        : RoomAi.Is(name) ? RoomAi.Label(name) : Tr("IA"),
                    RoomLoose.Is(name) ? Tr("suelto") : isP ? PlayerSub(pilot, name, speed) : speed,
                    body.ToArray(), isP, RoomAi.Is(name)));
                _trainSeen.Add((name, isP, body.ToArray()));
            }
        }   // foreach train

        if (sigOk && _sbe != null && _bZoom >= 0.08f)   // alejado irreconocible: se ahorra el recorrido por entrada
        {
            // The visible canvas mapped back to board coordinates (the inverse of Bp), grown by
            // 400 on each side so signals just off-screen are still walked.
            var view = new RectangleF(-_bOrigin.X / _bZoom, -_bOrigin.Y / _bZoom,
                _canvas.Width / _bZoom, _canvas.Height / _bZoom);
            view.Inflate(400f, 400f);              // margen inicial por lado: recorta el trabajo de fuera
            foreach (var s in board.Signals)
            {
                // Signals that already have an itinerary are skipped here because AddItins draws
                // their route.
                if (view.Contains(s.At) && !HasItin(s.S.Obj))
                {
                    int al = live.Aspect(s.S);
                    // Only signals with aspect 1 or higher and a resolvable place on the schematic
                    // circuits are walked.
                    if (al >= 1 && SchematicCircuits.SignalPlace(_sbe, s.S, out int se, out double sx, out int spos))
                    {
                        bool call = RoomMapDraw.IsCallOn(al);
                        var got = new List<(int E, double A, double B)>();
                        // The walk stops at 4000; its pieces are kept when the walk returns true,
                        // or always for a call-on aspect, and each piece is stored per edge with
                        // the call-on flag.
                        if (SchematicCircuits.Walk(_g, _sbe, se, sx, spos, pilotScore,
                            (e, a, b) => got.Add((e, a, b)), 4000d) || call)
                            foreach (var (e, a, b) in got)
                            {
                                if (!live.Route.TryGetValue(e, out var lst))
                                    live.Route[e] = lst = new List<(double, double, bool)>();
                                lst.Add((a, b, call));
                            }
                    }
                }
            }
        }

        // Itineraries and flashes are added after trains and signal routes so they work on the
        // same live object and fill itinLocked last.
        AddItins(live, pilotScore, itinLocked);
        AddFlashes(live);
        return live;
    }

    /// <summary>Zona OR bajo el cursor: clic sobre una estación o sobre cualquier tramo de vía de su sector.</summary>
    string ZoneAt(Point p)
    {
        if (_g == null) return null;
        // Label rectangles are checked first so a click on a station's name selects it even where
        // it has no areas under it.
        foreach (var (n, r) in _stLabels)
            if (r.Contains(p) && Listed(n)) return n;   // sitios sin áreas bajo el rótulo
        string best = null;
        // Next comes the nearest listed station within Theme.Px(14) of the click in overview
        // coordinates.
        float bestD = Theme.Px(14d);
        if (_stations != null)
            foreach (var (name, sx, sy, _sp) in _stations)
            {
                var s = Ov(sx, sy);
                // el área de un sector puede estar muy lejos de la traza (Miedes, París); su rótulo es la referencia visual
                double d = Math.Sqrt((s.X - p.X) * (s.X - p.X) + (s.Y - p.Y) * (s.Y - p.Y));
                if (d < bestD && Listed(name)) { bestD = (float)d; best = name; }
            }
        // Edge hit-testing runs only when no station was hit and the edge-to-zone map exists.
        if (best != null || _edgeZone == null) return best;
        double segD = Theme.Px(9d);
        int seg = -1;
        // Every segment of every edge is tested, and the closest within Theme.Px(9) decides; its
        // zone comes from _edgeZone, or null if the edge has none.
        for (int i = 0; i < _g.Edges.Length; i++)
        {
            var e = _g.Edges[i];
            for (int k = 1; k < e.X.Length; k++)
            {
                var a = Ov(e.X[k - 1], e.Y[k - 1]);
                var b = Ov(e.X[k], e.Y[k]);
                double q = SegDist(p, a, b);
                if (q < segD) { segD = q; seg = i; }
            }
        }
        return seg >= 0 && _edgeZone.TryGetValue(seg, out var z) ? z : null;
    }

    static double SegDist(Point p, PointF a, PointF b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y;
        double len2 = vx * vx + vy * vy;
        // f is the click's projection onto the segment clamped to 0..1, so points beyond either
        // end measure to that endpoint; a zero-length segment uses a.
        double f = len2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2));
        double dx = a.X + vx * f - p.X, dy = a.Y + vy * f - p.Y;
        // Example: a = (0,0), b = (10,0), p = (15,3) gives f = min(1, 150/100) = 1, so the nearest
        // point is b and the distance is √34 ≈ 5.83.
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
