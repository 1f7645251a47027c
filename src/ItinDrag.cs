using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace SelectOR;

// Edición interactiva del itinerario sobre el mapa: arrastrar un punto (moverlo)
// o un tramo (intercalar un punto de paso), con previsualización mediante
// PreviewEdit y aplicación con MovePoint/InsertVia.
public sealed class ItinDrag
{
    private int _move = -1;             // índice del punto arrastrado
    private int _insert = -1;           // tramo sobre el que se intercala
    private List<(double Lat, double Lon)[]> _preview;
    private DateTime _previewAt = DateTime.MinValue;
    private (double Lat, double Lon)? _snap;
    public bool Active => _move >= 0 || _insert >= 0;
    public bool MovingPoint => _move >= 0;

    private const float PointHitPx = 11f;
    private const float PathHitPx = 8f;

    // Acierto bajo el puntero: primero un punto no alcanzado (que no sea guía);
    // si no, el tramo.
    public static (int Move, int Insert) Hit(RoadBook rb, Func<double, double, PointF> proj,
        Func<Point, (double Lat, double Lon)> inv, double mPerPx, Point p)
    {
        if (rb == null || rb.Graph == null) return (-1, -1);
        // The starting distance is the squared 11 px hit radius, so only points within that radius
        // can win. Because the test is <=, the later of two equally close points wins.
        int bi = -1; double bd = PointHitPx * PointHitPx;
        // The search starts at ReachedPoints, so points already reached are never picked for
        // moving or deleting. Guide points are skipped as well.
        for (int i = rb.ReachedPoints; i < rb.Points.Count; i++)
        {
            if (rb.Points[i].Guide) continue;
            PointF pp = proj(rb.Points[i].Lat, rb.Points[i].Lon);
            float dx = pp.X - p.X, dy = pp.Y - p.Y, d = dx * dx + dy * dy;
            if (d <= bd) { bd = d; bi = i; }
        }
        if (bi >= 0) return (bi, -1);
        var (la, lo) = inv(p);
        // The 8 px path tolerance is converted to metres, with a floor of 3 m. For example, at 2
        // m/px the leg search gets 16 m.
        double mPath = Math.Max(3, mPerPx * PathHitPx);
        return (-1, rb.LegAt(la, lo, mPath));
    }

    // Pulsación: botón derecho sobre un punto = borrarlo;
    // botón izquierdo = empezar el arrastre del punto o del tramo.
    // Devuelve si se ha iniciado una interacción (no mover el mapa).
    public bool Down(RoadBook rb, Func<double, double, PointF> proj,
        Func<Point, (double Lat, double Lon)> inv, double mPerPx, Point p,
        MouseButtons b, out bool changed)
    {
        // Every press clears the previous drag, preview and snap first, so nothing stale survives
        // a new press.
        changed = false; _move = _insert = -1; _preview = null; _snap = null;
        var (move, insert) = Hit(rb, proj, inv, mPerPx, p);
        if (b == MouseButtons.Right)
        {
            if (move >= 0) changed = rb.RemovePoint(move);
            // A right click counts as handled whenever it lands on a point, even if RemovePoint
            // reports no change. The map then does not start panning.
            return move >= 0;
        }
        if (b != MouseButtons.Left) return false;
        if (move >= 0) { _move = move; return true; }
        if (insert >= 0) { _insert = insert; return true; }
        return false;
    }

    // Arrastre: previsualización del trazado candidato (PreviewEdit), a lo sumo
    // cada 120 ms.
    public void Move(RoadBook rb, Func<Point, (double Lat, double Lon)> inv, double mPerPx, Point p)
    {
        if (!Active || rb?.Graph == null) return;
        // Previews run at most once every 120 ms. Moves inside that window are dropped, so the
        // shown preview can lag the pointer slightly.
        if ((DateTime.UtcNow - _previewAt).TotalMilliseconds < 120) return;
        _previewAt = DateTime.UtcNow;
        var (lat, lon) = inv(p);
        // Any failure in PreviewEdit clears the preview and snap instead of propagating out of the
        // mouse handler.
        try { _preview = rb.PreviewEdit(_move, _insert, lat, lon, MaxM(mPerPx), out _snap); }
        catch { _preview = null; _snap = null; }
    }

