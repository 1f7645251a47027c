using System.Drawing.Drawing2D;

namespace SelectOR
{
    // Conducir in the main window: the own train that the simulator reports through the link
    // (Drive.Link) while it runs, and its trail; on the route's map, a layer with the trains, the
    // trail, the switches and the signal heads as the link reports them (RoomMapView), and a click
    // on a switch or a signal to set it (OverlayMenu).
    public sealed partial class MainMenuForm
    {
        readonly DriveTrail _trail = new DriveTrail();
        /// <summary>The own train's last fix while driving, null when not: place, heading, speed
        /// (from the last two fixes) and when it came.</summary>
        (double Lat, double Lon, double Heading, double Kmh, DateTime At)? _own;
        /// <summary>After each new fix of the own train, on this window's thread.</summary>
        event Action OwnFix;
        /// <summary>The drive's map state, null when not driving (or the route's geometry is not read yet).</summary>
        RoomMapView _view;
        /// <summary>The signals of _view's route by track edge: where each signal's ways start.</summary>
        Dictionary<int, List<(double off, int dir, int obj)>> _sbe;

        async void DriveRoute()
        {
            if (RouteDir == null || Drive.Running) return;
            _drive.Enabled = false;
            _trail.Clear(); _own = null;
            string dir = RouteDir;
            try
            {
                var run = Drive.RunAsync(dir, _prefs);
                var link = Drive.Link;
                Action changed = () => { if (IsHandleCreated) BeginInvoke(new Action(() => OnLink(link))); };
                Action<string, int, int, string> result = (who, order, pos, status) => { if (IsHandleCreated) BeginInvoke(new Action(() => _map.Status = ThrowText(order, pos, status))); };
                if (link != null) { link.Changed += changed; link.Result += result; }
                _map.Overlay += DrawDrive; _map.MapClick += DriveClick;
                try
                {
                    try
                    {
                        var (g, _) = await Loaded();
                        var geo = await Task.Run(() => RoomMapGeo.Build(g, dir));
                        _sbe = g == null ? null : SchematicCircuits.SignalsByEdge(g, geo);
                        _view = new RoomMapView { Geo = geo };
                        if (link != null) OnLink(link);
                    }
                    catch { }   // without the route's geometry the layer shows the own train and its trail
                    await run; _map.Status = "";
                }
                finally
                {
                    if (link != null) { link.Changed -= changed; link.Result -= result; }
                    _map.Overlay -= DrawDrive; _map.MapClick -= DriveClick;
                    OverlayMenu.Current?.Close();   // a switch's or signal's menu goes with the drive
                    _own = null; _view = null; _map.Invalidate();
                }
            }
            catch (Exception ex) { ThemedBox.Show(this, ex.Message, I18n.T("Conducir"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { _drive.Enabled = true; }
        }

        /// <summary>The link reported: the map state, and the own train (the first one) in latitude/longitude.</summary>
        void OnLink(LocalMapLink link)
        {
            FillView(link);
            if (!Drive.Running || link.Trains.Count == 0) { _map.Invalidate(); return; }
            var (_, _, _, x, y, heading, _) = link.Trains[0];
            if (!OrGeo.TryLatLon(x, y, out var lat, out var lon)) return;
            var now = DateTime.UtcNow;
            double kmh = 0;
            if (_own is { } o)
            {
                // the same place: no new fix, unless it has stood for 10 s with a speed still shown (then 0)
                bool still = o.Lat == lat && o.Lon == lon;
                if (still && ((now - o.At).TotalSeconds < 10 || o.Kmh == 0)) { _map.Invalidate(); return; }
                if (!still) kmh = LiveMates.Haversine(o.Lat, o.Lon, lat, lon) / Math.Max((now - o.At).TotalSeconds, 0.1) * 3.6;
            }
            _own = (lat, lon, heading, kmh, now);
            _trail.Add(lat, lon);
            OwnFix?.Invoke();
            _map.Invalidate();
        }

        /// <summary>The link's switches, signal heads and other trains into the drive's map state.</summary>
        void FillView(LocalMapLink link)
        {
            var v = _view;
            if (v == null) return;
            var geo = v.Geo;
            byte[] st = link.States, sig = link.SigStates;
            // one byte per switch in the order of the route's junctions (geo.OrderOf), the exit it is set to
            v.SwitchPos = st == null ? null : sw => geo.OrderOf.TryGetValue(sw.Node, out int o) && o < st.Length ? st[o] : -1;
            // a pair per signal head (aspect, draw state), as SwitchPilot's SIGS
            bool ok = sig != null && geo.Heads.Count > 0 && sig.Length == 2 * geo.Heads.Count;
            v.SignalsOk = ok;
            v.HeadState = h => ok ? sig[2 * h] : -1;
            v.HeadDraw = h => ok ? sig[2 * h + 1] : -1;
            v.AiTrains = link.Trains.Skip(1).Select(t => OrGeo.TryLatLon(t.x, t.y, out var la, out var lo) ? (t.name, la, lo, t.heading) : default)
                .Where(t => t.name != null).ToList();
        }

        static string ThrowText(int order, int pos, string status) => status == "ok"
            ? string.Format(I18n.T("Aguja {0}: puesta a la posición {1}."), order, pos)
            : string.Format(I18n.T("Aguja {0}: el simulador no la ha movido a la posición {1} ({2})."), order, pos, status);

        /// <summary>Where a signal stands on the map: its foot on the track and the end of its arm, which
        /// runs in its direction from the top of its mast (on the right of the track).</summary>
        static (PointF Foot, PointF Top, PointF End, float Dx) SignalArm(RoomMapGeo.Sig sg, Func<double, double, PointF> at)
        {
            var foot = at(sg.Lat, sg.Lon);
            float dx = double.IsNaN(sg.Hdg) ? 1 : (float)Math.Cos(sg.Hdg), dy = double.IsNaN(sg.Hdg) ? 0 : (float)Math.Sin(sg.Hdg);
            var top = new PointF(foot.X - dy * Theme.Px(9), foot.Y + dx * Theme.Px(9));
            return (foot, top, new PointF(top.X + dx * Theme.Px(5), top.Y + dy * Theme.Px(5)), dx);
        }

        /// <summary>The drive's layer: the ways of the signal being set, the trail, the switches, the
        /// signals, the other trains, the own train and the banner.</summary>
        void DrawDrive(Graphics g, Func<double, double, PointF> at)
        {
            var v = _view;
            var geo = v?.Geo;
            PointF[] Line(IEnumerable<(double Lat, double Lon)> pts) => pts.Select(p => at(p.Lat, p.Lon)).ToArray();
            using var small = Theme.Font(7.5f, FontStyle.Bold);
            if (v?.Pick != null)
                using (var pen = new Pen(SchematicDraw.RouteColor, Theme.Px(4)) { DashStyle = DashStyle.Dash, LineJoin = LineJoin.Round })
                using (var fill = new SolidBrush(Color.FromArgb(230, 20, 60, 30)))
                using (var tb = new SolidBrush(SchematicDraw.RouteColor))
                    for (int i = 0; i < v.Pick.Opts.Count; i++)
                    {
                        var o = v.Pick.Opts[i];
                        foreach (var part in o.Parts) if (part.Count >= 2) g.DrawLines(pen, Line(part));
                        var e = at(o.Lat, o.Lon);
                        float r = Theme.Px(8);
                        g.FillEllipse(fill, e.X - r, e.Y - r, 2 * r, 2 * r);
                        g.DrawString((i + 1).ToString(), small, tb, e.X - r / 2, e.Y - r / 2 - 1);
                    }
            if (_trail.Points.Count >= 2)
                using (var pen = new Pen(Color.FromArgb(200, Theme.AccentHi), Theme.Px(3)) { LineJoin = LineJoin.Round })
                    g.DrawLines(pen, Line(_trail.Points));
            if (geo != null && v.SwitchPos != null)
                foreach (var sw in geo.Switches.Where(w => !w.Hidden))
                {
                    var legs = sw.Branch.Select(l => l == null ? null : Line(l)).ToArray();
                    int pos = v.SwitchPos(sw), k = pos > 0 && pos < legs.Length ? pos : 0;
                    SchematicDraw.DrawSwitchState(g, legs[k], legs[k == 0 ? 1 : 0], pos, false, Theme.Px(3), MstsSwitch.Pos0, null);
                }
            if (geo != null && v.SignalsOk)
            {
                // the heads' states as RoomMapDraw reads them: the pairs and the draw states
                var heads = Enumerable.Range(0, geo.Heads.Count);
                byte[] states = heads.SelectMany(h => new[] { (byte)v.HeadState(h), (byte)v.HeadDraw(h) }).ToArray();
                byte[] blocks = heads.Select(h => (byte)v.HeadDraw(h)).ToArray();
                using var mast = new Pen(Color.FromArgb(150, 160, 170), 1.2f);
                foreach (var sg in geo.Signals)
                {
                    var (foot, top, end, dx) = SignalArm(sg, at);
                    g.DrawLines(mast, new[] { foot, top, end });
                    var fig = Math.Abs(dx) >= 0.5f ? RoomMapDraw.ShowFigure(geo, blocks, states, sg) : null;
                    if (fig != null)
                    {
                        var box = RoomMapDraw.DrawFigure(g, fig, end, Theme.Px(2.6), false, dx >= 0 ? 1 : -1);
                        if (fig.Pap != null) RoomMapDraw.DrawPap(g, fig, dx >= 0 ? box.Right + 2 : box.Left - Theme.Px(9), box.Top, Theme.Px(7));
                        continue;
                    }
                    float r = Theme.Px(3.5);
                    using (var b = new SolidBrush(RoomMapDraw.AspectColor(v.HeadState(geo.SignalEntryOf(sg))))) g.FillEllipse(b, end.X - r, end.Y - r, 2 * r, 2 * r);
                }
            }
            if (v != null)
            {
                using var ai = new SolidBrush(RouteLiveMap.FreightCol);
                foreach (var (label, lat, lon, _) in v.AiTrains)
                {
                    var p = at(lat, lon);
                    float r = Theme.Px(5);
                    g.FillEllipse(ai, p.X - r, p.Y - r, 2 * r, 2 * r);
                    g.DrawString(label, small, ai, p.X + r + 2, p.Y - r - 2);
                }
            }
            if (_own is { } me)
            {
                // the own train: a dot with a point towards its heading (degrees clockwise from north)
                var p = at(me.Lat, me.Lon);
                float r = Theme.Px(7), hx = (float)Math.Sin(me.Heading * Math.PI / 180), hy = -(float)Math.Cos(me.Heading * Math.PI / 180);
                using (var b = new SolidBrush(Theme.Accent))
                {
                    g.FillPolygon(b, new[] { new PointF(p.X + hx * 2 * r, p.Y + hy * 2 * r), new PointF(p.X - hy * r, p.Y + hx * r), new PointF(p.X + hy * r, p.Y - hx * r) });
                    g.FillEllipse(b, p.X - r, p.Y - r, 2 * r, 2 * r);
                }
                using (var ring = new Pen(Color.White, 2f)) g.DrawEllipse(ring, p.X - r, p.Y - r, 2 * r, 2 * r);
            }
            if (v?.Banner is string text)
                using (var f = Theme.Font(9f, FontStyle.Bold))
                {
                    var sz = TextRenderer.MeasureText(text, f);
                    var rc = new Rectangle((_map.Width - sz.Width) / 2 - Theme.Px(12), Theme.Px(12), sz.Width + Theme.Px(24), sz.Height + Theme.Px(12));
                    using (var b = new SolidBrush(Color.FromArgb(230, 20, 60, 30))) g.FillRectangle(b, rc);
                    TextRenderer.DrawText(g, text, f, rc, Color.FromArgb(236, 240, 244), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
        }

        /// <summary>A click on the map while driving: on a switch, the menu of its positions; on a
        /// signal, the menu of the ways it can set.</summary>
        void DriveClick(double lat, double lon, MouseButtons button, Point p)
        {
            var v = _view;
            var link = Drive.Link;
            if (v == null || link == null || button != MouseButtons.Left || _planning) return;   // while planning, clicks make the plan
            float Away(PointF q) => (float)Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
            float SwAway(RouteGraph.SwitchGeo w) => Away(_map.ScreenOf(w.Lat, w.Lon));
            float SigAway(RoomMapGeo.Sig s) { var a = SignalArm(s, _map.ScreenOf); return Math.Min(Away(a.Foot), Away(a.End)); }
            var sw = v.Geo.Switches.Where(w => !w.Hidden).OrderBy(SwAway).FirstOrDefault();
            var sg = v.Geo.Signals.OrderBy(SigAway).FirstOrDefault();
            float dw = sw == null ? float.MaxValue : SwAway(sw), ds = sg == null ? float.MaxValue : SigAway(sg);
            if (Math.Min(dw, ds) > Theme.Px(12)) return;
            var screen = _map.PointToScreen(p);
            if (dw <= ds) SwitchMenu(v, link, sw, screen); else SignalMenu(v, link, sg, screen);
        }

        void SwitchMenu(RoomMapView v, LocalMapLink link, RouteGraph.SwitchGeo sw, Point screen)
        {
            int order = v.Geo.OrderOf[sw.Node], now = v.SwitchPos?.Invoke(sw) ?? -1;
            var items = Enumerable.Range(0, sw.Branch.Length).Where(k => sw.Branch[k] != null).Select(k => new OverlayMenu.Item
            {
                Text = k == MstsSwitch.Pos0 ? I18n.T("Vía directa") : string.Format(I18n.T("Vía desviada ({0})"), k),
                Checked = k == now,
                Click = () => { link.Throw(order, k); _map.Status = string.Format(I18n.T("Aguja {0}: moviéndola a la posición {1}…"), order, k); },
            }).ToList();
            OverlayMenu.Show(screen, string.Format(I18n.T("Aguja {0}"), order), items);
        }

        /// <summary>The ways the signal can set (the dispatch room's: SchematicCircuits.Options up to
        /// 3 km), drawn on the map while the menu is open; the chosen one goes to the simulator.</summary>
        void SignalMenu(RoomMapView v, LocalMapLink link, RoomMapGeo.Sig sg, Point screen)
        {
            var g = v.Geo.Graph;
            if (g == null || _sbe == null || !SchematicCircuits.SignalPlace(_sbe, sg, out int e, out double off, out int dir)) { _map.Status = I18n.T("No se sabe por dónde sigue la vía desde esa señal."); return; }
            var opts = SchematicCircuits.Options(g, _sbe, e, off, dir, 3000);
            if (opts.Count == 0) { _map.Status = I18n.T("Desde esa señal no hay ningún destino a menos de 3 km."); return; }
            var pick = new RoomMapView.ItinPick { Origin = sg.Obj };
            foreach (var o in opts)
            {
                var (x, y) = g.PointAt(o.EndEdge, o.EndOff);
                var (la, lo) = g.Unproj(x, y);
                pick.Opts.Add(new RoomMapView.ItinPickOpt { Opt = o, Lat = la, Lon = lo, Parts = o.Pieces.Select(q => SchematicCircuits.PieceLatLon(g, q.e, q.a, q.b)).ToList() });
            }
            v.Pick = pick;
            v.Banner = string.Format(I18n.T("Itinerario desde la señal {0}: elige el camino en el menú"), sg.Obj);
            var items = pick.Opts.Select((o, i) => new OverlayMenu.Item
            {
                Text = $"{i + 1} · → " + (o.Opt.Dest >= 0 ? string.Format(I18n.T("señal {0}"), o.Opt.Dest) : I18n.T("topera")) + $" ({o.Opt.Len:0} m)",
                Color = SchematicDraw.RouteColor,
                Click = () => { link.Signal(sg.Obj, i); _map.Status = string.Format(I18n.T("Señal {0}: itinerario pedido al simulador."), sg.Obj); },
            }).ToList();
            var m = OverlayMenu.Show(screen, string.Format(I18n.T("Señal {0}"), sg.Obj), items);
            m.FormClosed += (s, a) => { if (v.Pick == pick) { v.Pick = null; v.Banner = null; } _map.Invalidate(); };
            _map.Invalidate();
        }
    }
}
