/*
 * Assigns railway line zones to the stations that claim them, opens one station's group of zones
 * (its dependency) on the route schematic, and draws the dimming and dashed frames around it.
 * BuildDeps fills _depOf. The Dep* helpers all work from DepZones. ShowDepInRoute stores the
 * opened parts in _depParts, which DimOutsideDep reads while painting. The file also hit-tests
 * trains under the cursor and builds the control menu for a train. KickWait pairs an order with
 * the room's KickReply answer, and the kick dialog and loose-wagon retirement both go through it.
 * It also throttles alert loading, synthesises and caches the incident chime as WAV bytes, and
 * places an alert's latitude and longitude on screen.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace SelectOR
{
    public sealed partial class DispatchForm : Form
    {
        // Reparte cada zona de línea a la estación que la reclama.
        private void BuildDeps() {
            // A new map is built on every call, so zones that have lost their claimant drop out;
            // with no zones the map stays empty.
            _depOf = new(StringComparer.Ordinal);
            if (_zones == null) return;
            // Station names are the names of the non-line zones, compared ordinally, so a station
            // name inside a line zone name must match exactly, case included.
            var stations = new HashSet<string>(_zones.Where(z => !z.Line).Select(z => z.Name), StringComparer.Ordinal);
            var centers = new Dictionary<string, (double Mx, double My)>(StringComparer.Ordinal);
            // Station centres feed the nearest-station choices below; TryAdd keeps the first
            // position when a name repeats.
            if (_stations != null)
                foreach (var m in _stations) centers.TryAdd(m.Name, (m.X, m.Y));
            foreach (var z in _zones.Where(z => z.Line)) {
                // «Junto a X»: de la estación X, si la reclama.
                string sd = null;
                // The lazy group stops before an optional " (n)" suffix, so "Junto a Sol (2)"
                // yields "Sol".
                var sm = System.Text.RegularExpressions.Regex.Match(z.Name, @"^Junto a (.+?)(?: \(\d+\))?$");
                if (sm.Success) { var n = sm.Groups[1].Value; if (stations.Contains(n) && CanCarry(n, z.Name)) sd = n; }
                else {
                    // «Línea A – B»: la estación que la reclama; si son las dos, la más cercana.
                    var lm = System.Text.RegularExpressions.Regex.Match(z.Name, @"^Línea (.+?) – (.+?)(?: \(\d+\))?$");
                    if (lm.Success) {
                        // Keeps only the named stations that exist and claim this zone through
                        // CanCarry, in name order.
                        var aps = new[] { lm.Groups[1].Value, lm.Groups[2].Value }.Where(n => stations.Contains(n) && CanCarry(n, z.Name)).ToList();
                        // A single claimant wins outright; with none, sd stays null for the
                        // fallback below.
                        if (aps.Count == 1) sd = aps[0];
                        else if (aps.Count == 2) {
                            // The first named station is the default when the zone has no anchors
                            // or either station lacks a centre.
                            sd = aps[0];
                            if (z.Anchors != null && z.Anchors.Count > 0
                                && centers.TryGetValue(aps[0], out var c1) && centers.TryGetValue(aps[1], out var c2)) {
                                // Compares squared distances from the anchor centroid, which keeps
                                // the same order without square roots. Example: centroid (10,0),
                                // first centre (0,0), second (15,0) gives d1=100 and d2=25, so the
                                // second wins; a tie keeps the first because the test is strict.
                                var (qx, qz) = (z.Anchors.Average(p => p.X), z.Anchors.Average(p => p.Y));
                                var d1 = (c1.Mx - qx) * (c1.Mx - qx) + (c1.My - qz) * (c1.My - qz);
                                var d2 = (c2.Mx - qx) * (c2.Mx - qx) + (c2.My - qz) * (c2.My - qz);
                                sd = d2 < d1 ? aps[1] : aps[0];
                            }
                        }
                    }
                }
                // Sin dueño aún: la estación más cercana de las que la reclaman.
                if (sd == null && BandsOn && BandOfZone(z.Name) > 0 && z.Anchors != null && z.Anchors.Count > 0) {
                    // Runs only with bands on and the zone inside a band (band > 0). It picks,
                    // among every station that claims the zone, the one whose centre is closest to
                    // the anchor centroid.
                    var (mx, my) = (z.Anchors.Average(p => p.X), z.Anchors.Average(p => p.Y));
                    // Only claiming stations with a center entry count; with none the zone stays
                    // ownerless.
                    sd = stations.Where(h => CanCarry(h, z.Name) && centers.ContainsKey(h)).OrderBy(h => (mx - centers[h].Mx) * (mx - centers[h].Mx) + (my - centers[h].My) * (my - centers[h].My)).FirstOrDefault();
                }
                // Zones still without an owner get no entry.
                if (sd != null) _depOf[z.Name] = sd;
            }
        }
        /// <summary>
        /// Dueño de las zonas de la dependencia; con varios, el primero y «+N». Null = sin dueño.
        /// </summary>
        private string DepOwner(string head) {
            // Duplicate owners are removed and order follows DepZones, so owners A, B, A give "A
            // +1".
            var owners = DepZones(head).Select(OwnerOf).Where(x => x != null).Distinct().ToList();
            return owners.Count == 0 ? null : owners.Count == 1 ? owners[0] : owners[0] + " +" + (owners.Count - 1);
        }
        private bool DepMine(string head) {
            // An empty dependency is never reported as mine, because All on an empty list would be
            // true.
            var zs = DepZones(head);
            return zs.Count > 0 && zs.All(Mine);
        }
        // Alguna de sus zonas tiene novedades sin leer.
        private bool DepUnread(string head) => DepZones(head).Any(z => _unread.Contains(z));
        // Las piezas del esquemático de la ruta que comparten alguna zona de la dependencia
        // (o, sin zonas, su estación).
        private List<Schematic> DepParts(string head) {
            var s = _route;
            if (s?.Parts == null) return new();
            var zs = new HashSet<string>(DepZones(head), StringComparer.Ordinal);
            // Parts that carry zone names match by overlap with the dependency's zones; parts
            // without them match when their station name is in that set.
            return s.Parts.Where(p => p.ZoneNames != null ? p.ZoneNames.Overlaps(zs) : zs.Contains(p.Station)).ToList();
        }
        // Abre la dependencia sobre el esquemático de la ruta; false si aún no se puede.
        private bool ShowDepInRoute(string head) {
            // Cleared first, so any early false return leaves no stale highlight or pending retry.
            _depParts = null;
            _depWaiting = false;
            if (!BandsOn || !_schema || _g == null) return false;
            if (_route == null) {
                // Builds the schema and returns false. The waiting flag is set only when _board
                // exists, so the open can be retried once the data arrives.
                BuildRouteSchema();
                _depWaiting = _board != null; // sin serie aún: reintentar al llegar
                return false;
            }
            var parts = DepParts(head);
            // Returns false with nothing highlighted when no part touches the dependency.
            if (parts.Count == 0) return false;
            // Leaves band view; DimOutsideDep draws only while _curBand is 0.
            _curBand = 0;
            int b = BandOfZone(head);
            // When the dependency belongs to another band, the band is recorded and Refill is
            // queued with BeginInvoke, so it runs after this method returns.
            if (b > 0 && b != _openBand) { _openBand = b; BeginInvoke(Refill); }
            _curZone = head;
            _cur = _route;
            // The same set becomes the schematic's focus set and the one DimOutsideDep tests
            // against.
            _depParts = new HashSet<Schematic>(parts);
            _cur.Focus = null;
            _cur.FocusSet = _depParts;
            _title.Text = Tr("PUESTO DE MANDO") + "  ·  " + head;
            var dz = DepZones(head);
            bool rescued = false;
            // |= is used rather than ||= style short-circuiting so every zone is removed from the
            // unread set; the list is repainted only if one was unread.
            foreach (var z in dz) rescued |= _unread.Remove(z);
            if (rescued) _list.Invalidate();
            // The header list shrinks to this one dependency header.
            _sel = new SchematicHeader { Name = head, Zones = dz };
            _heads = new List<SchematicHeader> { _sel };
            RefreshHeaders();
            UpdateJefe();
            FitPart(Union(parts));
            UpdateViewBtn();
            TrainsTick();
            return true;
        }
        // Atenúa lo que no es de la dependencia y enmarca las bandas y la dependencia abierta.
        private void DimOutsideDep(Graphics g, Rectangle area) {
            // Nothing is drawn in band view or when no dependency is open.
            if (_depParts == null || _cur?.Parts == null || _curBand > 0) return;
            // A background colour at alpha 150 dims the parts outside the dependency.
            using var dim = new SolidBrush(Color.FromArgb(150, SchematicDraw.Bg));
            // The state is saved so the clip set below is undone by Restore at the end.
            GraphicsState state = g.Save();
            g.SetClip(area);
            foreach (var part in _cur.Parts) {
                if (_depParts.Contains(part)) continue;
                var r = part.Bounds;
                // Each part is inflated by 20 horizontally and 30 vertically in schematic units,
                // then mapped to the screen as origin + value × zoom.
                r.Inflate(20f, 30f);
                g.FillRectangle(dim, _origin.X + r.Left * _zoom, _origin.Y + r.Top * _zoom, r.Width * _zoom, r.Height * _zoom);
            }
            // The inverse of that mapping gives the visible area in schematic units. Example:
            // origin X 100 and zoom 2 turn area.Left 0 into -50.
            var view = new RectangleF((area.Left - _origin.X) / _zoom, (area.Top - _origin.Y) / _zoom, area.Width / _zoom, area.Height / _zoom);
            if (BandsOn) {
                using var font = Theme.Font(8f, FontStyle.Bold);
                // Band indices run from 1 to Bandas.Count, matching BandOfZone, where 0 means no
                // band.
                for (int j = 1; j <= Bandas.Count; j++) {
                    using var pen = new Pen(Color.FromArgb(55, Bandas.Colors[j]), 1.2f) { DashStyle = DashStyle.Dash };
                    using var brush = new SolidBrush(Color.FromArgb(120, Bandas.Colors[j]));
                    foreach (var blk in BandBlocks(BandParts(j))) {
                        var r = blk;
                        r.Inflate(30f, 40f);
                        // Blocks outside the view are skipped; the open dependency's frame below
                        // is drawn without this test.
                        if (!r.IntersectsWith(view)) continue;
                        g.DrawRectangle(pen, _origin.X + r.Left * _zoom, _origin.Y + r.Top * _zoom, r.Width * _zoom, r.Height * _zoom);
                        // Each block is labelled with only the first word of its band label.
                        g.DrawString(Bandas.Label(j).Split(' ')[0], font, brush, _origin.X + r.Left * _zoom + 3f, _origin.Y + r.Top * _zoom + 2f);
                    }
                }
            }
            // The open dependency is framed in its band colour, or in the station colour when it
            // has no band.
            int band = BandOfZone(_curZone);
            var col = band > 0 ? Color.FromArgb(170, Bandas.Colors[band]) : Color.FromArgb(170, SchematicDraw.StationCol);
            using (var pen = new Pen(col, 1.6f) { DashStyle = DashStyle.Dash }) {
                foreach (var blk in BandBlocks(_depParts.ToList())) {
                    var r = blk;
                    r.Inflate(30f, 40f);
                    g.DrawRectangle(pen, _origin.X + r.Left * _zoom, _origin.Y + r.Top * _zoom, r.Width * _zoom, r.Height * _zoom);
                }
            }
            g.Restore(state);
        }
        private List<string> ViewZones() {
            // Band view takes priority; the method returns null when neither a band nor a
            // dependency is open.
            if (_curBand > 0) return BandZones(_curBand);
            return _curZone != null ? DepZones(_curZone) : null;
        }
        // El tren más cercano al punto, dentro de unos píxeles; su rótulo también cuenta.
        private (string User, bool Mine)? TrainAt(Point p) {
            (string User, bool Mine)? best = null;
            // Only trains within 9 scaled pixels can be picked; bestD shrinks as closer trains are
            // found.
            float bestD = Theme.Px(9d);
            foreach (var (user, mine, path) in _trainSeen) {
                if (path == null || path.Length == 0) continue;
                // Path points are projected with Bp on the board, and with the schematic origin
                // and zoom otherwise.
                var pts = path.Select(q => Board ? Bp(q) : new PointF(_origin.X + q.X * _zoom, _origin.Y + q.Y * _zoom)).ToArray();
                // A single point is measured as a zero-length segment; otherwise the distance is
                // the minimum over consecutive segments.
                float d = (float)(pts.Length == 1 ? SegDist(p, pts[0], pts[0]) : Enumerable.Range(0, pts.Length - 1).Min(i => SegDist(p, pts[i], pts[i + 1])));
                // A click in the label area counts as 4 px away. That area is within 55 px either
                // side of the middle point, between 32 and 6 px above it. So clicking a label
                // beats a track passing more than 4 px away.
                var mid = pts[pts.Length / 2];
                if (Math.Abs(p.X - mid.X) < Theme.Px(55d) && p.Y > mid.Y - Theme.Px(32d) && p.Y < mid.Y - Theme.Px(6d))
                    d = Math.Min(d, Theme.Px(4d));
                // The comparison is strict, so the earlier train in _trainSeen wins a tie.
                if (d < bestD) { bestD = d; best = (user, mine); }
            }
            return best;
        }
        private bool TrainClick(Point p) {
            // No menu opens without a user name and _pilot.
            if (Me == null || _pilot == null) return false;
            var found = TrainAt(p);
            if (found == null) return false;
            var hit = found.Value;
            var menu = MenuStyle.Apply(new ContextMenuStrip());
            // Loose wagons are tested before the Mine flag, so they always get the loose-wagon
            // menu.
            if (RoomLoose.Is(hit.User)) {
                var owner = RoomLoose.Owner(hit.User).Replace('_', ' ');
                int dash = hit.User.LastIndexOf('-');
                // The number after the last dash identifies the wagons, for example "-12" gives
                // 12; without one, no menu opens.
                if (dash < 0 || !int.TryParse(hit.User.Substring(dash + 1), out var num)) return false;
                menu.Items.Add(new ToolStripMenuItem(string.Format(Tr("Vagones sueltos de {0}"), owner)) { Enabled = false });
                menu.Items.Add(new ToolStripMenuItem(Tr("Retirar estos vagones sueltos"), null, async (o, e) => await RetireLoose(num)) {
                    ForeColor = Color.FromArgb(255, 183, 77)
                });
            } else if (hit.Mine) {
                menu.Items.Add(new ToolStripMenuItem(string.Format(Tr("Tren de {0}"), hit.User)) { Enabled = false });
                // For the user's own train the menu only shows information; kicking is offered for
                // other players.
                if (hit.User == Me)
                    menu.Items.Add(new ToolStripMenuItem(Tr("(es tu tren)")) { Enabled = false });
                else
                    menu.Items.Add(new ToolStripMenuItem(string.Format(Tr("Desconectar a {0} de la sala…"), hit.User), null, (o, e) => KickDialog(hit.User)) {
                        ForeColor = Color.FromArgb(239, 83, 80)
                    });
                // los ayudantes del jefe de circulación (SETHELPER; la sala los dice en ROLES)
                if (hit.User != Me && _pilot.AgentOk) {
                    bool helper = _pilot.Helpers.Contains(hit.User);
                    menu.Items.Add(new ToolStripMenuItem(string.Format(Tr(helper ? "Quitar a {0} de ayudante" : "Nombrar ayudante a {0}"), hit.User), null, (o, e) => _pilot.SetHelper(hit.User, !helper)));
                }
            } else if (RoomAi.Is(hit.User)) {
                // el servicio del horario de la sala que lleva este tren (la sala lo da como su número)
                var svc = _pilot.TrainNos.TryGetValue(hit.User, out var nos) ? nos.No : null;
                // The heading uses the room's service number with underscores as spaces, or the AI
                // label when the train has no number.
                menu.Items.Add(new ToolStripMenuItem(Tr("Tren de la IA") + " · " + (svc?.Replace('_', ' ') ?? RoomAi.Label(hit.User))) { Enabled = false });
                if (svc != null)
                    menu.Items.Add(new ToolStripMenuItem(Tr("Retirar este servicio de la sala"), null, async (o, e) => await RetireAi(svc)) { ForeColor = RoomAi.Color });
                // Retiring all AI trains is offered even when the service is unknown.
                menu.Items.Add(new ToolStripMenuItem(Tr("Retirar todos los trenes de la IA"), null, async (o, e) => await RetireAi(null)));
            } else return false;
            menu.Show(_canvas, p);
            return true;
        }
        // Envía la orden y espera la respuesta de la sala (15 s); null = hecho, si no, el motivo.
        private async Task<string> KickWait(string what, Action send) {
            // Continuations run asynchronously, so awaiting code does not resume inside the
            // KickReply event raiser.
            var tcs = new TaskCompletionSource<(bool Ok, string Code)>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Replies for other targets are ignored; TrySetResult makes a second matching reply
            // harmless.
            void OnReply(string who, bool ok, string code) { if (who == what) tcs.TrySetResult((ok, code)); }
            // The handler is subscribed before sending, so a fast reply cannot be missed.
            _pilot.KickReply += OnReply;
            try {
                send();
                // After 15000 ms without an answer, the method returns the "no reply" text rather
                // than waiting on.
                if (await Task.WhenAny(tcs.Task, Task.Delay(15000)) != tcs.Task)
                    return Tr("La sala no contesta. Inténtalo otra vez dentro de un rato.");
                var (ok, code) = tcs.Task.Result;
                return ok ? null : KickWhy(code);
            } finally {
                // The handler is unsubscribed on every path, including timeout and exceptions from
                // send.
                _pilot.KickReply -= OnReply;
            }
        }
        /// <summary>
        /// Codes not listed fall through to ItinText.
        /// </summary>
        private static string KickWhy(string code) => code switch {
            "notjefe" => Tr("Necesitas tener el mando de alguna dependencia."),
            "nodisp" => Tr("La sala no tiene ahora mismo el despachador fijo de SelectOR."),
            "reason" => Tr("Escribe el motivo (de 3 a 300 caracteres)."),
            "self" => Tr("No puedes desconectarte a ti mismo."),
            "jefe" => Tr("No se puede desconectar a un jefe de circulación."),
            "notin" => Tr("Ya no está en la sala."),
            "admin" => Tr("No se puede desconectar al administrador."),
            "offline" => Tr("La sala no puede apuntarlo ahora mismo. Inténtalo dentro de un rato."),
            "out" => Tr("No está en tus dependencias."),
            _ => ItinText(code),
        };
        private void KickDialog(string user) {
            using var dlg = new FormDialog(Tr("Desconectar de la sala"), Tr("Desconectar"), 560, "⛔", user);
            dlg.AddMultiline("reason", string.Format(Tr("Motivo (lo verá {0})"), user), "", 90);
            dlg.AddInfo(Tr("Se le corta la conexión y su tren desaparece de la sala; puede volver a entrar. Solo si su tren está en tus dependencias. Queda apuntado para el administrador."), null);
            string done = null;
            // The reason is trimmed, then checked to be 3 to 300 characters before anything is
            // sent. done is set only after the room accepts, so the confirmation after the dialog
            // appears only on a real success.
            dlg.Validate = async f => {
                var reason = f.Get("reason").Trim();
                if (reason.Length < 3) return Tr("Escribe el motivo (de 3 a 300 caracteres).");
                if (reason.Length > 300) return Tr("El motivo es demasiado largo (300 caracteres como mucho).");
                // The user name is the key that KickWait matches against the reply.
                var err = await KickWait(user, () => _pilot.JefeKick(user, reason));
                if (err != null) return err;
                done = string.Format(Tr("{0} ha sido desconectado de la sala."), user);
                return null;
            };
            if (dlg.ShowDialog(this) == DialogResult.OK && done != null) ItinSay(done, true);
        }
        // Retira de la sala los trenes IA de un servicio del horario (null: todos); la sala contesta AIRETIRED.
        private async Task RetireAi(string service) {
            // The request is sent only when EnsureTicket returns true; the result arrives later as
            // AIRETIRED.
            if (await EnsureTicket()) _pilot.AiRetire(_ticket, service);
        }
        private async Task RetireLoose(int num) {
            // The reply key is "#" plus the number, for example 7 gives "#7".
            var err = await KickWait("#" + num, () => _pilot.JefeLoose(num));
            // The success flag follows whether the room accepted.
            ItinSay(err ?? Tr("Vagones sueltos retirados."), err == null);
        }
        private void AlertsTick() {
            // At most one load runs at a time, and the next is at least 15 s away. The busy flag
            // set here is not cleared in this method.
            if (_alertBusy || DateTime.UtcNow < _alertNext) return;
            _alertBusy = true;
            _alertNext = DateTime.UtcNow.AddSeconds(15);
            // The task is discarded, so loading continues after this tick returns.
            _ = LoadRoomAlertsAsync();
        }
        // Campanada de tres notas; la grave la repite tras una pausa.
        private static void IncidentSound(bool grave) {
            try {
                // Both clips are synthesised once and kept in static fields for later calls.
                if (_incSound == null) {
                    var tone = new List<short>();
                    // Each entry is a frequency in Hz and a duration in seconds.
                    foreach (var (freq, dur) in new[] { (783.99, 0.42), (659.25, 0.42), (523.25, 0.95) }) {
                        // At 22050 samples per second, 0.42 s gives 9261 samples.
                        int n = (int)(22050 * dur);
                        for (int s = 0; s < n; s++) {
                            double t = s / 22050.0;
                            // There is a linear attack over 90 samples, then exponential decay,
                            // faster for the short notes (3.4) than for the long one (2.6).
                            double env = Math.Min(1, s / 90.0) * Math.Exp(-t * (dur > 0.5 ? 2.6 : 3.4));
                            // The fundamental is joined by three faster-decaying overtones, the
                            // last two slightly off whole multiples (3.01, 4.2).
                            double v = Math.Sin(2 * Math.PI * freq * t)
                                + 0.42 * Math.Sin(2 * Math.PI * freq * 2 * t) * Math.Exp(-t * 3)
                                + 0.22 * Math.Sin(2 * Math.PI * freq * 3.01 * t) * Math.Exp(-t * 5)
                                + 0.12 * Math.Sin(2 * Math.PI * freq * 4.2 * t) * Math.Exp(-t * 8);
                            // 1.76 is the sum of the four amplitudes, so |v / 1.76| ≤ 1 and the
                            // sample stays within ±12000, well inside a short.
                            tone.Add((short)(v / 1.76 * env * 12000));
                        }
                    }
                    var twice = new List<short>(tone);
                    // The pause is 0.35 s; the loop bound 7717.5 adds 7718 zero samples.
                    for (int s = 0; s < 22050 * 0.35; s++) twice.Add(0);
                    twice.AddRange(tone);
                    _incSound = Wav(tone, 22050);
                    _incSoundGrave = Wav(twice, 22050);
                }
                // Play does not block; any failure is swallowed, so a sound problem never reaches
                // the caller.
                new System.Media.SoundPlayer(new MemoryStream(grave ? _incSoundGrave : _incSound)).Play();
            } catch { }
        }
        // PCM de 16 bits, mono.
        private static byte[] Wav(List<short> samples, int rate) {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            // Two bytes per 16-bit sample.
            int len = samples.Count * 2;
            // Char arrays are written so the tags go out as raw bytes without the length prefix
            // that writing a string would add.
            w.Write("RIFF".ToCharArray());
            // The RIFF size counts everything after this field: 4 for WAVE, 24 for the fmt chunk
            // and 8 for the data header make 36, plus the data.
            w.Write(36 + len);
            w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray());
            // fmt chunk: size 16, format 1 (PCM), 1 channel, sample rate, byte rate rate × 2,
            // block align 2, 16 bits per sample.
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(rate);
            w.Write(rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write("data".ToCharArray());
            w.Write(len);
            foreach (var s in samples) w.Write(s);
            return ms.ToArray();
        }
        // Dónde cae el aviso en pantalla; null si no tiene posición o no está en la vista.
        private PointF? AlertAt(ObjetosSalaForm.RoomAlert a) {
            // Alerts without both coordinates have no place on screen.
            if (a.Lat == null || a.Lon == null) return null;
            try {
                if (Board) {
                    var (x, y) = _board.G.Proj(a.Lat.Value, a.Lon.Value);
                    var w = _board.W(x, y);
                    return new PointF(_bOrigin.X + w.X * _bZoom, _bOrigin.Y + w.Y * _bZoom);
                }
                // In a route or dependency view the alert is located on the current schematic. The
                // middle point of the piece from at−1 to at+1 becomes its screen position.
                if (!Overview && _cur != null && _cur.Locate(a.Lat.Value, a.Lon.Value, out int seg, out double at)) {
                    var pc = _cur.Piece(seg, at - 1, at + 1);
                    if (pc == null || pc.Length == 0) return null;
                    var q = pc[pc.Length / 2];
                    return new PointF(_origin.X + q.X * _zoom, _origin.Y + q.Y * _zoom);
                }
            } catch { }
            return null;
        }
    }

}
