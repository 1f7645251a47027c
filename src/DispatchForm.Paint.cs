using System.Drawing.Drawing2D;

namespace SelectOR;

/// <summary>El lienzo: puesto de mando de la ruta, plano general o esquema de la zona, con sus capas y avisos.</summary>
public sealed partial class DispatchForm
{
    /// <summary>
    /// Passed by ref to AddTracePoint, so the points added there land in this trace's own body
    /// list.
    /// </summary>
    struct TrainTrace { public List<PointF> body; }

    private sealed partial class TrainTraceContext { public SchematicLive live; public Schematic s; }

    void Paint_(Graphics g)
    {
        var area = _canvas.ClientRectangle;
        // Reset on every paint so the back box only catches clicks while the zone view has drawn
        // it.
        _backBox = RectangleF.Empty;
        // Reset on each paint and set only from this paint's live state. The blink timer repaints
        // only while it stays true.
        _blinking = false;
        if (Board)
        {
            var live = LiveBoard();
            RouteBoardDraw.Draw(g, _board, live, _bOrigin, _bZoom, area);
            _blinking = live?.Blinking == true;
            DrawZonesUnder(g, Bp, _bZoom, area);
            DrawBoardLayers(g, area);
        }
        else if (Overview) DrawOverview(g, area);
        else
        {
            var live = LiveZone();
            SchematicDraw.Draw(g, _cur, live, _origin, _zoom, area);
            _blinking = live?.Blinking == true;
            DimOtherBands(g, area);
            DimOutsideDep(g, area);
            DrawSchematicLayers(g, area);
            // la caja de volver al plano general, arriba a la izquierda
            using var f = Theme.Font(8.6f, FontStyle.Bold);
            string t = "‹  " + Tr("Plano general");
            var sz = TextRenderer.MeasureText(t, f);
            var r = new Rectangle(area.Left + Theme.Px(12), area.Top + Theme.Px(12), sz.Width + Theme.Px(16), sz.Height + Theme.Px(8));
            using (var b = new SolidBrush(Color.FromArgb(230, Theme.Surface2))) g.FillRectangle(b, r);
            TextRenderer.DrawText(g, t, f, r, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            _backBox = r;
        }
        // These overlays come after the view-specific layers so they sit above them in every view,
        // with notices drawn last.
        DrawTunnels(g, area);
        DrawBlocks(g, area);
        DrawNotes(g, area);
        DrawJefeBand(g, area);
        DrawPick(g, area);
        DrawNotices(g, area);
    }

    /// <summary>El plano general (mientras no hay puesto de mando): cada vía del color de su zona, la del ratón resaltada, y los rótulos clicables.</summary>
    void DrawOverview(Graphics g, Rectangle area)
    {
        using (var bg = new SolidBrush(SchematicDraw.Bg)) g.FillRectangle(bg, area);
        // Cleared before the early return so label hits from an earlier paint do not outlive a
        // missing graph.
        _stLabels.Clear();
        if (_g == null) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (int i = 0; i < _g.Edges.Length; i++)
        {
            var e = _g.Edges[i];
            if (e.X.Length < 2) continue;
            string z = _edgeZone != null && _edgeZone.TryGetValue(i, out var zz) ? zz : null;
            using var pen = new Pen(z == null ? Color.FromArgb(90, 98, 108) : ZoneColor(z), z != null && z == _hover ? 4f : 2f);
            g.DrawLines(pen, Enumerable.Range(0, e.X.Length).Select(k => Ov(e.X[k], e.Y[k])).ToArray());
        }
        using var f = Theme.Font(8.2f, FontStyle.Bold);
        foreach (var (name, x, y, _) in _stations ?? new List<(string, double, double, int)>())
        {
            if (!Listed(name)) continue;
            var p = Ov(x, y);
            var sz = g.MeasureString(name, f);
            var r = new RectangleF(p.X - sz.Width / 2, p.Y - sz.Height - Theme.Px(6), sz.Width, sz.Height);
            // A label that is off screen or overlaps one already placed is skipped. Only drawn
            // labels go into _stLabels, so hit tests match what is visible.
            if (!area.IntersectsWith(Rectangle.Round(r)) || _stLabels.Any(q => q.R.IntersectsWith(r))) continue;
            using (var bk = new SolidBrush(Color.FromArgb(200, 18, 21, 26))) g.FillRectangle(bk, RectangleF.Inflate(r, 3, 1));
            using (var b = new SolidBrush(name == _hover ? Theme.Text : SchematicDraw.StationCol)) g.DrawString(name, f, b, r.X, r.Y);
            _stLabels.Add((name, r));
        }
    }

    /// <summary>
    /// Each range is stored low end first, so (30, 10) is kept as (10, 30). The edge's list is
    /// created on first use.
    /// </summary>
    static void OccRange(SchematicLive live, int e, double a, double b)
    {
        if (!live.Occupied.TryGetValue(e, out var l)) live.Occupied[e] = l = new List<(double, double)>();
        l.Add((Math.Min(a, b), Math.Max(a, b)));
    }

    /// <summary>El estado vivo sobre el esquema de la zona abierta (gemelo de LiveBoard): trenes trazados punto a punto
    /// sobre sus vías dibujadas, vías ocupadas, agujas, señales e itinerarios.</summary>
    SchematicLive LiveZone()
    {
        var pilot = _pilot; var geo = _geo; var s = _cur;
        if (pilot == null || geo == null || s == null || !pilot.Ready) return null;
        var states = pilot.States;
        var sig = pilot.SigStates;
        // SigStates holds two entries per signal head, and an aspect is read at twice the head's
        // entry index. A length mismatch or no heads leaves every signal at aspect 2, with no
        // reason and no figure.
        bool sigOk = sig != null && sig.Length == 2 * geo.Heads.Count && geo.Heads.Count > 0;
        var itinLocked = new HashSet<int>();
        // SwitchPos counts the entries above Pos0 in the switch's slice of States: SwitchAuth
        // entries starting at SwitchOffset. Null States gives 0. Locked reads itinLocked when it
        // is called, so the set that AddItins fills later still applies.
        var c = new TrainTraceContext { s = s, live = new SchematicLive
        {
            SwitchPos = n => states == null ? 0 : states.Skip(pilot.SwitchOffset(n)).Take(pilot.SwitchAuth(n)).Count(v => v > MstsSwitch.Pos0),
            Aspect = q => sigOk ? Convert.ToInt32(sig[geo.SignalEntryOf(q) * 2]) : 2,
            SignalWhy = o => sigOk ? pilot.SignalWhy(o) : null,
            Figure = q => sigOk ? RoomMapDraw.ShowFigure(geo, pilot.SigBlocks, pilot.SigStates, q) : default,
            Locked = n => itinLocked.Contains(n),
        } };
        var live = c.live;
        Func<int, int> pos = n => geo.OrderOf.TryGetValue(n, out int o) ? live.SwitchPos(o) : 0;
        _trainSeen.Clear();
        foreach (var (name, tx, tz, x, z, kmh, isP) in pilot.Trains)
        {
            if (!TrainLL(name, tx, tz, x, z, out double la, out double lo)) continue;
            var tr = new TrainTrace { body = new List<PointF>() };
            // A failure anywhere while tracing drops the partial body, so a train is never drawn
            // as half a trace. The path asked for is at least 5 m long.
            try
            {
                // cada 4 m de las vías que ocupa, del plano a lat/lon y de ahí al esquema
                var ps = pilot.TrainTrack.TryGetValue(name, out var tt) ? geo.Graph.PathPieces(tt.Id, la, lo, tt.Pos, tt.Count, 0d, Math.Max(tt.Len, 5d), pos) : null;
                // Each piece is sampled every 4 m or closer, with both ends included. A 10 m piece
                // gives n = 3 and points at 0, 3.33, 6.67 and 10 m, and a zero-length piece still
                // gives two points.
                foreach (var (e, a, b) in ps ?? Enumerable.Empty<(int, double, double)>())
                    for (int k = 0, n = Math.Max(1, (int)Math.Ceiling(Math.Abs(b - a) / 4)); k <= n; k++)
                    {
                        var (px, py) = geo.Graph.PointAt(e, a + (b - a) * k / n);
                        var (pla, plo) = geo.Graph.Unproj(px, py);
                        c.AddTracePoint(pla, plo, ref tr);
                    }
            }
            catch { tr.body.Clear(); }
            if (tr.body.Count == 0) c.AddTracePoint(la, lo, ref tr);   // al menos la cabeza
            // A train whose head cannot be placed either is left out.
            if (tr.body.Count == 0) continue;
            string speed = kmh >= 1d ? $"{kmh:0} km/h" : Tr("parado");
            // Labels go by precedence: player, loose, AI, then a generic IA. A loose unit's
            // subtitle is always «suelto», even for the player.
            live.Trains.Add((isP ? PlayerLabel(pilot, name) : RoomLoose.Is(name) ? RoomLoose.Label(name) : RoomAi.Is(name) ? RoomAi.Label(name) : Tr("IA"),
                RoomLoose.Is(name) ? Tr("suelto") : isP ? PlayerSub(pilot, name, speed) : speed, tr.body.ToArray(), isP, RoomAi.Is(name)));
            _trainSeen.Add((name, isP, tr.body.ToArray()));
        }
        // lo que abre cada señal de la zona sin itinerario (el rebase autorizado, aunque no llegue a otra señal)
        if (sigOk && _sbe != null)
            foreach (var q in s.Signals.Where(q => q.Sig != null && !HasItin(q.Sig.Obj)))
            {
                int al = live.Aspect(q.Sig);
                var got = new List<(int E, double A, double B)>();
                // A signal at aspect 1 or above shows its route when Walk returns true. For a
                // call-on aspect it also shows whatever Walk collected before stopping.
                if (al >= 1 && SchematicCircuits.SignalPlace(_sbe, q.Sig, out int se, out double sx, out int sp)
                    && (SchematicCircuits.Walk(_g, _sbe, se, sx, sp, pos, (e, a, b) => got.Add((e, a, b)), 4000d) || RoomMapDraw.IsCallOn(al)))
                    foreach (var (e, a, b) in got) (live.Route.TryGetValue(e, out var l) ? l : live.Route[e] = new()).Add((a, b, RoomMapDraw.IsCallOn(al)));
            }
        AddItins(live, pos, itinLocked);
        AddFlashes(live);
        return live;
    }

    sealed partial class TrainList
    {
        /// <summary>Una tarjeta por tren (título, velocidad, servicio, formación, paradas, cambio y seguimiento) y la barra fina.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            int w = Width - (HasBar ? BarW + Theme.Px(3) : 0), y = -_scroll, pad = Theme.Px(8);
            using var fb = Theme.Font(9f, FontStyle.Bold);
            using var fs = Theme.Font(8f);
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
            foreach (var r in _rows)
            {
                int h = RowH(r);
                // Only rows overlapping the visible height are drawn, but y advances for every row
                // so scrolled offsets stay right.
                if (y + h > 0 && y < Height)
                {
                    bool fol = Followed(r);
                    using (var bg = new SolidBrush(fol ? Color.FromArgb(30, 60, 40) : Theme.Surface)) g.FillRectangle(bg, 0, y, w, h);
                    using (var bar = new SolidBrush(r.Player ? Theme.Accent : r.Ai ? RoomAi.Color : r.Loose ? Color.FromArgb(255, 183, 77) : Theme.Subtle)) g.FillRectangle(bar, 0, y, Theme.Px(3), h);
                    var sw = TextRenderer.MeasureText(r.Speed ?? "", fs).Width;
                    TextRenderer.DrawText(g, r.Title, fb, new Rectangle(pad, y + Theme.Px(6), w - 2 * pad - sw, Theme.Px(18)), Theme.Text, flags);
                    TextRenderer.DrawText(g, r.Speed, fs, new Rectangle(w - pad - sw, y + Theme.Px(7), sw, Theme.Px(16)), r.Kmh >= 1 ? Theme.AccentHi : Theme.Subtle, flags);
                    TextRenderer.DrawText(g, r.Sub, fs, new Rectangle(pad, y + Theme.Px(26), w - 2 * pad, Theme.Px(16)), Theme.Subtle, flags);
                    int yy = y + Theme.Px(46);
                    if (r.Con != null && _f._strips.TryGetValue(r.Con, out var bmp) && bmp != null)
                    {
                        // The strip is scaled to 20 pixels high, keeping its aspect, and clipped
                        // to the card width: at unit scale a 200×40 bitmap becomes 100×20. Max(1,
                        // Height) avoids a division by zero.
                        int sh = Theme.Px(20), sw2 = Math.Min(w - 2 * pad, bmp.Width * sh / Math.Max(1, bmp.Height));
                        g.DrawImage(bmp, new Rectangle(pad, yy + Theme.Px(2), sw2, sh));
                        yy += Theme.Px(24);
                    }
                    if (r.Stops != null) { TextRenderer.DrawText(g, r.Stops, fs, new Rectangle(pad, yy, w - 2 * pad, Theme.Px(16)), Theme.Subtle, flags); yy += Theme.Px(18); }
                    if (r.Changed != null)
                    {
                        TextRenderer.DrawText(g, r.Changed, fs, new Rectangle(pad, yy, w - 2 * pad, Theme.Px(32)), Color.FromArgb(255, 183, 77), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                        yy += Theme.Px(34);
                    }
                    if (fol) TextRenderer.DrawText(g, "◉ " + Tr("Siguiéndolo · doble clic para dejarlo"), fs, new Rectangle(pad, yy, w - 2 * pad, Theme.Px(18)), Theme.AccentHi, flags);
                }
                y += h + Theme.Px(4);
            }
            if (HasBar) using (var tb = new SolidBrush(_barDrag ? Theme.SurfaceHi : Theme.Border)) g.FillRectangle(tb, Thumb());
        }
    }
}
