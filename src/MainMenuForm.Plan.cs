using System.Drawing.Drawing2D;
using System.Text.Json;

namespace SelectOR
{
    // El plan de viaje en el mapa de la ventana principal (RoadBook, editado con ItinDrag) y las
    // infracciones de velocidad del tren propio frente a él (InfrMap), guardadas en el servidor.
    public sealed partial class MainMenuForm
    {
        readonly RoadBook _plan = new RoadBook();
        readonly ItinDrag _itin = new ItinDrag();
        RoundButton _planBtn;
        bool _planning;                 // "Plan de viaje" activo: los clics en la vía ponen puntos
        Point _pressAt;
        double _planAt = double.NaN;    // m del plan hasta el tren propio
        // el exceso en curso: dónde empezó (m sobre la traza y sitio), el límite y la punta de velocidad
        (double D0, double Lat, double Lon, double Limit, double Top)? _over;
        string _infrSaid;               // la última infracción guardada, con la línea del plan hasta la siguiente o el fin de la marcha

        void InitPlan()
        {
            _planBtn = AddEntry("Plan de viaje", TogglePlan);
            AddEntry("Infracciones", ListInfractions);
            _map.Overlay += DrawPlan;
            _map.TakePress = PlanPress;
            _map.MouseMove += (s, e) => { if (_itin.Active) { _itin.Move(_plan, _map.LatLonOf, 1 / _map.PxPerM, e.Location); _map.Invalidate(); } };
            _map.MouseUp += (s, e) =>
            {
                if (!_itin.Active) return;
                _itin.Up(_plan, _map.LatLonOf, 1 / _map.PxPerM, e.Location, Math.Abs(e.X - _pressAt.X) + Math.Abs(e.Y - _pressAt.Y) > 4);
                PlanShown();
            };
            _map.MapClick += PlanClick;
            _routes.SelectedIndexChanged += (s, e) => { _plan.Reset(RouteDir); _over = null; PlanShown(); };
            OwnFix += PlanFix;
            // al cerrarse el simulador acaba el exceso que hubiera en curso
            Action<string> ended = t => { if (!Drive.Running && IsHandleCreated) BeginInvoke(new Action(() => { _infrSaid = null; EndOver(); })); };
            Drive.Status += ended;
            Disposed += (s, e) => Drive.Status -= ended;
        }

        /// <summary>Activa o quita la edición del plan; el primer punto, si se conduce, es el tren propio.</summary>
        async void TogglePlan()
        {
            if (RouteDir == null) return;
            _planning = !_planning;
            _planBtn.BaseColor = _planning ? Theme.Accent : Theme.Surface2;
            _planBtn.HoverColor = _planning ? Theme.AccentHi : Theme.SurfaceHi;
            _planBtn.Invalidate();
            if (!_planning) _itin.Cancel();
            else
            {
                _plan.Graph ??= (await Loaded()).G;
                if (_plan.Graph != null && _plan.Points.Count == 0 && _own is { } o && _plan.AddPoint(o.Lat, o.Lon, 50)) _plan.Replan();
            }
            PlanShown();
        }

        async void PlanClick(double lat, double lon, MouseButtons b, Point p)
        {
            if (!_planning || b != MouseButtons.Left || RouteDir == null) return;
            _plan.Graph ??= (await Loaded()).G;
            if (_plan.Graph == null) return;
            if (!_plan.AddPoint(lat, lon, ItinDrag.MaxM(1 / _map.PxPerM))) { _map.Status = I18n.T("Plan de viaje: no hay vía cerca de ese punto."); return; }
            _plan.Replan();
            PlanShown();
        }

        // ItinDrag se queda la pulsación sobre un punto o un tramo del plan (mover, intercalar, borrar)
        bool PlanPress(MouseEventArgs e)
        {
            _pressAt = e.Location;
            if (!_planning || _plan.Graph == null) return false;
            bool took = _itin.Down(_plan, _map.ScreenOf, _map.LatLonOf, 1 / _map.PxPerM, e.Location, e.Button, out bool changed);
            if (changed) PlanShown();
            return took;
        }

