/*
 * Draws the live tunnel overlay on either the board view or the current map, turning each tunnel's
 * edge piece into screen points. In map mode, flat tunnels that belong to the same run or lie
 * parallel are merged into one box with portals. TunnelRuns builds those runs once with a
 * union-find over graph distances and caches them in _tunRuns. TrainList is a self-painted,
 * scrollable list with its own scrollbar: a click locates a train and a double click toggles
 * following it. Two async loaders fetch room objects and alerts over RPC and clear their busy
 * flags when done.
 */
#pragma warning disable CA1416
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Text.Json;

namespace SelectOR;

/// <summary>
/// Vista en directo del circuito: túneles, lista de trenes, objetos y alertas de la sala.
/// </summary>
public sealed partial class DispatchForm : Form
{
    /// <summary>
    /// Static, so these toggles are shared by every instance of the form.
    /// </summary>
    static bool _showBlocks = true, _showZones = true, _showPk = true, _showObjs = true;
    static readonly Color[] ZonePalette = { Color.FromArgb(92, 160, 255), Color.FromArgb(255, 170, 60),
        Color.FromArgb(110, 210, 120), Color.FromArgb(220, 110, 230), Color.FromArgb(70, 210, 210),
        Color.FromArgb(240, 220, 80), Color.FromArgb(255, 115, 115), Color.FromArgb(160, 140, 255) };
    static readonly Color ChatJefe = Color.FromArgb(129, 199, 132);
    static readonly Color ChatName = Color.FromArgb(144, 202, 249);
    static readonly Color ChatSys = Color.FromArgb(150, 160, 170);
    static bool _schema = true, _showNotes = true;

    sealed class Notice
    {
        public string User, Text, Zone, Answer;
        public int Sig, State;
        public DateTime At;
        public RectangleF Box, BtnOk, BtnNo;
    }

    /// <summary>
    /// Double buffering stops flicker while painting, and ResizeRedraw repaints the whole surface
    /// whenever its size changes.
    /// </summary>
    sealed class Canvas : Panel
    {
        public Canvas()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
    sealed class Note
    {
        public long Id;
        public string View, Kind, Body, Color;
        public float X1, Y1, X2, Y2;
        public int Size;
        public RectangleF Hit;
    }

    /// <summary>
    /// Each entry pairs a short code with a Spanish display name and the colour to draw.
    /// </summary>
    static readonly (string Cod, string Nombre, Color C)[] NoteColors =
    {
        ("y", "Amarillo", Color.FromArgb(255, 213, 79)),
        ("w", "Blanco", Color.FromArgb(240, 242, 245)),
        ("r", "Rojo", Color.FromArgb(239, 83, 80)),
        ("b", "Azul", Color.FromArgb(100, 181, 246)),
        ("g", "Verde", Color.FromArgb(129, 199, 132))
    };

    static readonly (string Id, string Text)[] BtOptions =
    {
        ("parada", "Señal de parada"),
        ("paso", "Señal de paso"),
        ("marche", "Marche el tren"),
        ("reposo", "Sin indicación")
    };

    static bool _showTunnels = true;

