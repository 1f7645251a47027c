using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelectOR
{
    /// <summary>Consola de despacho: esquema de vías de la sala con trenes en vivo, lista de trenes,
    /// seguimiento y localización de un tren.</summary>
    public sealed partial class DispatchForm : Form
    {
        /// Tren que sigue el esquema: se recentra en cada refresco. Volver a pedirlo con el mismo
        /// tren lo desactiva.
        void FollowToggle(string name)
        {
            // Asking again for the followed train clears it; any other name replaces the previous
            // one.
            _followTrain = _followTrain == name ? null : name;
            // The first centring zooms in; later ticks only recentre.
            if (_followTrain != null) FollowTick(true);
            _trainList?.Invalidate();
            _canvas.Invalidate();
        }

        /// "Localizar": deja el esquema pulsando un anillo verde 2,5 s sobre dónde está el tren. Si
        /// alguien seguía a otro, lo suelta para que el encuadre no se lo lleve de vuelta; si el tren
        /// seleccionado está en otro cuadro se abre en su zona/BR.
        void LocateTrain(string name)
        {
            // Another followed train is dropped, otherwise the next tick would pull the view back
            // to it.
            if (_followTrain != null && _followTrain != name) _followTrain = null;
            CenterOnTrain(name, zoomIn: true);
            _locateTrain = name;
            _locateUntil = DateTime.UtcNow.AddSeconds(2.5);
            _trainList?.Invalidate();
            _canvas.Invalidate();
        }

        /// Onda verde expansiva y aro firme sobre el tren localizado, durante 2,5 s.
        void DrawLocate(Graphics g)
        {
            // Once the 2.5 s pass, nothing is drawn, yet _locateTrain stays set; a new locate
            // simply overwrites it.
            if (_locateTrain == null || DateTime.UtcNow > _locateUntil) return;
            var p = TrainScreen(_locateTrain);
            if (p == null) return;
            double left = (_locateUntil - DateTime.UtcNow).TotalSeconds;          // se apaga al final
            // ph is the fraction of the current pulse; 2.2 pulses per second, so at 1.0 s elapsed
            // ph = 2.2 % 1 = 0.2.
            double ph = (2.5 - left) * 2.2 % 1;                                    // fase del palpito por ciclo
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Radius grows from 14 to 40 scaled pixels over each pulse, so the wave restarts small
            // at every cycle.
            float rr = Theme.Px(14f) + (float)ph * Theme.Px(26f);
            // Alpha fades as the wave grows and, in the last 0.6 s, scales by left/0.6; with ph =
            // 0.2 and 1.2 s left, al = 230 × 0.8 × 1 = 184.
            int al = (int)(230 * (1 - ph) * Math.Min(1, left / 0.6));
            using (var glow = new Pen(Color.FromArgb(Math.Max(0, al), 102, 197, 106), 3f))
            {
                g.DrawEllipse(glow, p.Value.X - rr, p.Value.Y - rr, 2 * rr, 2 * rr);  // onda expansiva
                using (var core = new Pen(Color.FromArgb(Math.Max(0, (int)(200 * Math.Min(1, left / 0.6))), 102, 197, 106), 2f))
                { float cr = Theme.Px(12f); g.DrawEllipse(core, p.Value.X - cr, p.Value.Y - cr, 2 * cr, 2 * cr); }  // aro firme
            }
        }

        /// Pantalla (en el cuadro visible) de un tren por nombre, o null — para animar su etiqueta.
        PointF? TrainScreen(string name)
        {
            var pilot = _pilot; if (pilot == null || !pilot.Ready) return null;
            var tr = pilot.Trains.FirstOrDefault(q => q.Item1 == name);
            // A default tuple has a null name, which is how a missing train is detected.
            if (tr.Item1 == null) return null;
            double lat, lon;
            if (!TrainLL(tr.Item1, tr.Item2, tr.Item3, tr.Item4, tr.Item5, out lat, out lon)) return null;
            try
            {
                if (Board && _board != null)
                {
                    var gp = _board.G.Proj(lat, lon); var w = _board.W(gp.Item1, gp.Item2);
                    return new PointF(_bOrigin.X + w.X * _bZoom, _bOrigin.Y + w.Y * _bZoom);
                }
                if (!Overview && _cur != null && _cur.Map(lat, lon, out var pt))
                    return new PointF(_origin.X + pt.X * _zoom, _origin.Y + pt.Y * _zoom);
            }
            catch { }
            return null;
        }

        // Si hay un tren seguido, recentra el esquema en él; si ese tren ya no existe, se deja de seguir.
        void FollowTick(bool first = false)
        {
            if (_followTrain == null) return;
            if (!CenterOnTrain(_followTrain, first)) { _followTrain = null; _trainList?.Invalidate(); }
        }

        // Centra el esquema en el tren, cambiando de cuadro si ya no está en el visible; zoomIn acerca
        // la malla si estaba muy alejada. Devuelve false si el tren ya no existe.
        bool CenterOnTrain(string name, bool zoomIn)
        {
            // With no ready pilot it returns true, so FollowTick keeps following until data
            // arrives; only a train missing from a ready list ends the follow.
            var pilot = _pilot; if (pilot == null || !pilot.Ready) return true;
            var tr = pilot.Trains.FirstOrDefault(q => q.Item1 == name);
            if (tr.Item1 == null) return false;                                  // ya no hay ese tren
            double lat, lon;
            // A train without a usable position is kept as found, so following survives short
            // position gaps.
            if (!TrainLL(tr.Item1, tr.Item2, tr.Item3, tr.Item4, tr.Item5, out lat, out lon)) return true; // sin posición fiable
            try
            {
                // cuadro activo: el de control (BR) o una zona
                bool inCuadro = _curBand > 0
                    ? BandZones(_curBand).Any(q => TrainInZone(tr.Item1, tr.Item2, tr.Item3, tr.Item4, tr.Item5, q))
                    : _curBand != 0 || _curZone == null || DepZones(_curZone).Any(q => TrainInZone(tr.Item1, tr.Item2, tr.Item3, tr.Item4, tr.Item5, q));
                if (!inCuadro)
                {
                    if (_curBand > 0)
                    {
                        // el tren ya no está en el BR visible → al BR del tren
                        var tz = _zones?.Select(q => q.Name).FirstOrDefault(q => TrainInZone(tr.Item1, tr.Item2, tr.Item3, tr.Item4, tr.Item5, q));
                        int bn = BandOfZone(tz);
                        // Select may reset _followTrain, so it is saved and restored around the
                        // frame change.
                        string keep = _followTrain;
                        if (bn > 0) Select(Bandas.Label(bn));
                        _followTrain = keep;                                     // el cambio de cuadro no lo cancela
                    }
                    else if (_curZone != null)
                    {
                        // su CTC ya no es la zona que vemos → a la zona del tren; si no sale o no está
                        // en la lista, al panel general.
                        var tz = _zones?.Select(q => q.Name)
                                     .FirstOrDefault(q => !IsLineZone(q) && TrainInZone(tr.Item1, tr.Item2, tr.Item3, tr.Item4, tr.Item5, q))
                                 ?? _zones?.Select(q => q.Name).FirstOrDefault(q => TrainInZone(tr.Item1, tr.Item2, tr.Item3, tr.Item4, tr.Item5, q));
                        string keep = _followTrain;
                        // A zone not in the list cannot be selected, so the general panel is used
                        // instead.
                        if (tz != null && Listed(tz)) Select(tz); else Select(General);
                        _followTrain = keep;                                     // el cambio de zona no lo cancela
                    }
                }
                var cw = _canvas.Width / 2f; var chh = _canvas.Height / 2f;
                if (Board && _board != null)
                {
                    var gp = _board.G.Proj(lat, lon); var w = _board.W(gp.Item1, gp.Item2);
                    // Zooming only acts when far out (below 0.6); an already closer view keeps its
                    // zoom.
                    if (zoomIn && _bZoom < 0.6f) _bZoom = 1.2f;
                    // The origin is chosen so the train's world point lands at the canvas centre:
                    // origin = centre − point × zoom.
                    _bOrigin = new PointF(cw - w.X * _bZoom, chh - w.Y * _bZoom);
                    // Marked as fitted so a later automatic fit does not undo the centring.
                    _bFitted = true;
                }
                else if (!Overview && _cur != null && _cur.Map(lat, lon, out var pt))
                {
                    _origin = new PointF(cw - pt.X * _zoom, chh - pt.Y * _zoom);
                    _fitted = true;
                }
            }
            catch { }
            _canvas.Invalidate();
            return true;
        }
        static (double, double) Lerp((double, double, double, double, DateTime, double) s, DateTime now)
        {
            // t is clamped to 0..1, so past the interval the position stays at the end point; the
            // 0.05 s floor avoids dividing by a zero or negative duration.
            double t = Math.Max(0, Math.Min(1, (now - s.Item5).TotalSeconds / Math.Max(0.05, s.Item6)));
            // Linear blend between the two points; with t = 0.5, (0,0)→(10,20) gives (5,10).
            return (s.Item1 + (s.Item3 - s.Item1) * t, s.Item2 + (s.Item4 - s.Item2) * t);
        }
        /// El servicio de un tren: "tipo de servicio → destino".
        static string NoText(string type, string dest)
        {
            var tipo = type.Length > 0 ? Tr(MainMenuForm.SalaServiceName(type)) : "";
            return tipo + (dest.Length > 0 ? (tipo.Length > 0 ? " → " : "→ ") + dest : "");
        }

        // ---------- panel derecho: chat → trenes ----------

        Panel BuildRightColumn()
        {
            InitSmooth();
            _canvas.Paint += (s, e) => DrawLocate(e.Graphics);
            // Dragging the canvas while following cancels the follow, so the user's pan is not
            // undone on the next tick.
            _canvas.MouseMove += (s, e) => { if (_dragging && _followTrain != null) { _followTrain = null; _trainList?.Invalidate(); } };
            _rightCol = new Panel { Dock = DockStyle.Right, Width = Theme.Px(300), BackColor = Theme.BgSidebar };
            var chatBox = BuildChat(); chatBox.Dock = DockStyle.Fill;

            // panel de los trenes en la sala
            _trainsBox = new Panel { Dock = DockStyle.Top, Height = Theme.Px(300), BackColor = Theme.BgSidebar,
                                    Padding = new Padding(Theme.Px(8), Theme.Px(6), Theme.Px(8), Theme.Px(6)) };
            _trainsHead = new Label { Dock = DockStyle.Top, Height = Theme.Px(22), Font = Theme.Font(8.5f, FontStyle.Bold),
                                     ForeColor = Theme.Subtle, BackColor = Theme.BgSidebar, AutoEllipsis = true, Text = Tr("TRENES EN LA SALA") };
            _trainList = new TrainList(this) { Dock = DockStyle.Fill };
            new ToolTip().SetToolTip(_trainList, Tr("Clic: localizar el tren · doble clic: seguirlo"));
            _trainsBox.Controls.Add(_trainList); _trainsBox.Controls.Add(_trainsHead);

            // raya de separación entre los trenes y el chat
            _trainsSep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(52, 60, 70) };
            _rightCol.Controls.Add(chatBox);
            _rightCol.Controls.Add(_trainsSep);
            _rightCol.Controls.Add(_trainsBox);
            // The trains box takes half the column, but never less than 130 scaled pixels.
            _rightCol.Resize += (s, e) => { _trainsBox.Height = Math.Max(Theme.Px(130), _rightCol.Height / 2); };
            // cambio de selección en la lista → refresco al instante, sin esperar al siguiente
            _list.SelectedIndexChanged += (s, e) => { try { BeginInvoke(new Action(TrainsTick)); } catch { } };
            // Strip bitmaps are owned here and disposed on close; entries may be null when loading
            // failed.
            FormClosed += (s, e) => { foreach (var b in _strips.Values) b?.Dispose(); _strips.Clear(); };
            return _rightCol;
        }

        // ---------- trenes en la sala ----------

        void TrainsTick()
        {
            if (_curBand > 0 && _schema) BuildBandSchema(_curBand);   // el esquema de operación avanza
            if (_trainList == null || IsDisposed) return;
            var rows = new List<TrainRow>();
            var pilot = _pilot;
            if (pilot != null && pilot.Ready)
            {
                // se cotejan los datos de cada tren con la última revisión: si cambian ⇒ se marca
                // «ha cambiado su servicio» y suena el aviso.
                foreach (var kv in pilot.TrainNos)
                {
                    // Stops are flattened to one string so a change in any stop is caught by one
                    // comparison.
                    var st = string.Join(" · ", kv.Value.Item5 ?? Array.Empty<string>());
                    // A train seen for the first time only records its data, with no chime.
                    if (_lastNos.TryGetValue(kv.Key, out var old))
                    {
                        if (old.Item1 != kv.Value.Item2 || old.Item2 != kv.Value.Item3 || old.Item3 != st)
                        {
                            // The stored text describes the old service, shown as "antes"; stops
                            // are added only when they changed.
                            _noChanged[kv.Key] = (DateTime.UtcNow, NoText(old.Item1, old.Item2) + (old.Item3 != st ? " · " + Tr("paradas") + ": " + (old.Item3.Length > 0 ? old.Item3 : "—") : ""));
                            Chime();
                        }
                    }
                    // Always updated, so each change chimes once, not on every tick.
                    _lastNos[kv.Key] = (kv.Value.Item2, kv.Value.Item3, st);
                }
            }
            // The keys are copied with ToList before removal, because a dictionary cannot be
            // changed while enumerated.
            foreach (var k in _noChanged.Where(kv => DateTime.UtcNow - kv.Value.Item1 > TimeSpan.FromMinutes(2)).Select(kv => kv.Key).ToList())
                _noChanged.Remove(k);                                              // el aviso de «cambiado» dura poco
            var zone = _curBand > 0 ? BandZones(_curBand) : new List<string>();
            var dep = _curBand == 0 && _curZone != null ? DepZones(_curZone) : new List<string>();
            if (pilot != null && pilot.Ready)
                foreach (var tr in pilot.Trains)
                {
                    // zona: solo los trenes de sus zonas dependientes
                    if (_curBand == 0 && _curZone != null && !dep.Any(q => TrainInZone(tr.Item1, tr.Item2, tr.Item3, tr.Item4, tr.Item5, q))) continue;
                    // cuadro de control: solo los trenes de su BR
                    if (_curBand > 0 && !zone.Any(q => TrainInZone(tr.Item1, tr.Item2, tr.Item3, tr.Item4, tr.Item5, q))) continue;
                    var row = new TrainRow { Name = tr.Item1, Player = tr.Item7, Ai = RoomAi.Is(tr.Item1), Loose = RoomLoose.Is(tr.Item1), Kmh = tr.Item6 };
                    row.Speed = tr.Item6 >= 1 ? $"{tr.Item6:0} km/h" : Tr("parado");
                    if (tr.Item7)
                    {
                        (string, string, string, string, string[]) nos;
                        if (pilot.TrainNos.TryGetValue(tr.Item1, out nos))
                        {
                            row.Title = nos.Item1 + " · " + tr.Item1;                     // nombre de quien lo lleva + su tren
                            var tipo = nos.Item2.Length > 0 ? Tr(MainMenuForm.SalaServiceName(nos.Item2)) : "";
                            row.Sub = tipo + (nos.Item3.Length > 0 ? (tipo.Length > 0 ? " → " : "→ ") + nos.Item3 : "");
                            row.Con = nos.Item4.Length > 0 ? nos.Item4 : null;
                            if (nos.Item5 != null && nos.Item5.Length > 0)
                                row.Stops = Tr("Paradas") + ": " + string.Join(" · ", nos.Item5);
                            if (_noChanged.TryGetValue(tr.Item1, out var ch)) row.Changed = string.Format(Tr("Ha cambiado su servicio · antes: {0}"), ch.Item2.Length > 0 ? ch.Item2 : "—");
                        }
                        else row.Title = tr.Item1;                                        // aún sin datos del servicio
                        if (string.IsNullOrEmpty(row.Sub)) row.Sub = Tr("Sin tipo de servicio ni destino");
                    }
                    else if (row.Loose)
                    {
                        row.Title = RoomLoose.Label(tr.Item1);
                        row.Sub = Tr("suelto");
                    }
                    else if (row.Ai) { row.Title = RoomAi.Label(tr.Item1); row.Sub = Tr("Tren de la IA"); }
                    else { row.Title = Tr("IA"); row.Sub = Tr("Tren de la IA"); }
                    if (row.Con != null) WantStrip(row.Con);
                    rows.Add(row);
                }
            // los trenes con jugador arriba, los «sueltos» al final; dentro, alfabético por título
            rows = rows.OrderByDescending(r => r.Player).ThenBy(r => r.Loose)
                       .ThenBy(r => r.Title, StringComparer.CurrentCulture).ToList();
            var head = _curBand > 0 ? string.Format(Tr("TRENES EN {0}"), "BR" + _curBand)
                       : _curZone == null ? Tr("TRENES EN LA SALA") : string.Format(Tr("TRENES EN {0}"), _curZone.ToUpperInvariant());
            _trainsHead.Text = head + (rows.Count > 0 ? "  ·  " + rows.Count : "");
            _trainList.SetRows(rows);
            // Follow runs after the list is rebuilt, so a train that disappeared ends the follow
            // in the same tick.
            FollowTick();
        }

        /// <summary>Devuelve si el tren está en la zona: por los tramos de la zona en la malla o, si no
        /// los hay, por el esquema propio de la zona (solo las vías dibujadas).</summary>
        bool TrainInZone(string name, int tx, int tz, double x, double z, string zone)
        {
            // Tile indices times 2048 plus the offset inside the tile give the absolute coordinate
            // passed to TryLatLon; tile 3 with x = 100 gives 6244.
            if (!OrGeo.TryLatLon(tx * 2048.0 + x, tz * 2048.0 + z, out var lat, out var lon)) return false;
            try
            {
                // tramos de la zona en la malla
                if (_board != null && _zoneSpans != null && _zoneSpans.TryGetValue(zone, out var spans))
                    return _board.Locate(lat, lon, out var ni, out var off)
                           && spans.Any(s => s.Item1 == ni && off >= s.Item2 - 5 && off <= s.Item3 + 5);
                if (_cache.TryGetValue(zone, out var sc) && sc != null)     // CTC → su propio esquema
                    return sc.Locate(lat, lon, out var ni, out var off) && sc.Drawn(ni);  // solo sus vías, no las adyacentes
            }
            catch { }
            return false;
        }
        /// <summary>Tira de la formación a demanda: se pide una vez por formación, se guarda y se
        /// dibuja en la fila.</summary>
        async void WantStrip(string con)
        {
            // _stripBusy.Add fails for a strip already requested, so each consist is requested at
            // most once, even while pending.
            if (ConsistStrip == null || _strips.ContainsKey(con) || !_stripBusy.Add(con)) return;
            Bitmap bmp = null;
            // On failure a null bitmap is stored, which also stops later requests for that
            // consist.
            try { bmp = await ConsistStrip(con); } catch { }
            // The form may close during the await; the bitmap is then disposed here, as nobody
            // else will.
            if (IsDisposed) { bmp?.Dispose(); return; }
            _strips[con] = bmp; _trainList?.Invalidate();
        }
        void TrainsCollapse(bool on)
        {
            if (_rightCol == null) return;
            _rightCol.Width = on ? Theme.Px(64) : Theme.Px(300);
            // The panels are only hidden, so TrainsTick keeps filling them while collapsed.
            _trainsBox.Visible = _trainsSep.Visible = !on;                 // dejan de verse, pero siguen vivos
        }
        /// <summary>Pide los túneles de la ruta en segundo plano, solo la primera vez.</summary>
        void TunnelsTick()
        {
            if (_tunnelsAsked || _g == null) return;
            // Set before the request, so a failed or cancelled load is never retried.
            _tunnelsAsked = true;
            // _g is captured now; the load uses this value even if the field changes later.
            var g = _g;
            Tuneles.For(_routeDir, g).ContinueWith(t =>
            {
                // The continuation runs off the UI thread, so the result is applied through
                // BeginInvoke.
                if (t.Status != TaskStatus.RanToCompletion || IsDisposed) return;
                try
                {
                    BeginInvoke(new Action(() => { _tunnels = t.Result; _canvas.Invalidate(); }));
                }
                catch { }
            });
        }
    }
}