        /// <summary>El plan en la línea de estado del mapa: su largo y los límites que quedan por delante.</summary>
        void PlanShown()
        {
            static string Km(double m) => m >= 1000 ? (m / 1000).ToString("0.0") + " km" : m.ToString("0") + " m";
            if (!_planning && !_plan.HasPlan) _map.Status = "";
            else if (_plan.Points.Count < 2) _map.Status = I18n.T("Plan de viaje: pulsa en la vía para poner sus puntos (dos por lo menos).");
            else if (!_plan.HasPlan) _map.Status = I18n.T("Plan de viaje: no hay camino por las vías entre sus puntos.");
            else
            {
                double from = _plan.ReachedPoints >= _plan.Points.Count ? double.PositiveInfinity : double.IsNaN(_planAt) ? 0 : _planAt;   // hecho: nada por delante
                var ahead = _plan.LimitsAhead.Where(l => l.d >= from).Take(4).Select(l => string.Format(I18n.T("{0} km/h a {1}"), l.kmh, Km(l.d - from))).ToList();
                _map.Status = string.Format(I18n.T("Plan de viaje: {0}"), Km(_plan.TotalLen)) + " · "
                    + (ahead.Count > 0 ? I18n.T("límites") + ": " + string.Join(", ", ahead) : I18n.T("sin límites por delante")) + (_infrSaid == null ? "" : " · " + _infrSaid);
            }
            _map.Invalidate();
        }

        void DrawPlan(Graphics g, Func<double, double, PointF> proj)
        {
            if (_plan.Points.Count == 0) return;
            using (var glow = new Pen(Color.FromArgb(170, 20, 22, 24), 7) { LineJoin = LineJoin.Round })
            using (var pen = new Pen(Color.FromArgb(100, 181, 246), 3.4f) { LineJoin = LineJoin.Round })
                foreach (var l in _plan.Lines().Where(l => l.Length > 1))
                {
                    var pts = l.Select(q => proj(q.Lat, q.Lon)).ToArray();
                    g.DrawLines(glow, pts); g.DrawLines(pen, pts);
                }
            for (int i = 0; i < _plan.Points.Count; i++)
            {
                var p = proj(_plan.Points[i].Lat, _plan.Points[i].Lon);
                var c = i < _plan.ReachedPoints ? Theme.Subtle : Color.FromArgb(100, 181, 246);
                if (i > 0 && i < _plan.Points.Count - 1) { ItinDrag.DrawVia(g, p, 6.5f, c); continue; }
                using (var b = new SolidBrush(c)) g.FillEllipse(b, p.X - 7, p.Y - 7, 14, 14);
                using (var pen = new Pen(Color.FromArgb(30, 34, 38), 2)) g.DrawEllipse(pen, p.X - 7, p.Y - 7, 14, 14);
            }
            _itin.Draw(g, proj);
        }

        // ---------- excesos de velocidad ----------

        /// <summary>Cada fijo del tren propio: su sitio en el plan (puntos alcanzados) y, por encima del
        /// límite del plan ahí, el exceso en curso; al volver por debajo se guarda una infracción.</summary>
        void PlanFix()
        {
            if (!_plan.HasPlan || _own is not { } o) return;
            if (_trail.Points.Count <= 1) { _plan.ReachedPoints = 0; _infrSaid = null; }   // otra marcha
            _planAt = _plan.Follow(o.Lat, o.Lon, 30);
            double lim = _plan.LimitAt(_planAt);
            if (o.Kmh > lim) _over = _over is { } v ? v with { Top = Math.Max(v.Top, o.Kmh) } : (TrailLen(), o.Lat, o.Lon, lim, o.Kmh);
            else EndOver();
            PlanShown();
        }

        double TrailLen()
        {
            var p = _trail.Points; double d = 0;
            for (int i = 1; i < p.Count; i++) d += LiveMates.Haversine(p[i - 1].Lat, p[i - 1].Lon, p[i].Lat, p[i].Lon);
            return d;
        }

        void EndOver()
        {
            if (_over is not { } v) return;
            _over = null;
            SaveInfraction(new InfrPlace { Trail = EncodePolyline(_trail.Points), D0 = v.D0, D1 = TrailLen(), Lat = v.Lat, Lon = v.Lon, LimitKmh = v.Limit, MaxKmh = v.Top });
        }

        /// <summary>Guarda la infracción del usuario en esta ruta (infraction_save).</summary>
        async void SaveInfraction(InfrPlace p)
        {
            var (_, err) = await Supa.RpcAsync("infraction_save", new
            {
                p_route = RouteIds.IdOf(RouteDir), p_trail = p.Trail, p_d0 = p.D0, p_d1 = p.D1, p_lat = Json(p.Lat), p_lon = Json(p.Lon), p_limit = p.LimitKmh, p_kmh = p.MaxKmh,
            });
            _infrSaid = err == null ? string.Format(I18n.T("Infracción: {0:0} km/h con límite de {1:0} km/h"), p.MaxKmh, p.LimitKmh)
                : I18n.T("No se ha guardado la infracción") + ": " + err;
            PlanShown();
        }

