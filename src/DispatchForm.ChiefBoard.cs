/*
 * Handles the chief's side of the dispatch view: hit-testing clicks on the drawn board, the hint
 * band and owner tags, the server calls for chief status, the command ticket and chief lists, the
 * "only mine" filter, and fitting the view to the chief's zones. A board click first looks for one
 * of the user's own signals, then for a crossover (only when the user owns no switches), then for
 * nearby own switches. If none is found, the click is left to the general plan. `MineRefresh` and
 * `FitMine` share `_zones`, `_mineOnly` and `_mineShown`. The note helpers at the end convert
 * between screen and schematic coordinates for whichever view is active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static SelectOR.SchematicCircuits;
using static SelectOR.Schematic;

namespace SelectOR
{
    public sealed partial class DispatchForm : Form
    {
        /// <summary>Clic sobre el esquema dibujado: devuelve true si el clic es del jefe (señal mía → itinerarios;
        /// aguja o corte mío → cambiarla). Si no, el clic pasa al plano general.</summary>
        bool JefeClickBoard(Point p)
        {
            // Without a current user or a drawn board nothing here can be the chief's, so the
            // click is handed back to the general plan.
            if (Me == null || _board == null) return false;
            // The hit radius is in scaled screen pixels, so the tolerance stays constant across
            // DPI settings.
            float r = Theme.Px(11);                                    // radio de acierto en pantalla
            // Señal mía: picar = PEDIR SU ITINERARIO (menú). La que está bajo el clic o, si no, la mía más cercana.
            var sg = RouteBoardDraw.SignalAt(_board, p, Theme.Px(4));
            // The signal directly under the cursor (4 px tolerance) wins if it is the user's.
            // Otherwise the closest own signal within `r` is chosen by Euclidean distance; for
            // example, a signal at (100,100) and a click at (106,108) are 10 px apart.
            var sig = sg != null && sg.S.Obj >= 0 && MySig(sg.S.Obj) ? sg
                : _board.Signals.Where(s => s.S.Obj >= 0 && MySig(s.S.Obj))
                    .Select(s => (G: s, D: (float)Math.Sqrt(Sq(s.X - p.X) + Sq(s.Y - p.Y)))).Where(x => x.D <= r).OrderBy(x => x.D).Select(x => x.G).FirstOrDefault();
            // Returning true consumes the click so the general plan does not also react to it.
            if (sig != null) { SignalLeft(sig.S, p); return true; }
            // Sin aguja mía a mano: un corte bajo el clic abre su menú.
            if (!_board.Switches.Any(MySw))
            {
                // This crossover lookup only runs when the board contains no switch that `MySw`
                // accepts.
                var sc = RouteBoardDraw.ScissorAt(_board, p);
                // Every switch of the crossover must exist and have a non-negative node before its
                // menu can be built.
                if (sc != null && sc.S.All(t => t != null && t.Node >= 0))
                {
                    // A negative entry in `StraightK` drops the crossover and falls through to the
                    // switch search below.
                    if (sc.StraightK.All(k => k >= 0))   // solo cortes con ambos topes
                    {
                        // `LiveBoard` is read once and captured by both lambdas. They return -1
                        // (position unknown) or false (not locked) when its delegates are missing
                        // or the order is negative.
                        var live = LiveBoard();
                        var m = MenuStyle.Apply(new ContextMenuStrip());
                        // The arrays are parallel, with one entry per crossover switch; a missing
                        // label falls back to the node number as text.
                        ScissorItems(m, sc.S.Select(w => w.Node).ToArray(), sc.S.Select(w => w.Order).ToArray(), sc.StraightK,
                            sc.S.Select(w => w.Label ?? w.Node.ToString()).ToArray(), sc.Name ?? "", false,
                            order => live?.SwitchPos != null && order >= 0 ? live.SwitchPos(order) : -1,
                            o => live?.Locked != null && o >= 0 && live.Locked(o));
                        m.Show(_canvas, p);
                        return true;
                    }
                }
            }
            // Own switches within the hit radius, nearest first.
            var near = _board.Switches.Where(MySw)
                .Select(w => (W: w, D: (float)Math.Sqrt(Sq(w.X - p.X) + Sq(w.Y - p.Y)))).Where(x => x.D <= r).OrderBy(x => x.D).Select(x => x.W).ToList();
            // The fallback hit-test with 6 px tolerance lets a click on the switch's heart count
            // too, but only if `MyNode` accepts its node.
            if (near.Count == 0)                       // que el corazón sea el punto de pulsar vale también
            { var pick = RouteBoardDraw.SwitchAt(_board, p, 6f); if (pick != null && MyNode(pick.Node)) near.Add(pick); }
            if (near.Count == 0) return false;           // nada mío ahí: no es mi clic — que lo resuelva el plano
            var db = LiveBoard();
            // `SwPos` yields 0 or 1 from live data, or -1 when there is no live board, no
            // `SwitchPos` delegate or a negative order.
            int SwPos(RouteBoard.Sw w) => db?.SwitchPos != null && w.Order >= 0 ? db.SwitchPos(w.Order) : -1;
            // A single candidate is thrown at once with its current position; a menu is built only
            // for clustered switches.
            if (near.Count == 1) { Throw(near[0].Node, near[0].Order, SwPos(near[0])); return true; }
            // varias agujas apiñadas: menú para elegir
            var menu = MenuStyle.Apply(new ContextMenuStrip());
            var mi = menu.Items;
            // A disabled title item that only shows how many switches are stacked at the click
            // point.
            var titleB = new ToolStripMenuItem(string.Format(Tr("{0} agujas aquí"), near.Count)) { Enabled = false };
            mi.Add(titleB);
            foreach (var w in near)
            {
                // The position is read once while the menu is built, and the click handler
                // captures that value rather than re-reading it.
                int pos = SwPos(w);
                // The label is used if present, then the switch number if positive, and otherwise
                // the node number.
                string id = w.Label ?? (w.Number > 0 ? w.Number.ToString() : w.Node.ToString());
                // Position 0 shows as normal and 1 as diverted; anything else, including -1, shows
                // as no data.
                mi.Add(new ToolStripMenuItem(string.Format(Tr("Aguja {0}: {1} → cambiar"), id, pos == 0 ? Tr("normal") : pos == 1 ? Tr("desviada") : Tr("sin dato")), null,
                    (s, e) => Throw(w.Node, w.Order, pos)));
            }
            menu.Show(_canvas, p);
            return true;
        }

        /// <summary>Banda de aviso para el jefe: visible en cuanto tiene una dependencia en el esquema.</summary>
        void DrawJefeBand(Graphics g, Rectangle area)
        {
            // The band is drawn only when some head has a zone that passes `Mine`.
            if (Me == null || !_heads.Any(h => h.Zones.Any(Mine))) return;          // no es mío: sin aviso de más
            // The band stays hidden while a pick is active or an itinerary message has not yet
            // expired, so they don't overlap.
            if (_pick != null || (_itinMsg != null && DateTime.UtcNow < _itinMsgUntil)) return;  // hay un menú: que sea su aviso
            string txt = Tr("Dependencia tuya: clic en una aguja para cambiarla · clic en una señal: itinerarios y órdenes");
            using var f = Theme.Font(8.6f, FontStyle.Bold);
            var sz = TextRenderer.MeasureText(txt, f);
            // The band sits 12 px from the left edge and 20 px above the bottom, padded by 20 px
            // horizontally and 10 px vertically around the measured text.
            var band = new Rectangle(area.Left + Theme.Px(12), area.Bottom - sz.Height - Theme.Px(20), sz.Width + Theme.Px(20), sz.Height + Theme.Px(10));
            // When the recent strip is present, the band is lifted by 36 scaled pixels to sit
            // above it.
            if (RecentHere().Count > 0) band.Y -= Theme.Px(26) + Theme.Px(10);       // sobre la franja de los fresquitos
            using (var br = new SolidBrush(Color.FromArgb(220, 27, 64, 32))) g.FillRectangle(br, band);
            TextRenderer.DrawText(g, txt, f, band, Color.FromArgb(200, 240, 200),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Draws the owner text right-aligned in a 64 px box ending 66 px plus `rightPad` from the
        /// right edge, green for the user's own and amber otherwise, truncated with an ellipsis.
        /// </summary>
        void DrawOwnerTag(Graphics g, Rectangle bounds, string own, bool mine, int rightPad)
        {
            using var f = Theme.Font(7.6f, FontStyle.Bold);
            Color col = mine ? Color.FromArgb(102, 187, 106) : Color.FromArgb(255, 213, 79);
            TextRenderer.DrawText(g, own, f, new Rectangle(bounds.Right - rightPad - Theme.Px(66), bounds.Y,
                Theme.Px(64), bounds.Height), col, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// A null or empty id becomes "?", and anything longer than 8 characters is cut to its
        /// first 8.
        /// </summary>
        static string ShortId(string id) => string.IsNullOrEmpty(id) ? "?" : id.Length <= 8 ? id : id.Substring(0, 8);

        // ===== JEFE DE CIRCULACIÓN =====

        /// <summary>¿Es de verdad el jefe de circulación de alguien? — dice la función (fuente única).</summary>
        public static async Task<(bool Ok, bool IsAdmin)> SupaChiefMe()
        {
            // Any RPC error or blank reply, and any parse failure below, yields (false, false).
            var r = await Supa.RpcAsync("dispatch_chief_me", new { });
            if (r.Error != null || string.IsNullOrWhiteSpace(r.Json)) return (false, false);
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(r.Json);
                var root = doc.RootElement;
                // Only a JSON `true` counts; a missing property or any other value type reads as
                // false.
                bool allowed = root.TryGetProperty("allowed", out var la) && la.ValueKind == System.Text.Json.JsonValueKind.True;
                bool admin = root.TryGetProperty("admin", out var ia) && ia.ValueKind == System.Text.Json.JsonValueKind.True;
                return (allowed, admin);
            }
            catch { return (false, false); }
        }

        /// <summary>Tomar el mando. Devuelve (token, mensaje).</summary>
        public static async Task<(string Token, string Error)> SupaTicket()
        {
            var r = await Supa.RpcAsync("dispatch_ticket_issue", new { });
            // PGRST202 (the PostgREST code for a missing function) is turned into a setup message;
            // any other error text is returned as is.
            if (r.Error != null)
                return (null, r.Error.Contains("PGRST202") ? Tr("El servidor aún no tiene el jefe de circulación (falta jefe-circulacion.sql).") : r.Error);
            try
            {
                // The reply is a JSON string, and it is accepted as a token only if it is exactly
                // 64 characters long.
                var token = System.Text.Json.JsonSerializer.Deserialize<string>(r.Json);
                return token?.Length == 64 ? (token, null) : (null, Tr("No se ha podido tomar el mando."));
            }
            catch { return (null, Tr("No se ha podido tomar el mando.")); }
        }

        /// <summary>Los jefes de circulación del grupo (user_id, username). Null = no pudo (¿sql sin aplicar?).</summary>
        public static async Task<(List<(string Id, string Name)> Chiefs, string Error)> SupaChiefs()
        {
            var r = await Supa.RpcAsync("dispatch_chiefs_list", new { });
            // An RPC error returns a null list, which callers can tell apart from an empty one.
            if (r.Error != null) return (null, r.Error);
            var list = new List<(string, string)>();
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(r.Json);
                foreach (var e in doc.RootElement.EnumerateArray())
                {
                    // Elements without a string `user_id` are skipped, while `username` may be
                    // null.
                    if (!e.TryGetProperty("user_id", out var id) || id.ValueKind != System.Text.Json.JsonValueKind.String) continue;
                    string n = e.TryGetProperty("username", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.String ? u.GetString() : null;
                    list.Add((id.GetString(), n));
                }
            }
            catch { }
            // A parse failure is swallowed, so the entries collected before it are returned with
            // no error.
            return (list, null);
        }

        /// <summary>Nombra o quita a un jefe de circulación. Devuelve (username, error).</summary>
        public static async Task<(string Name, string Error)> SupaChiefSet(string id, bool on)
        {
            // `p_on` true appoints the user and false removes them.
            var r = await Supa.RpcAsync("dispatch_chief_set_id", new { p_user_id = id, p_on = on });
            if (r.Error != null) return (null, r.Error.Contains("PGRST202") ? Tr("Falta ejecutar sql/jefe-circulacion-id.sql en el servidor.") : r.Error);
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(r.Json);
                // Success can still yield a null name when the reply lacks a string `username`; a
                // parse failure also gives (null, null).
                return (doc.RootElement.TryGetProperty("username", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.String ? u.GetString() : null, null);
            }
            catch { return (null, null); }
        }

        static bool IsAdmin => Supa.IsLoggedIn && Supa.IsSuperadmin;   // administradores de la cuenta (admin-panel)

        void BuildMineBtn(Panel side)
        {
            // Created hidden; `MineRefresh` decides visibility from the user's zones.
            _mineBtn = new Label { Dock = DockStyle.Top, Height = Theme.Px(28), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand,
                Font = Theme.Font(8.75f, FontStyle.Bold), Margin = Padding.Empty, Visible = false };
            _mineBtn.Click += (s, e) =>
            {
                // Toggles the filter and persists it through `MineOnlySet`, ignoring any failure
                // of that callback.
                _mineOnly = !_mineOnly;
                try { MineOnlySet?.Invoke(_mineOnly); } catch { }
                // Clearing the shown signature forces `MineRefresh` to refill the list.
                _mineShown = null;
                MineRefresh();
                // The view zooms only when the filter turns on in the overview.
                if (_mineOnly && Overview) FitMine();
            };
            new ToolTip().SetToolTip(_mineBtn, Tr("Deja en la lista solo las dependencias que tienes con el mando, y acerca el plano a ellas."));
            side.Controls.Add(_mineBtn);
        }

        /// <summary>
        /// Returns an empty list rather than null when zones or the user are not yet known.
        /// </summary>
        List<string> MyZones() => _zones == null || Me == null ? new List<string>()
            : _zones.Where(z => Mine(z.Name)).Select(z => z.Name).ToList();

        void MineRefresh()
        {
            if (_mineBtn == null || _zones == null) return;
            // The saved preference is loaded only once, on the first refresh that finds both the
            // button and the zones.
            if (!_mineLoaded)
            {
                _mineLoaded = true;
                try { _mineOnly = MineOnlyGet?.Invoke() ?? false; } catch { }
            }
            var mine = MyZones();
            // The button is hidden when the user has no zones or the side panel is folded.
            _mineBtn.Visible = mine.Count > 0 && !_folded;
            bool on = _mineOnly && mine.Count > 0;
            _mineBtn.Text = on ? "✓ " + Tr("Solo las mías") + " (" + mine.Count + ")" : Tr("Solo las mías");
            _mineBtn.BackColor = on ? Color.FromArgb(30, 90, 45) : Theme.Surface2;
            _mineBtn.ForeColor = on ? Color.FromArgb(220, 245, 225) : Theme.Text;
            // The signature is the zone names joined with "|" when filtering (zones A and B give
            // "A|B"), and "*" otherwise; an unchanged signature skips the refill.
            string sig = on ? string.Join("|", mine) : "*";
            if (sig == _mineShown) return;
            // The first fill never triggers an automatic zoom.
            bool firstFill = string.IsNullOrEmpty(_mineShown);
            _mineShown = sig;
            string keep = _list.SelectedItem as string;
            FillList(on, mine);
            // After refilling, the previous selection is restored by index, with `_filling` raised
            // around the change and reset in `finally`.
            if (keep != null && _list.Items.Contains(keep))
            { int ix = _list.Items.IndexOf(keep); if (_list.SelectedIndex != ix) { _filling = true; try { _list.SelectedIndex = ix; } finally { _filling = false; } } }
            else if (keep != null) Select(General);
            if (on && Overview && !firstFill) FitMine();
        }

        /// <summary>Acerca el plano a las dependencias del jefe (o a su corredor en el esquema dibujado).</summary>
        void FitMine()
        {
            var mine = MyZones();
            // Nothing is fitted when the user has no zones or the canvas is narrower than 50 px.
            if (mine.Count == 0 || _canvas.Width < 50) return;
            if (Board && _board != null)
            {
                RectangleF bb = RectangleF.Empty;
                foreach (string zone in mine)
                {
                    RectangleF r = RectangleF.Empty;
                    var st = _board.Stations.FirstOrDefault(s => s.Name == zone);
                    // A missing station shows as a null `Name`; a found station's box is padded by
                    // 220 by 160 board units.
                    if (st.Name != null) r = RectangleF.Inflate(st.Box, 220f, 160f);                // su estación
                    else
                    {
                        var z = _zones?.FirstOrDefault(z0 => z0.Name == zone);                      // su cierre del esquema general,
                        if (z?.Anchors?.Count > 0)                                                  // proyectado sobre el dibujado
                        {
                            // Anchors from the general schematic are mapped into board coordinates
                            // with `_board.W`, and their bounding box is padded by 150.
                            var pts = z.Anchors.Select(a => _board.W(a.Item1, a.Item2)).ToList();
                            r = RectangleF.FromLTRB(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y));
                            r.Inflate(150f, 150f);
                        }
                    }
                    // The padded boxes of all zones are unioned into one rectangle to center on.
                    if (!r.IsEmpty) bb = bb.IsEmpty ? r : RectangleF.Union(bb, r);
                }
                if (!bb.IsEmpty) { CenterOn(bb, 0f); }
                return;
            }
            // The general-plan path needs `_g`; without it the view is left as is.
            if (_g == null) return;
            var pts2 = new List<(double X, double Y)>();
            foreach (string zone in mine)
            {
                if (_stations != null) foreach (var s in _stations.Where(s => s.Name == zone)) pts2.Add((s.X, s.Y));
                var z0 = _zones?.FirstOrDefault(z1 => z1.Name == zone);
                if (z0?.Anchors != null && z0.Anchors.Count > 0) pts2.AddRange(z0.Anchors);   // su cierre/acceso del esquema general
            }
            if (pts2.Count == 0) return;
            double minX = pts2.Min(q => q.X), maxX = pts2.Max(q => q.X), minY = pts2.Min(q => q.Y), maxY = pts2.Max(q => q.Y);
            // A minimum extent of 800 by 600 stops a single point from zooming in without bound.
            double w = Math.Max(800, maxX - minX), h = Math.Max(600, maxY - minY);
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            float margin = Theme.Px(80);
            // For example, a 200×100 spread becomes 800×600; on a 1000×800 canvas with an 80 px
            // margin, zoom = min(840/800, 640/600) = 1.05.
            _ovZoom = (float)Math.Min((_canvas.Width - 2 * margin) / w, (_canvas.Height - 2 * margin) / h);
            // The origin is chosen so that the center of the points lands at the canvas center.
            _ovOrigin = new PointF((float)(_canvas.Width / 2.0 - cx * _ovZoom), (float)(_canvas.Height / 2.0 - cy * _ovZoom));
            _ovFitted = true;
            _canvas.Invalidate();
        }

        // ===== Avisos de la región (texto + color) =====

        /// <summary>La vista donde va el aviso: normal (zona/general) o dibujada («board»).</summary>
        string NoteView => Board ? "board" : (Overview ? null : _curZone);

        /// <summary>Color del aviso por clave (el primero de la paleta si viene algo raro).</summary>
        static Color NoteColor(string k)
        {
            // An unknown key gives a default `Color`, which is replaced by the first palette
            // entry.
            var c = NoteColors.FirstOrDefault(x => x.Cod == k).C;
            return c != default ? c : NoteColors[0].C;
        }

        /// <summary>Lee los avisos del grupo como mucho cada 20 s; con now = true, sin esperar.</summary>
        void NotesTick(bool now = false)
        {
            // Calls are skipped while a read is in progress, or before the 20 s deadline unless
            // `now` is set.
            if (_notesBusy || (!now && DateTime.UtcNow < _notesNext)) return;
            _notesBusy = true;
            // The next deadline is set before reading starts, so a slow or failing read still
            // waits 20 s before the next timed attempt.
            _notesNext = DateTime.UtcNow.AddSeconds(20);
            LeerAvisos();
        }

        /// <summary>Donde está el texto en la pantalla (lo usa OnPaint).</summary>
        PointF NoteScreen(float x, float y) => Board
            ? new PointF(_bOrigin.X + x * _bZoom, _bOrigin.Y + y * _bZoom)
            : new PointF(_origin.X + x * _zoom, _origin.Y + y * _zoom);

        /// <summary>De la pantalla a coordenadas del esquema.</summary>
        PointF NoteWorld(Point p) => Board
            ? new PointF((p.X - _bOrigin.X) / _bZoom, (p.Y - _bOrigin.Y) / _bZoom)
            : new PointF((p.X - _origin.X) / _zoom, (p.Y - _origin.Y) / _zoom);
    }
}
