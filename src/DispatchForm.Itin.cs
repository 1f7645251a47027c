using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using static SelectOR.RoomMapGeo;
using static SelectOR.SchematicDraw;

namespace SelectOR
{
    public sealed partial class DispatchForm
    {
        /// <summary>Un camino por destino: se agrupa por la señal de destino (o, sin ella, por la
        /// arista de fin) y de cada grupo se queda el más corto.</summary>
        private static List<SchematicCircuits.ItinOption> Dests(List<SchematicCircuits.ItinOption> opts) =>
            // Una fila por destino y dentro el camino más corto.
            // Clave del grupo: el destino si lo hay, si no la arista de fin (topera).
            opts.GroupBy(o => o.Dest >= 0 ? "s" + o.Dest : "e" + o.EndEdge)
                .Select(gr => gr.OrderBy(x => x.Len).First()).ToList();

        // Clic en el mapa durante el pick de camino: clic sobre otra señal mía empieza
        // el pick desde ella; clic sobre un destino (su círculo) abre el menú de
        // caminos a él si hay varios, o establece el único. Con un solo destino vale
        // también el clic sobre la propia señal. Devuelve true si se ha consumido.
        private bool PickClick(Point p)
        {
            var pk = _pick;
            if (pk == null) return false;
            var o = PickAt(pk.Value, p);
            // Clic en OTRA señal mía → empieza el pick desde ella:
            if (o == null)
            {
                var s = MySignalAt(p);
                if (s != null)
                {
                    // A different own signal restarts the pick from it instead of looking for a
                    // destination.
                    if (s.Obj != pk.Value.orig.Obj) { StartPick(s); return true; }
                    // Misma señal: un único destino sirve; con varios el clic debe ser
                    // sobre uno de ellos.
                    var ds = Dests(pk.Value.opts);
                    if (ds.Count != 1) { ItinSay(string.Format(Tr("Desde la señal {0} hay {1} destinos: elige uno (los círculos)."), s.Obj, ds.Count), false); return true; }
                    // Clicking the origin itself is accepted only when exactly one destination
                    // exists, and it picks that one.
                    o = ds[0];
                }
            }
            // All options to the same destination: with a signal, equal Dest is enough; for a
            // buffer stop (Dest < 0) the end edge must also match, otherwise every buffer stop
            // would fall into one group.
            var all = o == null ? null : pk.Value.opts.Where(x => x.Dest == o.Dest && (o.Dest >= 0 || x.EndEdge == o.EndEdge)).OrderBy(x => x.Len).ToList();
            if (all is { Count: > 1 })
            {
                // Menú con TODOS los caminos al destino, del más corto al más largo;
                // cada uno se resalta sobre el schema al pasar por encima.
                var menu = MenuStyle.Apply(new ContextMenuStrip());
                var head = new ToolStripMenuItem(string.Format(Tr("A {0} se llega por {1} caminos:"), o.Dest >= 0 ? o.Dest.ToString() : Tr("topera"), all.Count)) { Enabled = false };
                menu.Items.Add(head);
                bool chosen = false;
                for (int i = 0; i < all.Count; i++)
                {
                    var v = all[i];
                    var it = new ToolStripMenuItem(VariantText(v, i, all)) { ForeColor = RouteColor };
                    // The flag stops the Closed handler from clearing the highlight after a real
                    // choice; the pick is cleared before SetItin so the canvas returns to normal
                    // drawing.
                    it.Click += (_, __) => { chosen = true; _pickVariant = null; _pick = null; SetItin(pk.Value.orig, v); };
                    // Hovering a menu item overrides the cursor-based highlight in DrawPick until
                    // the menu closes.
                    it.MouseEnter += (_, __) => { _pickVariant = v; _canvas.Invalidate(); };
                    menu.Items.Add(it);
                }
                // Al cerrar sin elegir (Esc / clic fuera) el schema vuelve al pick normal.
                menu.Closed += (_, __) => { if (!chosen) { _pickVariant = null; _canvas.Invalidate(); } };
                menu.Show(_canvas, p);
                return true;
            }
            _pick = null;
            if (o != null) SetItin(pk.Value.orig, o);
            _canvas.Invalidate();
            return true;
        }