        static double? Json(double v) => double.IsNaN(v) ? null : v;   // NaN = no se sabe

        /// <summary>Las infracciones del usuario en la ruta elegida (infractions_list); abre la que se elija.</summary>
        async void ListInfractions()
        {
            if (RouteDir == null) return;
            string dir = RouteDir;
            var (json, err) = await Supa.RpcAsync("infractions_list", new { p_route = RouteIds.IdOf(dir) });
            List<JsonElement> rows = null;
            if (err == null) using (var doc = JsonDocument.Parse(json)) rows = doc.RootElement.EnumerateArray().Select(r => r.Clone()).ToList();
            if (err != null || rows.Count == 0)
            {
                ThemedBox.Show(this, err ?? I18n.T("No tienes infracciones en esta ruta."), I18n.T("Infracciones"), MessageBoxButtons.OK, err == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                return;
            }
            using var pick = new FormDialog(I18n.T("Infracciones"), I18n.T("Abrir"), 460, "⚠", I18n.T("Excesos de velocidad de tu tren sobre el plan de viaje"));
            pick.AddCombo("infr", I18n.T("Infracción"), rows.Select(InfrName), rows.Count - 1);
            if (pick.ShowDialog(this) != DialogResult.OK || pick.Index("infr") < 0) return;
            var (g, _) = await Loaded();
            if (g != null && RouteDir == dir) OpenInfraction(rows[pick.Index("infr")], g, dir);
        }

        static double Num(JsonElement r, string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;

        static string InfrName(JsonElement r) => string.Format(I18n.T("{0:dd/MM/yyyy HH:mm} · {1:0} km/h con límite de {2:0} km/h"),
            DateTimeOffset.FromUnixTimeSeconds((long)(double.IsNaN(Num(r, "at")) ? 0 : Num(r, "at"))).LocalDateTime, Num(r, "kmh"), Num(r, "limit"));

        /// <summary>La ventana de una infracción: su mapa compacto guardado (FromCompact) o, la primera vez,
        /// InfrMap.Build sobre la ruta, que se guarda con ella (ToCompact).</summary>
        Form OpenInfraction(JsonElement r, RouteGraph g, string dir)
        {
            var m = r.TryGetProperty("map", out var c) && c.ValueKind == JsonValueKind.Object ? InfrMap.FromCompact(c.GetRawText(), Num(r, "kmh")) : null;
            string err = null;
            if (m == null)
            {
                var p = new InfrPlace
                {
                    Trail = r.TryGetProperty("trail", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : "",
                    D0 = Num(r, "d0"), D1 = Num(r, "d1"), Lat = Num(r, "lat"), Lon = Num(r, "lon"), LimitKmh = Num(r, "limit"), MaxKmh = Num(r, "kmh"),
                };
                (m, err) = InfrMap.Build(g, dir, p);
                if (m != null) _ = Supa.RpcAsync("infraction_save", new { p_id = r.GetProperty("id").GetInt64(), p_map = m.ToCompact() });
            }
            var f = new Form { Text = InfrName(r), ClientSize = new Size(Theme.Px(720), Theme.Px(560)), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
            DialogKit.Dress(f, true);
            if (m == null) f.Controls.Add(new Label { Text = err, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = Theme.Font(10f) });
            f.Resize += (s, e) => f.Invalidate();
            f.Paint += (s, e) =>
            {
                if (m == null) return;
                int pad = Theme.Px(12), ph = Theme.Px(170);
                using var small = Theme.Font(8f); using var bold = Theme.Font(9f, FontStyle.Bold);
                var rm = new Rectangle(pad, pad, f.ClientSize.Width - 2 * pad, f.ClientSize.Height - 3 * pad - ph);
                m.PaintMap(e.Graphics, rm, small, bold, Theme.Px(100) / 100f);
                m.PaintProfile(e.Graphics, new Rectangle(pad, rm.Bottom + pad, rm.Width, ph), small, bold, Theme.Px(100) / 100f);
            };
            f.Show(this);
            return f;
        }
    }
}