    // Pinta los túneles dibujados en el editor como caja: fondo gris transparente
    // + 2 líneas paralelas con guiones.
    void DrawTunnels(Graphics g, Rectangle area)
    {
        // Nothing is drawn when tunnels are hidden or there are none.
        if (!_showTunnels || _tunnels == null || _tunnels.Count == 0) return;
        bool board = Board && _board != null;
        // Map mode needs a current map and is skipped in Overview. Board mode only needs _board.
        if (!board && (Overview || _cur == null)) return;
        float zoom = board ? _bZoom : _zoom;
        // On the board, the width is 26 × zoom clamped between Theme.Px(3.5) and Theme.Px(7). For
        // example, zoom 0.2 gives 5.2 before clamping. Map mode uses a fixed Theme.Px(6).
        float w = board ? Math.Max(Theme.Px(3.5), Math.Min(Theme.Px(7), 26f * zoom)) : (float)Theme.Px(6);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The clip is widened by 40 px on each side so tunnels just outside the visible area are
        // still drawn.
        var clip = RectangleF.Inflate(area, 40, 40);
        using var casing = new Pen(Color.FromArgb(200, 150, 160, 176), 1.4f) { DashPattern = new float[] { 4, 2.5f } };
        using var portal = new Pen(Color.FromArgb(230, 182, 190, 202), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var fill = new SolidBrush(Color.FromArgb(46, 120, 130, 145));
        using var lf = Theme.Font(7.6f, FontStyle.Bold);
        using var lb = new SolidBrush(Color.FromArgb(200, 182, 190, 202));
        using var lbg = new SolidBrush(Color.FromArgb(200, 18, 21, 26));
        // Board labels appear only from zoom 0.35 upward. Map mode always labels.
        bool labels = board ? _bZoom >= 0.35f : true;
        var taken = new List<RectangleF>();
        // One painter and one taken list are shared by every tunnel and label drawn in this pass.
        var tp = new TunnelPainter { w = w, g = g, fill = fill, casing = casing, labels = labels, portal = portal, lf = lf, taken = taken, lbg = lbg, lb = lb };
        void DrawTunnel(PointF[] sp) => tp.DrawTunnel(sp);
        void DrawPortal(PointF a, PointF b, PointF outDir) => tp.DrawPortal(a, b, outDir);
        void DrawTunnelLabel(PointF mid, PointF n, float off) => tp.DrawLabel(mid, n, off);
        var items = new List<(int Ti, PointF[] Pts, RectangleF Bb)>();
        for (int i = 0; i < _tunnels.Count; i++)
        {
            var t = _tunnels[i];
            PointF[] pts;
            // If a piece lookup throws, that tunnel is skipped without stopping the rest. In map
            // mode, tunnels on edges the current map does not draw are skipped too.
            try
            {
                if (board) pts = _board.Piece(t.E, t.A, t.B);
                else if (_cur.Drawn(t.E)) pts = _cur.Piece(t.E, t.A, t.B); else continue;
            }
            catch { continue; }
            if (pts == null || pts.Length < 2) continue;
            var sp = new PointF[pts.Length];
            // World to screen is origin + point × zoom. For example, origin (100,50), zoom 2 and
            // point (10,5) give (120,60).
            for (int j = 0; j < pts.Length; j++) sp[j] = board
                ? new PointF(_bOrigin.X + pts[j].X * _bZoom, _bOrigin.Y + pts[j].Y * _bZoom)
                : new PointF(_origin.X + pts[j].X * _zoom, _origin.Y + pts[j].Y * _zoom);
            var bb = RectangleF.FromLTRB(sp.Min(p => p.X), sp.Min(p => p.Y), sp.Max(p => p.X), sp.Max(p => p.Y));
            // Shapes whose width plus height is under 3 px are too small to show and are dropped.
            if (bb.Width + bb.Height < 3) continue;
            items.Add((i, sp, bb));
        }
        // Flat means the screen box is at most 2.5 px tall, i.e. a horizontal stretch.
        static bool Flat(RectangleF bb) => bb.Height <= 2.5f;
        // Misma vía (tramo seguido o recto paralelo) → un solo recuadro; los portales se conservan.
        if (board)
        {
            // On the board, every tunnel is drawn with its own shape; merging happens only in map
            // mode.
            foreach (var it in items)
                if (clip.IntersectsWith(it.Bb)) DrawTunnel(it.Pts);
            return;
        }
        var runOf = TunnelRuns();
        int n = items.Count;
        var grp = Enumerable.Range(0, n).ToArray();
        // Union-find with path halving: each step points x at its grandparent before moving up.
        int Find(int x) { while (grp[x] != x) x = grp[x] = grp[grp[x]]; return x; }
        float maxSep = 26f * zoom;
        for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n; b++)
            {
                var A = items[a].Bb; var B = items[b].Bb;
                // Only pairs where both boxes are flat and their tops differ by at most maxSep ×
                // 1.6 + 1 are considered. At zoom 1 that limit is 42.6 px.
                if (!Flat(A) || !Flat(B) || Math.Abs(A.Top - B.Top) > maxSep * 1.6f + 1f) continue;
                bool seguido = runOf.TryGetValue(items[a].Ti, out var ra) && runOf.TryGetValue(items[b].Ti, out var rb) && ra == rb;
                float ov = Math.Min(A.Right, B.Right) - Math.Max(A.Left, B.Left);
                // Parallel means the tops differ by more than 1 px and the horizontal overlap
                // exceeds 30% of the narrower width. For example, A 0–100 and B 80–200 overlap by
                // 20, which is under 30, so they are not parallel.
                bool paralelo = Math.Abs(A.Top - B.Top) > 1f && ov > 0.3f * Math.Min(A.Width, B.Width);
                if (seguido || paralelo) grp[Find(a)] = Find(b);
            }
        foreach (var gr in Enumerable.Range(0, n).GroupBy(Find))
        {
            var lst = gr.Select(i => items[i]).ToList();
            // A tunnel grouped with nothing keeps its own shape instead of a box.
            if (lst.Count == 1) { if (clip.IntersectsWith(lst[0].Bb)) DrawTunnel(lst[0].Pts); continue; }
            var u = lst[0].Bb;
            foreach (var it in lst.Skip(1)) u = RectangleF.Union(u, it.Bb);
            if (!clip.IntersectsWith(u)) continue;
            // The merged box is the union of the group's boxes, padded by w above and below. It
            // gets dashed top and bottom lines, a portal at each end facing outward, and a label
            // at its top centre.
            var bx = RectangleF.FromLTRB(u.Left, u.Top - w, u.Right, u.Bottom + w);
            g.FillRectangle(fill, bx);
            g.DrawLine(casing, bx.Left, bx.Top, bx.Right, bx.Top);
            g.DrawLine(casing, bx.Left, bx.Bottom, bx.Right, bx.Bottom);
            DrawPortal(new PointF(bx.Left, bx.Top), new PointF(bx.Left, bx.Bottom), new PointF(-1, 0));
            DrawPortal(new PointF(bx.Right, bx.Top), new PointF(bx.Right, bx.Bottom), new PointF(1, 0));
            if (labels) DrawTunnelLabel(new PointF(bx.Left + bx.Width / 2, bx.Top), new PointF(0, -1), 0);
        }
    }