        private void SetItin(Sig origin, SchematicCircuits.ItinOption o)
        {
            // Only one route per origin signal: a second request from the same signal is refused
            // with a message and nothing is recorded.
            var have = _pilot.ItinFrom(origin.Obj);
            if (have != null) { ItinSay(string.Format(Tr("Ya hay un itinerario desde la señal {0} ({1})."), origin.Obj, ItinName(have)), false); return; }
            _pilot.ItinSet(origin.Obj, o.Dest, o.Switches);
            ItinSay(string.Format(Tr("Estableciendo el itinerario {0} → {1}…"), origin.Obj, o.Dest >= 0 ? o.Dest.ToString() : Tr("topera")), true);
            // The requested route is drawn dashed until the pilot reports it or ten seconds pass.
            _pending = (origin.Obj, o, DateTime.UtcNow.AddSeconds(10));
            // An identical earlier entry (same origin, destination and switch set) is removed so
            // it moves to the front instead of appearing twice.
            _recent.RemoveAll(r => r.orig.Obj == origin.Obj && r.opt.Dest == o.Dest && SameSw(r.opt, o));
            _recent.Insert(0, (origin, o));
            // The recent list is capped at 12 entries, dropping the oldest.
            if (_recent.Count > 12) _recent.RemoveAt(_recent.Count - 1);
            _canvas.Invalidate();
        }
        private static bool SameSw(SchematicCircuits.ItinOption a, SchematicCircuits.ItinOption b) =>
            a.Switches.Count == b.Switches.Count && a.Switches.All(w => b.Switches.Contains(w));

