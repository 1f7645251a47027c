/*
 * A Windows Forms control that draws one route's track polylines and its stations in a view you
 * can zoom and pan, and turns mouse clicks into station events. The constructor copies each edge's
 * points and computes their bounding box. P maps those world coordinates to screen pixels from the
 * box, a fit scale, the zoom factor and the pan offset, and StationAt uses P for hit-testing. The
 * mouse handlers share _down, _drag and _panDown, so a left press either pans or, if it barely
 * moves, picks a station on release. Painting draws the lines, then station markers styled by the
 * public sets, then selective labels and a legend.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace SelectOR;

/// <summary>Detailed track-map picker for one route: the actual polyline, every named station in its true
/// position, click to set the destination, right-click to toggle a stop. Scroll to zoom, drag to pan.</summary>
public sealed class SalaTrainMap : Control
{
    /// <summary>
    /// One point array per edge that has at least two points, in world coordinates; each paint
    /// projects it again.
    /// </summary>
    readonly List<PointF[]> _lines = new();
    public List<(string Name, double X, double Y)> Stations = new();
    public HashSet<string> Freight = new();
    public HashSet<string> Sidings = new();
    public HashSet<string> Stops = new();
    public string Origin, Dest, South;
    /// <summary>
    /// Bounding box of every edge point, used to centre and fit the map.
    /// </summary>
    RectangleF _bounds;
    float _zoom = 1f;
    PointF _pan;
    string _hover;
    Point _down;
    bool _drag;
    /// <summary>
    /// Pan value captured at mouse-down, so the drag pan equals this plus the cursor's
    /// displacement.
    /// </summary>
    PointF _panDown;

    public event Action<string>? Picked;
    public event Action<string>? StopToggled;

    public SalaTrainMap(RouteGraph g, IEnumerable<(string Name, double X, double Y)> stations)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(18, 21, 26);
        Cursor = Cursors.Hand;
        // Extremes start inverted so the first point sets them; with no points, maxx stays below
        // minx.
        float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
        foreach (var e in g?.Edges ?? Array.Empty<RouteGraph.Edge>())
        {
            if (e?.X == null || e.X.Length < 2) continue;
            var pts = new PointF[e.X.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                pts[i] = new PointF(e.X[i], e.Y[i]);
                minx = Math.Min(minx, e.X[i]); miny = Math.Min(miny, e.Y[i]);
                maxx = Math.Max(maxx, e.X[i]); maxy = Math.Max(maxy, e.Y[i]);
            }
            _lines.Add(pts);
        }
        Stations = stations.ToList();
        // Only the x extent is tested, so no edges, or points that all share one x, fall back to a
        // unit box.
        _bounds = maxx > minx ? RectangleF.FromLTRB(minx, miny, maxx, maxy) : new RectangleF(0, 0, 1, 1);
    }

    /// <summary>
    /// Fits the box inside the control with a 20 px margin per side; Max(1f) stops division by a
    /// near-zero extent. Example: width 840 and box width 400 give (840-40)/400 = 2 px per unit, if
    /// height allows.
    /// </summary>
    float Scale0 => Math.Min((Width - 40) / Math.Max(1f, _bounds.Width), (Height - 40) / Math.Max(1f, _bounds.Height));
    PointF P(double x, double y)
    {
        float s = Scale0 * _zoom;
        float cx = Width / 2f + _pan.X, cy = Height / 2f + _pan.Y;
        // The box's centre lands on the control centre shifted by _pan, scaled by Scale0 times
        // _zoom.
        return new PointF(cx + (float)(x - (_bounds.X + _bounds.Width / 2)) * s, cy + (float)(y - (_bounds.Y + _bounds.Height / 2)) * s);
    }
    string StationAt(Point p)
    {
        // Hit radius is 12 px, compared as squared distance; the strict < keeps the first of
        // equally near stations.
        string best = null; float bd = 12f * 12f;
        foreach (var st in Stations)
        {
            var q = P(st.X, st.Y);
            float d = (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y);
            if (d < bd) { bd = d; best = st.Name; }
        }
        return best;
    }

    protected override void OnMouseDown(MouseEventArgs e) { _down = e.Location; _drag = false; _panDown = _pan; base.OnMouseDown(e); }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // A press becomes a drag only once the Manhattan distance exceeds 5 px; smaller jitter
            // still counts as a click.
            if (!_drag && Math.Abs(e.X - _down.X) + Math.Abs(e.Y - _down.Y) > 5) _drag = true;
            // Returns early, so the hover highlight is frozen while panning.
            if (_drag) { _pan = new PointF(_panDown.X + e.X - _down.X, _panDown.Y + e.Y - _down.Y); Invalidate(); return; }
        }
        var h = StationAt(e.Location);
        if (h != _hover) { _hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { if (_hover != null) { _hover = null; Invalidate(); } base.OnMouseLeave(e); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && !_drag)
        {
            var n = StationAt(e.Location);
            if (n != null && n != Origin && !Sidings.Contains(n)) Picked?.Invoke(n);   // sidings are dwell-only: not pickable
        }
        if (e.Button == MouseButtons.Right)
        {
            var n = StationAt(e.Location);   // toggle a mid-route stop at this station (not the end points)
            if (n != null && n != Origin && n != Dest) StopToggled?.Invoke(n);
        }
        // Clearing _drag after any release lets the next press start as a possible click.
        _drag = false; base.OnMouseUp(e);
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        float f = e.Delta > 0 ? 1.25f : 1 / 1.25f;
        // Zoom is clamped to the range 1 to 60.
        float nz = Math.Max(1f, Math.Min(60f, _zoom * f));
        float cx = Width / 2f + _pan.X, cy = Height / 2f + _pan.Y;
        // Scales the pan around the cursor so the map point under it stays fixed. Example: cursor
        // 100 px right of the view centre with f = 1.25 gives pan -25, and the point stays at the
        // cursor.
        _pan = new PointF(_pan.X + (e.X - cx) * (1 - f), _pan.Y + (e.Y - cy) * (1 - f));
        // Back at full view, the pan is dropped so the map recentres.
        if (nz <= 1.001f) _pan = PointF.Empty;
        _zoom = nz; Invalidate();
    }
    /// <summary>
    /// Taking focus on hover lets the control receive mouse-wheel events without a click first.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { Focus(); base.OnMouseEnter(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Color.FromArgb(120, 140, 150, 160), 1.6f) { LineJoin = LineJoin.Round })
            foreach (var l in _lines)
            {
                var pts = l.Select(q => P(q.X, q.Y)).ToArray();
                if (pts.Length >= 2) g.DrawLines(pen, pts);
            }

        using var normal = Theme.Font(8f);
        using var bold = Theme.Font(8.5f, FontStyle.Bold);
        // Label rectangles placed during this paint, checked for overlap by LabelIfFree.
        var labels = new List<RectangleF>();
        void LabelIfFree(string text, PointF q, Color c, Font font)
        {
            var sz = g.MeasureString(text, font);
            var r = new RectangleF(q.X + 7, q.Y - sz.Height / 2, sz.Width + 6, sz.Height);  // to the right
            if (r.Right > Width - 2) r.X = q.X - 7 - r.Width;                              // flip left near the edge
            // Only one shift down is tried, with no recheck, so labels can still overlap.
            if (labels.Any(o => o.IntersectsWith(r))) r.Y += sz.Height;                     // 1-row lane (never stack into a ladder)
            labels.Add(r);
            using (var b = new SolidBrush(Color.FromArgb(215, 18, 21, 26))) g.FillRectangle(b, r);
            using (var b = new SolidBrush(c)) g.DrawString(text, font, b, r.X + 3, r.Y);
        }
        foreach (var st in Stations)
        {
            var q = P(st.X, st.Y);
            bool isO = st.Name == Origin, isD = st.Name == Dest, isS = st.Name == South, isH = st.Name == _hover;
            bool freight = Freight.Contains(st.Name);
            bool siding = Sidings.Contains(st.Name);
            bool stop = Stops.Contains(st.Name);
            // Colour priority is origin, destination, stop, South, freight, siding, then default.
            var c = isO ? Color.FromArgb(102, 197, 106) : isD ? Color.FromArgb(255, 184, 77)
                  : stop ? Color.FromArgb(120, 200, 230) : isS ? Color.FromArgb(120, 144, 226)
                  : freight ? Color.FromArgb(196, 140, 92) : siding ? Color.FromArgb(140, 146, 154) : Color.FromArgb(205, 210, 216);
            float s = (isO || isD) ? 6 : stop ? 5 : (isS || isH) ? 5 : siding ? 2.6f : 3.2f;
            using (var b = new SolidBrush(c))
            {
                // A hovered or stop siding is drawn as a circle rather than a diamond; endpoints
                // are never squares.
                if (siding && !stop && !isH)
                    g.FillPolygon(b, new[] { new PointF(q.X, q.Y - s - 1), new PointF(q.X + s + 1, q.Y), new PointF(q.X, q.Y + s + 1), new PointF(q.X - s - 1, q.Y) });  // diamond = siding
                else if (freight && !isO && !isD)
                    g.FillRectangle(b, q.X - s, q.Y - s, s * 2, s * 2);                                                                                              // square = freight
                else
                    g.FillEllipse(b, q.X - s, q.Y - s, s * 2, s * 2);                                                                                               // circle = viajeros
            }
            if (isO || isD) using (var p = new Pen(Color.White, 1.5f)) g.DrawEllipse(p, q.X - s, q.Y - s, s * 2, s * 2);
        }
        foreach (var st in Stations)   // endpoints + the hovered one, after all dots so their labels always show
        {
            var q = P(st.X, st.Y);
            // Each station gets at most one label, chosen in the same priority as its colour; the
            // rest stay unlabelled.
            if (st.Name == Origin) LabelIfFree(st.Name, q, Color.FromArgb(102, 197, 106), bold);
            else if (st.Name == Dest) LabelIfFree(st.Name, q, Color.FromArgb(255, 184, 77), bold);
            else if (Stops.Contains(st.Name)) LabelIfFree(st.Name, q, Color.FromArgb(120, 200, 230), normal);
            else if (st.Name == South) LabelIfFree(st.Name, q, Color.FromArgb(120, 144, 226), normal);
            else if (st.Name == _hover) LabelIfFree(st.Name, q, Color.White, normal);
        }
        // Legend text is drawn 18 px above the bottom edge, with each phrase passed through
        // I18n.T.
        using (var b = new SolidBrush(Color.FromArgb(150, 170, 176, 182)))
            g.DrawString(I18n.T("Clic en una estación: destino · clic derecho: parada · rueda: zoom · arrastrar: mover") + "   ·   ●  " + I18n.T("viajeros") + "   ■  " + I18n.T("mercancías") + "   ◆  " + I18n.T("apartadero"), normal, b, 6, Height - 18);
    }
}