    // Túneles que siguen la misma vía en serie: en el mismo tramo o encadenados extremo a extremo,
    // con los portales a 200 m o menos. Devuelve índice de túnel → grupo.
    Dictionary<int, int> TunnelRuns()
    {
        // The cached result is returned once built. With no tunnels or no graph, an empty
        // dictionary is returned and nothing is cached, so a later call can still build the runs.
        if (_tunRuns != null || _tunnels == null || _g == null) return _tunRuns ?? new();
        int n = _tunnels.Count;
        var p = Enumerable.Range(0, n).ToArray();
        int F(int x) { while (p[x] != x) x = p[x] = p[p[x]]; return x; }
        for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n; b++)
            {
                var ta = _tunnels[a]; var tb = _tunnels[b];
                double d = double.MaxValue;
                // On the same edge, the distance is the gap between the two intervals, or 0 when
                // they overlap. For example, [100,300] and [450,600] give max(0, 150, −500) = 150,
                // so they join.
                if (ta.E == tb.E) d = Math.Max(0, Math.Max(tb.A - ta.B, ta.A - tb.B));
                else
                {
                    var eA = _g.Edges[ta.E]; var eB = _g.Edges[tb.E];
                    // Across edges, the distance is each tunnel's offset to an end node of its
                    // edge, summed when both edges share that node. For example, ta.B = 950 on an
                    // edge of length 1000 gives 50; adding tb.A = 120 from the shared node gives
                    // 170, which is within the limit.
                    foreach (var (na, da) in new[] { (eA.A, ta.A), (eA.B, eA.Len - ta.B) })
                        foreach (var (nb, db) in new[] { (eB.A, tb.A), (eB.B, eB.Len - tb.B) })
                            if (na >= 0 && na == nb) d = Math.Min(d, da + db);
                }
                if (d <= 200) p[F(a)] = F(b);
            }
        // Each tunnel index maps to its root, so tunnels in one run share the same group value.
        _tunRuns = new();
        for (int i = 0; i < n; i++) _tunRuns[i] = F(i);
        return _tunRuns;
    }

    static PointF Dir(PointF from, PointF to)
    {
        float x = to.X - from.X, y = to.Y - from.Y;
        float l = (float)Math.Sqrt(x * x + y * y);
        // A near-zero length returns (1,0) instead of dividing by zero.
        return l < 0.0001f ? new PointF(1, 0) : new PointF(x / l, y / l);
    }