        /// <summary>Moras recientes a mostrar: hasta 5 de mis señales; ninguna en la
        /// vista general sin tablero.</summary>
        private List<(Sig orig, SchematicCircuits.ItinOption opt)> RecentHere()
        {
            // In the overview without a board no repeat buttons are shown.
            if (Overview && !Board) return new List<(Sig orig, SchematicCircuits.ItinOption opt)>();
            return _recent.Where(r => MySig(r.orig.Obj) && HasSignal(r.orig.Obj)).Take(5).ToList();
        }
        // Clic en un botón de repetir: aplica esa mora exacta.
        private bool RecentClick(Point p)
        {
            // Repeat buttons are inactive while a pick is in progress.
            if (_pick != null) return false;
            foreach (var (r, orig, opt) in _recentHit)
                if (r.Contains(p)) { SetItin(orig, opt); return true; }
            return false;
        }
        // Botones de repetir en la parte inferior izquierda, sobre el schema.
        private void DrawRecent(Graphics g, Rectangle area)
        {
            _recentHit.Clear();
            var rec = RecentHere();
            if (rec.Count == 0) return;
            using var f = Theme.Font(8.5f, FontStyle.Bold);
            int pad = Theme.Px(8), h = Theme.Px(26);
            int x = area.Left + Theme.Px(12), y = area.Bottom - h - Theme.Px(12);
            string pre = Tr("Repetir:");
            var preSz = TextRenderer.MeasureText(pre, f);
            TextRenderer.DrawText(g, pre, f, new Rectangle(x, y, preSz.Width + 2, h), Color.FromArgb(200, 210, 216), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            x += preSz.Width + Theme.Px(6);
            var cm = _canvas.PointToClient(Cursor.Position);
            foreach (var (orig, opt) in rec)
            {
                string lbl = orig.Obj + " → " + (opt.Dest >= 0 ? opt.Dest.ToString() : Tr("topera"));
                var sz = TextRenderer.MeasureText(lbl, f);
                var r = new Rectangle(x, y, sz.Width + pad * 2, h);
                // Buttons that would overflow the right margin are dropped, along with every later
                // one.
                if (r.Right > area.Right - Theme.Px(12)) break;
                bool busy = _pilot.ItinFrom(orig.Obj) != null;
                bool hov = r.Contains(cm);
                using (var bg = new SolidBrush(busy ? Color.FromArgb(220, 45, 48, 51) : hov ? Color.FromArgb(240, 30, 90, 45) : Color.FromArgb(230, 20, 60, 30)))
                    g.FillRectangle(bg, r);
                using (var pen = new Pen(busy ? Color.FromArgb(90, 96, 102) : RouteColor, 1.5f))
                    g.DrawRectangle(pen, r);
                TextRenderer.DrawText(g, lbl, f, r, busy ? Color.FromArgb(150, 156, 160) : Color.FromArgb(236, 240, 244), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                // Busy origins are drawn greyed and get no hit rectangle, so clicking them does
                // nothing.
                if (!busy) _recentHit.Add((r, orig, opt));
                x = r.Right + Theme.Px(6);
            }
        }
        // Moras en tránsito: línea discontinua hasta que el itinerario aparece en el
        // pilotero; si tras 10 s no, se retira.
        private void DrawPending(Graphics g)
        {
            var pd = _pending;
            if (pd == null) return;
            // The pending line is cleared as soon as the route exists or the deadline passes,
            // whichever comes first.
            if (_pilot.ItinFrom(pd.Value.Origin) != null || DateTime.UtcNow > pd.Value.Until) { _pending = null; return; }
            using var pen = new Pen(RouteColor, 3.2f) { DashStyle = DashStyle.Dash, LineJoin = LineJoin.Round };
            foreach (var (e, a, b) in pd.Value.Opt.Pieces)
            {
                var pt = ScreenPiece(e, a, b);
                if (pt is { Length: >= 2 }) g.DrawLines(pen, pt);
            }
        }
        /// <summary>Texto de una variante del menú: qué agujas cambian respecto de la
        /// más corta (all[0]), y la longitud.</summary>
        private string VariantText(SchematicCircuits.ItinOption v, int i, List<SchematicCircuits.ItinOption> all)
        {
            string len = $"{v.Len:0} m";
            if (i == 0) return string.Format(Tr("El más corto ({0})"), len);
            // Switch positions of the shortest path, keyed by node, as the reference for the other
            // variants.
            var first = all[0].Switches.ToDictionary(w => w.nd, w => w.pos);
            // A switch counts as different if the shortest path does not use it or sets it the
            // other way; switches without a number are shown as "#node".
            var tag = v.Switches.Where(w => !first.TryGetValue(w.nd, out var ww) || ww != w.pos)
                .Select(w => { var n = SwNumber(w.nd); return n > 0 ? n.ToString() : "#" + w.nd; })
                .Distinct().ToList();
            if (tag.Count > 0) return string.Format(tag.Count == 1 ? Tr("Por la otra rama de la aguja {0} ({1})") : Tr("Por la otra rama de las agujas {0} ({1})"), string.Join(", ", tag), len);
            return string.Format(Tr("Otro camino ({0})"), len);
        }
        /// <summary>Número de aguja del nodo (0 si no lo hay).</summary>
        private int SwNumber(int node)
        {
            if (Board) return _board?.Switches.FirstOrDefault(s => s.Node == node)?.Number ?? 0;
            if (_cur == null) return 0;
            return SchematicDraw.SwitchNumber(_cur, node);
        }
        private bool ScreenOff(int e, double off, out PointF s)
        {
            // On the board every offset is taken as mappable; on the map it may fail when the
            // point is not drawn.
            if (Board) { s = Bp(_board!.At(e, off)); return true; }
            s = default;
            if (_cur == null || !_cur.MapOff(e, off, out var m)) return false;
            s = new PointF(_origin.X + m.X * _zoom, _origin.Y + m.Y * _zoom);
            return true;
        }
        private PointF[]? ScreenPiece(int e, double a, double b)
        {
            var pt = Board ? _board!.Piece(e, a, b) : _cur?.Piece(e, a, b);
            if (pt == null) return null;
            return Board ? pt.Select(Bp).ToArray()
                         : pt.Select(q => new PointF(_origin.X + q.X * _zoom, _origin.Y + q.Y * _zoom)).ToArray();
        }
        /// <summary>Punto (pantalla) donde pintar el rótulo del destino: al final de su
        /// fin de mora o —si éste no se dibuja en el recuadro— en el extremo del tramo
        /// visible de la mora más cercano al fin del camino (rótulo con flecha).</summary>
        private bool EndScreen(SchematicCircuits.ItinOption o, out PointF s, out bool away)
        {
            away = false;
            if (ScreenOff(o.EndEdge, o.EndOff, out s)) return true;
            if (Board || _cur == null || _g == null) return false;
            // Walk pieces from the last backwards so the first visible one found is the one
            // closest to the path's end.
            for (int i = o.Pieces.Count - 1; i >= 0; i--)
            {
                var (e, a, b) = o.Pieces[i];
                if (!_cur.DrawnRange(e, out double vA, out double vB)) continue;
                double lo = Math.Max(a, vA), hi = Math.Min(b, vB);
                // A visible overlap shorter than half a metre is widened to a one-metre window
                // around the piece midpoint, clamped to the drawn range, so there is still
                // something to place the label on.
                if (hi - lo < 0.5)
                {
                    double m = Math.Max(vA, Math.Min(vB, (a + b) / 2));
                    lo = Math.Max(vA, m - 0.5);
                    hi = Math.Min(vB, m + 0.5);
                }
                double ownC;
                if (i == o.Pieces.Count - 1) ownC = o.EndOff; // último tramo: fin del camino
                else
                {
                    // extremo del tramo en el nodo que comparte con el siguiente
                    var diaA = _g.Edges[e];
                    var diaB = _g.Edges[o.Pieces[i + 1].Item1];
                    // The shared node is the one this piece's edge has in common with the next
                    // piece's edge; if edge A's end A matches either end of the next edge it is
                    // the junction, otherwise end B is assumed.
                    int sh = diaA.A == diaB.A || diaA.A == diaB.B ? diaA.A : diaA.B;
                    // Offsets run from end A, so the junction sits at 0 when it is end A and at
                    // the edge length when it is end B.
                    ownC = diaA.A == sh ? 0 : diaA.Len;
                }
                // Take whichever end of the visible window lies nearer the path's continuation, so
                // the arrowed label points toward the real destination.
                double off = Math.Abs(ownC - lo) < Math.Abs(ownC - hi) ? lo : hi;
                // Fallback offset one metre inward from the chosen end, still inside the window,
                // in case the exact end does not map to the screen.
                double fl = off == lo ? Math.Min(hi, lo + 1) : Math.Max(lo, hi - 1);
                if (ScreenOff(e, off, out s) || ScreenOff(e, fl, out s))
                { away = true; return true; }
                var pt0 = ScreenPiece(e, lo, hi);
                if (pt0 is { Length: > 0 })
                { s = off == lo ? pt0[0] : pt0[pt0.Length - 1]; away = true; return true; }
            }
            return false;
        }
        // Destino (rótulo) por mora y su posición en pantalla, con antisolape.
        private Dictionary<SchematicCircuits.ItinOption, (PointF at, bool away)> EndPlaces(List<SchematicCircuits.ItinOption> opts)
        {
            var dict = new Dictionary<SchematicCircuits.ItinOption, (PointF at, bool away)>();
            var pos = new List<PointF>();
            float step = Theme.Px(22);
            foreach (var o in opts)
            {
                if (!EndScreen(o, out var at, out bool away)) continue;
                int nudge = 0;
                // Labels closer than 80% of a step in both axes to an earlier one are pushed down
                // one step, at most 8 times; e.g. with a 22 px step, a gap under 17.6 px triggers
                // a nudge.
                while (nudge < 8 && pos.Any(u => Math.Abs(u.X - at.X) < step * .8f && Math.Abs(u.Y - at.Y) < step * .8f))
                { at = new PointF(at.X, at.Y + step); nudge++; }
                pos.Add(at);
                dict[o] = (at, away);
            }
            return dict;
        }

        /// <summary>Mora bajo el cursor (distancia al rótulo del círculo), o null.</summary>
        private SchematicCircuits.ItinOption? PickAt((Sig orig, List<SchematicCircuits.ItinOption> opts) pk, Point p)
        {
            SchematicCircuits.ItinOption? best = null;
            // Hit radius is 16 scaled pixels, compared squared to avoid a square root.
            float bd = Theme.Px(16) * Theme.Px(16);
            var pl = EndPlaces(pk.opts);
            foreach (var o in pk.opts)
                if (pl.TryGetValue(o, out var e))
                {
                    var q = e.at;
                    float d = (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y);
                    if (d < bd) { bd = d; best = o; }
                }
            return best;
        }
        private bool PickCancel()
        {
            if (_pick == null) return false;
            _pick = null;
            _pickVariant = null;
            _canvas.Invalidate();
            return true;
        }
        private void DrawPick(Graphics g, Rectangle area)
        {
            var pk = _pick;
            if (pk is { } && (Board || _cur != null))
            {
                var cm = _canvas.PointToClient(Cursor.Position);
                var hov = _pickVariant ?? PickAt(pk.Value, cm);
                var pl = EndPlaces(pk.Value.opts);
                // Ordering by the hover flag draws the highlighted path last, on top of the
                // others.
                foreach (var o in pk.Value.opts.OrderBy(o => o == hov))
                {
                    bool h = o == hov;
                    using var pen = new Pen(h ? RouteColor : Color.FromArgb(200, 236, 238, 240), h ? 4f : 2.4f) { DashStyle = h ? DashStyle.Solid : DashStyle.Dash, LineJoin = LineJoin.Round };
                    foreach (var (e, a, b) in o.Pieces)
                    {
                        var pt = ScreenPiece(e, a, b);
                        if (pt is { Length: >= 2 }) g.DrawLines(pen, pt);
                    }
                    if (!pl.TryGetValue(o, out var ep)) continue;
                    var pnt = ep.at;
                    // Círculo en el fin de la mora y rótulo con el destino (y su zona
                    // si el fin queda fuera del recuadro).
                    float rr = Theme.Px(h ? 10 : 8);
                    using (var fill = new SolidBrush(Color.FromArgb(h ? 230 : 160, 20, 60, 30)))
                        g.FillEllipse(fill, pnt.X - rr, pnt.Y - rr, 2 * rr, 2 * rr);
                    using var ring = new Pen(h ? RouteColor : Color.White, 2f);
                    g.DrawEllipse(ring, pnt.X - rr, pnt.Y - rr, 2 * rr, 2 * rr);
                    var lbl = o.Dest >= 0 ? o.Dest.ToString() : Tr("topera");
                    // The zone is added only for off-screen labels of real signals whose zone is
                    // known.
                    if (ep.away) lbl = "→ " + lbl + (o.Dest >= 0 && _sigZone != null && _sigZone.TryGetValue(o.Dest, out var zn) ? " (" + zn + ")" : "");
                    using var f = Theme.Font(8f, FontStyle.Bold);
                    TextRenderer.DrawText(g, lbl, f,
                        new Point((int)(pnt.X + rr + 3), (int)(pnt.Y - rr - 2)), h ? RouteColor : Color.White, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                }
                // The hint mentions double-clicking the signal only when there is a single
                // destination, matching PickClick.
                Banner(g, area, Dests(pk.Value.opts).Count == 1
                    ? string.Format(Tr("Itinerario desde la señal {0}: clic en el destino o doble clic en la señal · Esc: cancelar"), pk.Value.orig.Obj)
                    : string.Format(Tr("Itinerario desde la señal {0}: clic en el destino (un círculo) · Esc: cancelar"), pk.Value.orig.Obj), Color.FromArgb(230, 20, 60, 30), Color.FromArgb(200, 240, 200));
                return;
            }
            DrawPending(g);
            DrawRecent(g, area);
            if (_itinMsg is { } && DateTime.UtcNow < _itinMsgUntil)
                Banner(g, area, _itinMsg, _itinMsgOk ? Color.FromArgb(230, 20, 60, 30) : Color.FromArgb(235, 90, 30, 30), Color.FromArgb(236, 240, 244));
        }
        private void Banner(Graphics g, Rectangle area, string t, Color bg, Color fg)
        {
            using var f = Theme.Font(9f, FontStyle.Bold);
            var sz = TextRenderer.MeasureText(t, f, new Size(area.Width - Theme.Px(80), 0), TextFormatFlags.WordBreak);
            var r = new Rectangle(area.Left + (area.Width - sz.Width) / 2 - Theme.Px(12), area.Top + Theme.Px(12), sz.Width + Theme.Px(24), sz.Height + Theme.Px(12));
            using (var bgB = new SolidBrush(bg)) g.FillRectangle(bgB, r);
            TextRenderer.DrawText(g, t, f, r, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
        /// <summary>
        /// Routes still in the "queue" state are not counted as established.
        /// </summary>
        private bool HasItin(int obj) => _pilot != null && _pilot.Itins.Any(i => i.Origin == obj && i.State != "queue");
    }
}
