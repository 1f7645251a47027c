/*
 * Handles the dispatcher's itinerary, signal and incident-alert interaction on the canvas.
 * PrepareItins hooks the pilot's events and marshals each one onto the UI thread, where it
 * repaints or shows a timed message through ItinSay. Left and right clicks locate one of the
 * user's own signals with MySignalAt, then either open SignalMenu or begin an itinerary pick with
 * StartPick, which stores _pick for later drawing. DrawAlerts rebuilds _alertHit and _alertShowAll
 * on every paint, and AlertClick reads them, so click targets always match the last painted
 * layout. BuildItinBar creates the two top-bar label buttons that UpdateManualBtn and
 * UpdateViewBtn keep current.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Forms;

namespace SelectOR
{
    public sealed partial class DispatchForm : Form
    {
        // ---- Itinerarios por el esquema (dependencias del usuario) ----
        void PrepareItins()
        {
            // Pilot events may fire off the UI thread, so each handler checks IsDisposed and posts
            // its work with BeginInvoke. The empty catch drops the exception BeginInvoke can throw
            // if the form closes between that check and the call.
            _pilot.ItinsChanged += () => { try { if (!IsDisposed) BeginInvoke(new Action(() => _canvas.Invalidate())); } catch { } };
            _pilot.WhyChanged += () => { try { if (!IsDisposed) BeginInvoke(new Action(() => _canvas.Invalidate())); } catch { } };
            _pilot.MapError += e =>
            {
                // A null result means the code is not a known error, and nothing is shown for it.
                var msg = MapErrorText(e);
                if (msg != null) { try { if (!IsDisposed) BeginInvoke(new Action(() => ItinSay(msg, false))); } catch { } }
            };
            _pilot.ItinReply += (who, ok, o, text) =>
            {
                // Replies for other users are ignored. Without a known Me, every reply is ignored.
                if (Me == null || who != Me) return;
                try { if (!IsDisposed) BeginInvoke(new Action(() =>
                {
                    // The pending request is cleared only when the reply's origin matches its
                    // first item. A reply for a different origin leaves it waiting.
                    if (_pending.HasValue && _pending.Value.Item1 == o) _pending = null;
                    ItinSay(ItinText(text), ok);
                })); } catch { }
            };
        }

        // Known error codes map to a translated sentence; prefixed codes ("jefe ", "busy ")
        // carry a payload after the five-character prefix, and any unknown code yields null.
        internal static string MapErrorText(string e) => e.StartsWith("jefe ") ? string.Format(Tr("Eso es de la dependencia de {0}."), e.Substring(5).Trim())
                           : e.StartsWith("busy ") ? Tr("No se puede mover la aguja: ") + e.Substring(5)
                           : e == "busy" ? Tr("Open Rails no deja cambiarla: hay un tren encima o en la ruta que tiene reservada.")
                           : e == "nobot" || e == "nodisp" ? Tr("La sala no tiene ahora mismo el despachador fijo de SelectOR.")
                           : e == "notmine" ? Tr("Fuera de tus dependencias, las agujas solo las mueve quien está conduciendo.")
                           : e == "notin" ? Tr("Para eso tienes que estar conduciendo en la sala o tener el mando de esta dependencia.")
                           : e == "noadmin" ? Tr("El rebase autorizado forzado es del jefe de circulación de esa estación o del administrador. Para tu tren: pedir paso (Tab) o liberar su señal (Ctrl+Tab).")
                           : e == "noforce" ? Tr("En la sala no se fuerzan señales en anuncio ni en vía libre: se abren solas según el cantón y el bloqueo.")
                           : e == "nohelper" ? Tr("Pídele al despachador que te nombre ayudante: lo hace con un clic en tu nombre en la leyenda de su mapa grande.")
                           : null;

        /// <summary>
        /// Reply text may hold both languages separated by " · ". For "Hecho · Done", i is 5, so
        /// Spanish gives Substring(0, 5) = "Hecho" and English skips the three-character separator
        /// to give "Done". Text with no separator is returned whole.
        /// </summary>
        static string ItinText(string t)
        {
            var i = t.IndexOf(" · ", StringComparison.Ordinal);
            return i < 0 ? t : (I18n.English ? t.Substring(i + 3) : t.Substring(0, i));
        }

        void ItinSay(string text, bool ok)
        {
            _itinMsg = text;
            _itinMsgOk = ok;
            // A success message stays 5 seconds and an error 9 seconds, measured in UTC so clock
            // changes do not affect it.
            _itinMsgUntil = DateTime.UtcNow.AddSeconds(ok ? 5 : 9);
            _canvas.Invalidate();
        }

        bool HeaderManual(SchematicHeader h)
        {
            // All() is true on an empty list, so the Count check keeps a header with no zones from
            // counting as manual.
            return h != null && h.Zones.Count > 0 && h.Zones.All(IsManualZone);
        }

        void UpdateViewBtn()
        {
            if (_viewBtn == null) return;
            // The view toggle needs a current zone and a built board, and stays hidden for zones
            // listed in _noSchema.
            _viewBtn.Visible = _curZone != null && _board != null && !_noSchema.Contains(_curZone);
            _viewBtn.Text = _schema ? Tr("Ver: trazado real") : Tr("Ver: esquema");
        }

        void UpdateManualBtn()
        {
            UpdateViewBtn();
            if (_manualBtn == null) return;
            var h = _sel;
            // The manual button appears only for the user's own selected header, and only on the
            // board or outside the overview.
            bool show = HeaderMine(h) && (Board || !Overview);
            _manualBtn.Visible = show;
            if (!show) return;
            bool man = HeaderManual(h);
            _manualBtn.Text = man ? Tr("Mando manual") : Tr("Mando automático");
            // The amber background marks manual mode. Automatic uses the normal surface colour.
            _manualBtn.BackColor = man ? Color.FromArgb(0x78, 0x52, 0x14) : Theme.Surface2;
        }

        /// <summary>Menú de una señal mía: su itinerario (establecerlo, su cola o
        /// anularlo) y cerrarla, darle rebase autorizado o quitar la parada.</summary>
        void SignalMenu(RoomMapGeo.Sig sg, Point p)
        {
            var m = MenuStyle.Apply(new ContextMenuStrip());
            m.Items.Add(new ToolStripMenuItem(string.Format(Tr("Señal {0}"), sg.Obj)) { Enabled = false });
            // If the pilot has a stop reason for this signal, it is listed as a coloured line
            // under the title.
            if (_pilot.SigWhy.TryGetValue(sg.Obj, out var why))
                m.Items.Add(new ToolStripMenuItem(string.Format(Tr("En parada para «{0}»: {1}"), why.Item1, SwitchPilot.Lang(why.Item2))) { ForeColor = RoomMapDraw.WhyColor });
            // There are three cases: no itinerary offers to set one, a queued one offers queue
            // actions, and any other state offers to cancel it.
            var it = _pilot.ItinFrom(sg.Obj);
            if (it == null)
                m.Items.Add(new ToolStripMenuItem(Tr("Establecer itinerario desde aquí…"), null, (a, b) => StartPick(sg)) { ForeColor = SchematicDraw.RouteColor });
            else if (it.State == "queue")
            {
                m.Items.Add(new ToolStripMenuItem(string.Format(Tr("Itinerario {0}: en cola ({1}.º)"), ItinName(it), it.Queue)) { Enabled = false });
                if (!string.IsNullOrEmpty(it.Why))
                    m.Items.Add(new ToolStripMenuItem(string.Format(Tr("Espera porque {0}"), SwitchPilot.Lang(it.Why))) { ForeColor = RoomMapDraw.WhyColor });
                // Moving to the front is offered only when the itinerary is not already first
                // (Queue > 1).
                if (it.Queue > 1)
                    m.Items.Add(new ToolStripMenuItem(Tr("Pasarlo el primero de la cola"), null, (a, b) => _pilot.ItinCmd("front", it.Origin, -1, 0, 0, 0))
                    { ForeColor = SchematicDraw.QueueColor });
                m.Items.Add(new ToolStripMenuItem(Tr("Quitarlo de la cola"), null, (a, b) => _pilot.ItinCmd("cancel", it.Origin, -1, 0, 0, 0))
                { ForeColor = Color.FromArgb(0xFF, 0xB7, 0x4D) });
            }
            else
                m.Items.Add(new ToolStripMenuItem(string.Format(Tr("Anular itinerario {0}"), ItinName(it)), null, (a, b) => _pilot.ItinCmd("cancel", it.Origin, -1, 0, 0, 0))
                { ForeColor = Color.FromArgb(0xFF, 0xB7, 0x4D) });
            m.Items.Add(new ToolStripSeparator());
            // Local helper: each item calls ForzarSalida with this signal and its own code (1
            // close, 4 call-on, 0 release). Color.Empty leaves the last item in the default
            // colour.
            void Pone(string txt, int code, Color c) => m.Items.Add(new ToolStripMenuItem(txt, null, (a, b) => ForzarSalida(sg, code)){ ForeColor = c });
            Pone(Tr("Cerrar la señal (parada)"), 1, RoomMapDraw.AspectColor(0));
            Pone(Tr("Rebase autorizado"), 4, RoomMapDraw.CallOnWhite);
            Pone(Tr("Quitar la parada (automática)"), 0, Color.Empty);
            m.Show(_canvas, p);
        }

        /// <summary>
        /// Builds a label such as "12 → 30". A negative Dest shows the translated end label instead
        /// of a number.
        /// </summary>
        static string ItinName(SwitchPilot.Itin it)
            => it.Origin + " → " + (it.Dest >= 0 ? it.Dest.ToString() : Tr("topera"));

        /// <summary>Empieza a fijar un itinerario desde la señal clicada, si ve hasta dónde va la vía.</summary>
        void StartPick(RoomMapGeo.Sig sg)
        {
            // Picking needs the graph, the schematic data and a track position for the signal. If
            // any is missing, an error message is shown and no pick starts.
            if (_g == null || _sbe == null || !SchematicCircuits.SignalPlace(_sbe, sg, out int ti, out double tu, out int tdir)) { ItinSay(Tr("No se sabe por dónde sigue la vía desde esa señal."), false); return; }
            // Destinations are searched up to 3000 along the track, which matches the 3 km wording
            // of the empty-result message.
            var opts = SchematicCircuits.Options(_g, _sbe, ti, tu, tdir, 3000);
            if (opts.Count == 0) { ItinSay(Tr("Desde esa señal no hay ningún destino a menos de 3 km."), false); return; }
            // Stores the origin signal with its candidate destinations. The repaint draws them so
            // the user can choose one.
            _pick = (sg, opts);
            _canvas.Invalidate();
        }

        /// <summary>Clic izquierdo sobre una señal mía: si ya tiene itinerario, su
        /// menú; si no, fijar desde ella un itinerario.</summary>
        void SignalLeft(RoomMapGeo.Sig sg, Point p)
        {
            // A signal that already has an itinerary opens its menu. Otherwise the click starts
            // choosing a destination.
            if (_pilot.ItinFrom(sg.Obj) != null) SignalMenu(sg, p); else StartPick(sg);
        }

        /// <summary>Clic derecho: si hay una señal mía bajo el puntero, cancela la
        /// selección en curso y abre su menú.</summary>
        bool SignalRightClick(Point p)
        {
            var sg = MySignalAt(p);
            if (sg == null) return false;
            // Cancelling first drops any pick in progress before the menu opens.
            PickCancel();
            SignalMenu(sg, p);
            return true;
        }

        /// <summary>La señal MÍA bajo el puntero, o null.</summary>
        RoomMapGeo.Sig MySignalAt(Point p)
        {
            if (Me == null) return null;
            // R is the fallback search radius. The exact hit test below uses a tighter 4 px
            // tolerance.
            float R = Theme.Px(11);
            Schematic.Signal s;
            if (Board)
            {
                if (_board == null) return null;
                // If the exact hit misses or lands on someone else's signal, the nearest own
                // signal within R is taken. Squared distances are compared with R², so a signal 6
                // px across and 8 px down (36 + 64 = 100) is chosen when R is 11 (121).
                var h = RouteBoardDraw.SignalAt(_board, p, Theme.Px(4));
                if (h == null || h.S.Obj < 0 || !MySig(h.S.Obj))
                    h = _board.Signals.Where(x => x.S.Obj >= 0 && MySig(x.S.Obj))
                        .Select(x => (x, (float)((x.P.X - p.X) * (x.P.X - p.X) + (x.P.Y - p.Y) * (x.P.Y - p.Y))))
                        .Where(x => x.Item2 <= R * R).OrderBy(x => x.Item2).Select(x => x.x).FirstOrDefault();
                return h == null ? null : h.S;
            }
            // On the schematic, signals are only picked in the zone view, never from the overview.
            if (_cur == null || Overview) return null;
            s = SchematicDraw.SignalAt(_cur, p, Theme.Px(4));
            // Same fallback as on the board, using the schematic signal positions.
            if (s == null || s.Sig == null || s.Sig.Obj < 0 || !MySig(s.Sig.Obj))
                s = _cur.Signals.Where(x => x.Sig != null && x.Sig.Obj >= 0 && MySig(x.Sig.Obj))
                       .Select(x => (x, (float)((x.Pos.X - p.X) * (x.Pos.X - p.X) + (x.Pos.Y - p.Y) * (x.Pos.Y - p.Y))))
                       .Where(x => x.Item2 <= R * R).OrderBy(x => x.Item2).Select(x => x.x).FirstOrDefault();
            return s == null ? null : s.Sig;
        }

        // ---- Avisos de incidencias: marcas en el trazado y tiras a la derecha ----
        void DrawAlerts(Graphics g, Rectangle area, float y0)
        {
            // Hit areas are cleared before any early return, so a click after the alerts empty
            // finds nothing.
            _alertHit.Clear();
            _alertShowAll = RectangleF.Empty;
            if (_alerts.Count == 0) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Olvida los ocultos cuyo aviso ya no está o ha cambiado.
            foreach (var k in _alertHidden.Keys.Where(k => !_alerts.Any(a => a.Id == k && a.At == _alertHidden[k])).ToList()) _alertHidden.Remove(k);
            // Triángulo con «!» en el sitio de cada aviso que cae dentro del área.
            using (var wm = new Font("Segoe UI Symbol", 11, FontStyle.Bold))
                foreach (var a in _alerts) if (AlertAt(a) is PointF hp && area.Contains(Point.Round(hp)))
                {
                    // The marker outline and the "!" use the alert level's colour over a dark,
                    // nearly opaque fill.
                    var ac = ObjetosSalaForm.AlertColor(a.Level);
                    float rr = Theme.Px(12);
                    // Triangle with its apex above the point and its base below, each side about
                    // rr = 12 px from the centre.
                    var pp = new[] { new PointF(hp.X, hp.Y - rr - 2), new PointF(hp.X + rr, hp.Y + rr - 4), new PointF(hp.X - rr, hp.Y + rr - 4) };
                    using (var b = new SolidBrush(Color.FromArgb(0xEB, 0x16, 0x1A, 0x20))) g.FillPolygon(b, pp);
                    using (var pen = new Pen(ac, 2.2f) { LineJoin = LineJoin.Round }) g.DrawPolygon(pen, pp);
                    using (var b = new SolidBrush(ac)) { var es = g.MeasureString("!", wm); g.DrawString("!", wm, b, hp.X - es.Width / 2, hp.Y - es.Height / 2 + 1); }
                }
            // Cards form a 340 px column, 12 px in from the area's right edge, starting at y0.
            float w = Theme.Px(340), x = area.Right - w - Theme.Px(12), y = y0;
            using (var f1 = Theme.Font(7.8f, FontStyle.Bold))
            using (var f2 = Theme.Font(9, FontStyle.Bold))
            using (var f3 = Theme.Font(8.3f))
            using (var fm = new Font("Segoe UI Symbol", 10))
            using (var sc = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // oh counts hidden alerts for the "show" link.
                int oh = 0;
                foreach (var a in _alerts)
                {
                    // Un aviso ocultado (mismo Id y momento) no se pinta; solo se cuenta.
                    if (_alertHidden.TryGetValue(a.Id, out long hv) && hv == a.At) { oh++; continue; }
                    // Cards stop when less than 80 px is left. Hidden alerts after that point are
                    // not counted in oh.
                    if (y > area.Bottom - Theme.Px(80)) break;
                    var c = ObjetosSalaForm.AlertColor(a.Level);
                    // The wrapped text is measured at the card's text width and capped at 70 px,
                    // so long text is clipped.
                    float th = Math.Min(Theme.Px(70), g.MeasureString(a.Text, f2, (int)(w - 34)).Height + 2);
                    // cabecera + texto partido + lugar + tira inferior con «Ocultar» a la derecha.
                    bool pl = a.Place.Length > 0;
                    // Card height is the 24 px header, the text height, 18 px if there is a place
                    // line, and the 34 px bottom strip. With 40 px of text and a place, that is
                    // 116 px at scale 1.
                    float h = Theme.Px(24) + th + (pl ? Theme.Px(18) : 0) + Theme.Px(34);
                    var r = new RectangleF(x, y, w, h);
                    using (var b = new SolidBrush(Color.FromArgb(0xF2, 0x1A, 0x1F, 0x26))) g.FillRectangle(b, r);
                    // incidente de hace nada: parpadeo suave que lo distingue a primera vista
                    if (_alertNew.TryGetValue(a.Id, out DateTime na) && (DateTime.UtcNow - na).TotalSeconds < 20
                        && (int)((DateTime.UtcNow - na).TotalSeconds * 2) % 2 == 0)
                        using (var b = new SolidBrush(Color.FromArgb(0x46, c))) g.FillRectangle(b, r);
                    // A 4 px stripe in the level colour runs down the card's left edge.
                    using (var b = new SolidBrush(c)) g.FillRectangle(b, r.X, r.Y, 4, r.Height);
                    using (var pe = new Pen(Color.FromArgb(0x96, c), 1)) g.DrawRectangle(pe, r.X, r.Y, r.Width, r.Height);
                    using (var b = new SolidBrush(c)) g.DrawString("⚠", fm, b, r.X + 8, r.Y + 4);
                    using (var b = new SolidBrush(c)) g.DrawString(Tr("INCIDENCIA EN LA VÍA") + " · " + ObjetosSalaForm.AlertLevelLabel(a.Level).ToUpperInvariant(), f1, b, r.X + 30, r.Y + 7);
                    using (var b = new SolidBrush(Theme.Text)) g.DrawString(a.Text, f2, b, new RectangleF(r.X + 30, r.Y + Theme.Px(24), r.Width - 38, th));
                    if (pl) using (var b = new SolidBrush(Theme.Subtle))
                            g.DrawString(Tr("Lugar:") + " " + a.Place + (a.Lat.HasValue ? "  ·  " + Tr("clic: verlo en el mapa") : ""), f3, b, new RectangleF(r.X + 30, r.Y + Theme.Px(24) + th, r.Width - 38, Theme.Px(18)));
                    // Frase de radio + «Ocultar» a la derecha.
                    { float ty = r.Bottom - Theme.Px(30), th2 = Theme.Px(24);
                      // The «Ocultar» button is 90 px wide and sits 8 px from the card's right
                      // edge. The radio sentence is trimmed to end before it.
                      var br = new RectangleF(r.Right - Theme.Px(98), ty, Theme.Px(90), th2);
                      using (var fraseB = new SolidBrush(Color.FromArgb(0xAA, 0xB2, 0xBA)))
                          g.DrawString(Tr("Informa a tus maquinistas por radio"), f3, fraseB,
                              new RectangleF(r.X + 30, ty, br.X - r.X - 36, th2),
                              new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
                      using (var b = new SolidBrush(Color.FromArgb(0x34, 0x3A, 0x42))) g.FillRectangle(b, br);
                      using (var b = new SolidBrush(Color.FromArgb(0xDC, 0xE2, 0xE8))) g.DrawString(Tr("Ocultar"), f2, b, br, sc);
                      // Records the card rectangle and its hide-button rectangle. The second slot
                      // stays empty.
                      _alertHit.Add((r, RectangleF.Empty, br, a));
                    }
                    // Cards are stacked with a 6 px gap.
                    y += h + Theme.Px(6);
                }
                if (oh > 0)
                {
                    // Singular or plural wording, chosen by the hidden count.
                    string txt = "⚠ " + string.Format(oh == 1 ? Tr("{0} aviso oculto · mostrar") : Tr("{0} avisos ocultos · mostrar"), oh);
                    var ts = g.MeasureString(txt, f3);
                    // The link sits right-aligned just below the last drawn card. Its rectangle is
                    // the click target read by AlertClick.
                    _alertShowAll = new RectangleF(area.Right - ts.Width - Theme.Px(24), y, ts.Width + Theme.Px(12), ts.Height + Theme.Px(6));
                    using (var b = new SolidBrush(Color.FromArgb(0xE6, 0x1A, 0x1F, 0x26))) g.FillRectangle(b, _alertShowAll);
                    using (var b = new SolidBrush(Color.FromArgb(0xFF, 0xB0, 0x20))) g.DrawString(txt, f3, b, _alertShowAll.X + Theme.Px(6), _alertShowAll.Y + Theme.Px(3));
                }
            }
        }

        /// <summary>Clic sobre los avisos: «mostrar» vuelve a enseñar los ocultos,
        /// «Ocultar» esconde ese aviso y el resto de la tira lleva al sitio del
        /// incidente en el escritorio.</summary>
        bool AlertClick(Point p)
        {
            // "Show" clears every hidden entry, so all alerts are painted again.
            if (_alertShowAll.Contains(p)) { _alertHidden.Clear(); _canvas.Invalidate(); return true; }
            foreach (var e in _alertHit)
            {
                var r = e.Item1;
                var a = e.Item4;
                if (!r.Contains(p)) continue;
                // Hiding stores the alert's At. If the same Id returns with a different At,
                // DrawAlerts drops the entry and shows the alert again.
                if (e.Item3.Contains(p)) { _alertHidden[a.Id] = a.At; _canvas.Invalidate(); return true; }      // «Ocultar»
                // Jumping to the place needs both coordinates and a board. Otherwise the click is
                // only consumed.
                if (a.Lat.HasValue && a.Lon.HasValue && _board != null)                    // al sitio del aviso
                {
                    try
                    {
                        // From the zone view this first switches to the overview.
                        if (!Overview && !Board) ShowOverview();     // sobre la general o el escritorio de la sala
                        // Projects with the board's own projection, so the target matches the
                        // drawn marker.
                        var pr = _board.G.Proj(a.Lat.Value, a.Lon.Value);   // como la marca dibujada
                        double mx = pr.Item1, my = pr.Item2;
                        var wp = _board.W(mx, my);
                        // Only in board mode, centres a 300×200 box around the point with a factor
                        // of 1.2.
                        if (Board) CenterOn(new RectangleF(wp.X - 150, wp.Y - 100, 300, 200), 1.2f);   // al sitio del incidente, en el escritorio
                    }
                    catch { }
                }
                // Any click inside a card is consumed, even without a location.
                _canvas.Invalidate();
                return true;
            }
            return false;
        }

        /// <summary>Botones «Mando manual/automático» y «Ver: esquema/trazado real»,
        /// acoplados a la derecha de la barra superior.</summary>
        void BuildItinBar(Panel top)
        {
            // A Label acts as the button. It starts hidden until UpdateManualBtn decides to show
            // it.
            _manualBtn = new Label
            {
                AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.Font(9, FontStyle.Bold), Cursor = Cursors.Hand, Dock = DockStyle.Right,
                Visible = false, Width = Theme.Px(150), Margin = Padding.Empty,
                ForeColor = Theme.Text, BackColor = Theme.Surface2
            };
            _manualBtn.Click += (s, e) =>
            {
                var h = _sel; if (h == null || !HeaderMine(h)) return;
                // If every zone is manual, all are set to automatic. If the zones are mixed or all
                // automatic, all are set to manual.
                bool man = !HeaderManual(h);
                foreach (var z in h.Zones) _pilot.JefeManual(z, man);
            };
            new ToolTip().SetToolTip(_manualBtn, Tr("Mando manual: en esta dependencia las señales no se abren sin un itinerario. Automático: se abren solas al llegar el tren (también puedes establecer itinerarios)."));
            // A spacer in the bar's colour separates the docked buttons.
            var gap = new Panel { Dock = DockStyle.Right, Width = Theme.Px(6), BackColor = top.BackColor };
            top.Controls.Add(_manualBtn);
            top.Controls.Add(gap);
            _viewBtn = new Label
            {
                AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.Font(9, FontStyle.Bold), Cursor = Cursors.Hand, Dock = DockStyle.Right,
                Visible = false, Width = Theme.Px(170), Margin = Padding.Empty,
                ForeColor = Theme.Text, BackColor = Theme.Surface2
            };
            _viewBtn.Click += (s, e) =>
            {
                if (_curZone == null) return;
                // The view flag is flipped before ShowZone, so the rebuild uses the newly chosen
                // geometry.
                _schema = !_schema;
                var z = _curZone;
                ShowZone(z);                                    // reconstruye con la geometría pedida
                // Refreshes the label so it names the other view, now that _schema has changed.
                UpdateViewBtn();
                _canvas.Invalidate();
            };
            new ToolTip().SetToolTip(_viewBtn, Tr("Cambia la vista de la dependencia: el esquema recto (vías en filas, agujas a 45°, todo separado) o el trazado real de las vías."));
            var gap2 = new Panel { Dock = DockStyle.Right, Width = Theme.Px(6), BackColor = top.BackColor };
            top.Controls.Add(_viewBtn);
            top.Controls.Add(gap2);
        }
    }
}