    /// <summary>
    /// The tangent runs from the previous point to the next one, clamped at the ends, and is
    /// rotated 90° as (−dy, dx).
    /// </summary>
    static PointF Normal(PointF[] p, int i)
    {
        var before = p[Math.Max(0, i - 1)];
        var after = p[Math.Min(p.Length - 1, i + 1)];
        var d = Dir(before, after);
        return new PointF(-d.Y, d.X);
    }

    /// <summary>
    /// Each point is moved w along its own normal; a negative w moves it to the other side.
    /// </summary>
    static PointF[] Offset(PointF[] p, float w)
    {
        var r = new PointF[p.Length];
        for (int i = 0; i < p.Length; i++)
        {
            var n = Normal(p, i);
            r[i] = new PointF(p[i].X + n.X * w, p[i].Y + n.Y * w);
        }
        return r;
    }

    static float PointDistance(PointF a, Point b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Returns NaN when the key is missing or not a number, so callers must test with float.IsNaN.
    /// </summary>
    static float NumberOf(string k, JsonElement e) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : float.NaN;

    /// <summary>
    /// Returns an empty string when the key is missing or not a string.
    /// </summary>
    static string StringOf(string k, JsonElement e) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

    /// <summary>
    /// Map mode ignores entries whose Sig is null; board mode checks q.S.Obj directly.
    /// </summary>
    bool HasSignal(int obj) => !Board
        ? _cur != null && _cur.Signals.Any(q => q.Sig != null && q.Sig.Obj == obj)
        : _board != null && _board.Signals.Any(q => q.S.Obj == obj);

    /// <summary>
    /// True only when the pilot exists and the first zone matching z has Manual set; otherwise
    /// false.
    /// </summary>
    bool IsManualZone(string z) => _pilot?.JefeZones.FirstOrDefault(q => q.Zone == z)?.Manual == true;

    sealed class TrainRow
    {
        public string Name, Title, Sub, Speed, Con, Changed, Stops;
        public bool Player, Ai, Loose;
        public double Kmh;
    }

    sealed partial class TrainList : Control
    {
        readonly DispatchForm _f;
        List<TrainRow> _rows = new();
        int _scroll;
        bool _barDrag;
        int _barFrom, _barScroll0;

        public TrainList(DispatchForm f)
        {
            _f = f; SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Theme.BgSidebar;
        }

        bool Followed(TrainRow r) => r.Name == _f._followTrain;
        /// <summary>
        /// Base height is 74 when Con has a non-null strip, else 50. Stops adds 18, Changed adds 34
        /// and following adds 20, all scaled through Theme.Px. For example, strip plus followed
        /// gives Theme.Px(94).
        /// </summary>
        int RowH(TrainRow r) => Theme.Px((r.Con != null && _f._strips.TryGetValue(r.Con, out var b) && b != null ? 74 : 50) + (r.Stops != null ? 18 : 0) + (r.Changed != null ? 34 : 0) + (Followed(r) ? 20 : 0));
        /// <summary>
        /// Rows are separated by a Theme.Px(4) gap, so n rows have n−1 gaps.
        /// </summary>
        int Total => _rows.Sum(RowH) + Theme.Px(4) * Math.Max(0, _rows.Count - 1);
        int MaxScroll => Math.Max(0, Total - Height);
        bool HasBar => Total > Height;
        int BarW => Theme.Px(8);

        Rectangle Thumb()
        {
            if (!HasBar) return Rectangle.Empty;
            // The thumb height is Height²/Total, at least Theme.Px(30). For example, Height 300
            // and Total 900 give 100.
            int h = Math.Max(Theme.Px(30), Height * Height / Math.Max(1, Total));
            // The multiplication is done in long so large lists do not overflow int.
            int y = MaxScroll == 0 ? 0 : (int)((long)(Height - h) * _scroll / MaxScroll);
            return new Rectangle(Width - BarW, y, BarW, h);
        }

        void ScrollTo(int v) { _scroll = Math.Max(0, Math.Min(v, MaxScroll)); Invalidate(); }

        /// <summary>
        /// Scroll is re-clamped because the new rows may be shorter than the old ones.
        /// </summary>
        public void SetRows(List<TrainRow> rows) { _rows = rows; _scroll = Math.Max(0, Math.Min(_scroll, MaxScroll)); Invalidate(); }

        /// <summary>
        /// Each wheel event moves a fixed Theme.Px(48) in the wheel's direction, whatever the size
        /// of Delta.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { ScrollTo(_scroll - Math.Sign(e.Delta) * Theme.Px(48)); base.OnMouseWheel(e); }
        // El foco se pide al pasar el ratón por la lista.
        protected override void OnMouseEnter(EventArgs e) { Focus(); base.OnMouseEnter(e); }
        protected override void OnResize(EventArgs e) { _scroll = Math.Max(0, Math.Min(_scroll, MaxScroll)); base.OnResize(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && HasBar && e.X >= Width - BarW - Theme.Px(2))
            {
                var th = Thumb();
                if (th.Contains(e.X, e.Y) || e.X >= Width - BarW)
                {
                    if (!th.Contains(e.X, e.Y)) ScrollTo((int)((long)MaxScroll * e.Y / Math.Max(1, Height)));
                    _barDrag = true; _barFrom = e.Y; _barScroll0 = _scroll; Capture = true;
                }
            }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_barDrag)
            {
                int range = Math.Max(1, Height - Thumb().Height);
                // Pixel movement is scaled by MaxScroll over the free track length. For example,
                // MaxScroll 600 and a range of 200 give 3 scroll units per pixel.
                ScrollTo(_barScroll0 + (int)((long)(e.Y - _barFrom) * MaxScroll / range));
            }
            else Cursor = RowAt(e.Location) != null && (!HasBar || e.X < Width - BarW) ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Releasing after a bar drag only ends the drag and never selects a row.
            if (_barDrag) { _barDrag = false; Capture = false; }
            else if (e.Button == MouseButtons.Left)
            {
                if (!HasBar || e.X < Width - BarW) { var r = RowAt(e.Location); if (r != null) _f.LocateTrain(r.Name); }
            }
            base.OnMouseUp(e);
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // In WinForms a double click also raises MouseUp, so the train is located as well as
            // followed.
            if (e.Button == MouseButtons.Left && (!HasBar || e.X < Width - BarW)) { var r = RowAt(e.Location); if (r != null) _f.FollowToggle(r.Name); }
            base.OnMouseDoubleClick(e);
        }

        TrainRow RowAt(Point p)
        {
            // Rows are walked from −_scroll, adding each height plus the gap. A point inside a gap
            // returns null.
            int y = -_scroll;
            foreach (var r in _rows)
            {
                int h = RowH(r);
                if (p.Y >= y && p.Y < y + h) return r;
                y += h + Theme.Px(4);
            }
            return null;
        }
    }