    // Soltado: aplica la edición solo si el ratón se movió de verdad (moved);
    // un simple clic sobre el punto no edita el itinerario.
    public bool Up(RoadBook rb, Func<Point, (double Lat, double Lon)> inv, double mPerPx, Point p, bool moved)
    {
        bool changed = false;
        if (moved && rb?.Graph != null)
        {
            var (lat, lon) = inv(p);
            if (_move >= 0) changed = rb.MovePoint(_move, lat, lon, MaxM(mPerPx));
            else if (_insert >= 0) changed = rb.InsertVia(_insert, lat, lon, MaxM(mPerPx));
        }
        // Cancel always runs, so the drag ends even when nothing was applied or the graph is
        // missing.
        Cancel();
        return changed;
    }

    public void Cancel() { _move = _insert = -1; _preview = null; _snap = null; }

    /// <summary>
    /// The snap tolerance is 18 px in metres, with a floor of 25 m. For example, 0.5 m/px gives 9,
    /// raised to 25 m; 3 m/px gives 54 m.
    /// </summary>
    public static double MaxM(double mPerPx) => Math.Max(25, mPerPx * 18);

    // Pintado de la previsualización y del punto ajustado.
    public void Draw(Graphics g, Func<double, double, PointF> proj)
    {
        if (!Active) return;
        // The caller's smoothing mode is saved here and restored at the end.
        var oldMode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (_preview != null)
        {
            foreach (var seg in _preview)
            {
                // DrawLines needs at least two points, so shorter segments are skipped.
                if (seg.Length < 2) continue;
                var pts = new PointF[seg.Length];
                for (int i = 0; i < pts.Length; i++) pts[i] = proj(seg[i].Lat, seg[i].Lon);
                using (var glow = new Pen(Color.FromArgb(170, 20, 22, 24), 7) { LineJoin = LineJoin.Round })
                    try { g.DrawLines(glow, pts); } catch { }
                using (var dash = new Pen(Color.FromArgb(255, 226, 150), 3.4f) { LineJoin = LineJoin.Round, DashPattern = new float[] { 2.2f, 1.4f } })
                    try { g.DrawLines(dash, pts); } catch { }
            }
        }
        // When inserting, the snapped spot is drawn as a via diamond; when moving, it is drawn as
        // an 18 px circle.
        if (_snap is { } s)
        {
            var sp = proj(s.Lat, s.Lon);
            if (_insert >= 0)
                DrawVia(g, sp, 7.5f, Color.FromArgb(255, 226, 150));
            else
            {
                using (var b = new SolidBrush(Color.FromArgb(255, 226, 150)))
                using (var pen = new Pen(Color.FromArgb(30, 34, 38), 2))
                { g.FillEllipse(b, sp.X - 9, sp.Y - 9, 18, 18); g.DrawEllipse(pen, sp.X - 9, sp.Y - 9, 18, 18); }
            }
        }
        g.SmoothingMode = oldMode;
    }

    // Icono de paso (rombo) con el color indicado.
    public static void DrawVia(Graphics g, PointF p, float r, Color fill)
    {
        PointF[] dia = { new PointF(p.X, p.Y - r), new PointF(p.X + r, p.Y), new PointF(p.X, p.Y + r), new PointF(p.X - r, p.Y) };
        using (var b = new SolidBrush(fill)) g.FillPolygon(b, dia);
        using (var pen = new Pen(Color.FromArgb(30, 34, 38), 1.8f)) g.DrawPolygon(pen, dia);
    }
}