    async Task LoadRoomObjectsAsync()
    {
        try
        {
            var (j, err) = await Supa.RpcAsync("room_objects_get", new { p_route = ObjectsRoute });
            // On error, a null result or a disposed form, the existing objects are kept.
            if (err != null || j == null || IsDisposed) return;
            _roomObjs = ObjetosSalaForm.Parse(j, out _);
            _canvas.Invalidate();
        }
        catch { }
        finally { _objBusy = false; }
    }

    async Task LoadRoomAlertsAsync()
    {
        try
        {
            var (j, err) = await Supa.RpcAsync("room_alerts_get", new { p_route = ObjectsRoute });
            if (err != null || j == null || IsDisposed) return;
            var list = ObjetosSalaForm.ParseAlerts(j);
            // Primera recepción es el estado existente: nunca suena, y no quedan marcadas como nuevas.
            bool fresh = false, grave = false;
            foreach (var a in list)
                if (!_alerts.Any(o => o.Id == a.Id && o.At == a.At) && !_alertFirst)
                { _alertNew[a.Id] = DateTime.UtcNow; fresh = true; grave |= a.Level == "grave"; }
            // The list is replaced whole, so alerts missing from this reply disappear.
            _alerts = list;
            _alertFirst = false;
            if (fresh) IncidentSound(grave);
            _canvas.Invalidate();
        }
        catch { }
        finally { _alertBusy = false; }
    }
}
