using System.Drawing.Drawing2D;

namespace SelectOR;

/// <summary>
/// Mapa de la ruta que se arrastra y se acerca con la rueda: las vías de un RouteMapData (el nivel
/// de detalle que toca a la escala), los nombres de las estaciones y los de mercancías. Debajo
/// puede ir una capa (Underlay) y encima la de quien lo usa (Overlay), las dos con la función
/// lat/lon → pantalla. La capa de debajo se pinta cada vez; la base se guarda en un mapa de bits y
/// solo se rehace al mover la vista o con RedrawLayer.
/// </summary>
public class RouteLiveMap : Control
{
    public static Color FreightCol = Color.FromArgb(222, 170, 92);
    static readonly Color TrackCol = Color.FromArgb(150, 160, 170), StationCol = Color.FromArgb(236, 239, 241);

    public RouteMapData Data { get; private set; }
    public Action<Graphics, Func<double, double, PointF>> Overlay, Underlay;
    public event Action<double, double, MouseButtons, Point> MapClick;
    /// <summary>Se pregunta al pulsar: true = la pulsación es de quien lo usa (el mapa no se arrastra ni da clic).</summary>
    public Func<MouseEventArgs, bool> TakePress;
    string _empty = "", _status = "";
    public string EmptyText { get => _empty; set { _empty = value ?? ""; Invalidate(); } }
    public string Status { get => _status; set { _status = value ?? ""; Invalidate(); } }

    /// <summary>Escala: píxeles por metro.</summary>
    public double PxPerM { get; private set; } = 0.05;
    double _cx, _cy;          // centro de la vista en el plano de Data (metros)
    bool _fitted;
    Bitmap _layer;
    Point _down, _last; bool _drag, _taken;

    public RouteLiveMap()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Bg;
    }

    public void SetData(RouteMapData d)
    {
        if (Data != null) Data.Changed -= OnDataChanged;
        Data = d;
        if (d != null) d.Changed += OnDataChanged;
        _fitted = false;
        FitAll();
    }

    void OnDataChanged() { if (IsHandleCreated) BeginInvoke(new Action(RedrawLayer)); }

    public PointF ScreenOf(double lat, double lon)
    {
        if (Data == null) return PointF.Empty;
        var (x, y) = Data.Proj(lat, lon);
        return new PointF((float)((x - _cx) * PxPerM + Width / 2.0), (float)((y - _cy) * PxPerM + Height / 2.0));
    }

    public (double Lat, double Lon) LatLonOf(Point p) => Data.Unproj((p.X - Width / 2.0) / PxPerM + _cx, (p.Y - Height / 2.0) / PxPerM + _cy);

    /// <summary>Encuadra los puntos (lat, lon) con un margen; uno solo queda en el centro.</summary>
    public void FitLL(IEnumerable<(double, double)> pts)
    {
        if (Data == null) return;
        var xy = pts.Select(p => Data.Proj(p.Item1, p.Item2)).ToList();
        if (xy.Count == 0) return;
        Fit(xy.Min(p => p.x), xy.Min(p => p.y), xy.Max(p => p.x), xy.Max(p => p.y));
    }

    public void FitAll()
    {
        if (Data == null || Data.Points == 0) { RedrawLayer(); return; }
        Fit(Data.MinX, Data.MinY, Data.MaxX, Data.MaxY);
    }

    void Fit(double x0, double y0, double x1, double y1)
    {
        _cx = (x0 + x1) / 2; _cy = (y0 + y1) / 2;
        double w = Math.Max(Width, 100) * 0.85, h = Math.Max(Height, 100) * 0.85;
        PxPerM = Math.Max(1e-4, Math.Min(2, Math.Min(w / Math.Max(x1 - x0, 1), h / Math.Max(y1 - y0, 1))));
        _fitted = Width > 0 && Height > 0;
        RedrawLayer();
    }

    /// <summary>Rehace la base (vías, nombres) en el próximo pintado.</summary>
    public void RedrawLayer() { _layer?.Dispose(); _layer = null; Invalidate(); }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (!_fitted && Data != null) FitAll(); else RedrawLayer();
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _down = _last = e.Location; _taken = TakePress?.Invoke(e) == true; _drag = e.Button == MouseButtons.Left && !_taken; }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_drag || e.Button != MouseButtons.Left) return;
        _cx -= (e.X - _last.X) / PxPerM; _cy -= (e.Y - _last.Y) / PxPerM;
        _last = e.Location;
        RedrawLayer();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _drag = false;
        // Sin arrastre: es un clic en el mapa.
        if (!_taken && Data != null && Math.Abs(e.X - _down.X) + Math.Abs(e.Y - _down.Y) <= 4)
        {
            var (lat, lon) = LatLonOf(e.Location);
            MapClick?.Invoke(lat, lon, e.Button, e.Location);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (Data == null) return;
        // El punto bajo el ratón se queda donde está.
        double mx = (e.X - Width / 2.0) / PxPerM + _cx, my = (e.Y - Height / 2.0) / PxPerM + _cy;
        PxPerM = Math.Max(1e-4, Math.Min(20, PxPerM * Math.Pow(1.25, e.Delta / 120.0)));
        _cx = mx - (e.X - Width / 2.0) / PxPerM; _cy = my - (e.Y - Height / 2.0) / PxPerM;
        RedrawLayer();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (Data == null || Width <= 0 || Height <= 0)
        {
            g.Clear(BackColor);
            if (_empty.Length > 0) using (var f = Theme.Font(10f)) TextRenderer.DrawText(g, _empty, f, ClientRectangle, Theme.Subtle, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        if (_layer == null || _layer.Size != ClientSize) { _layer?.Dispose(); _layer = new Bitmap(Width, Height); using (var lg = Graphics.FromImage(_layer)) DrawBase(lg); }
        g.Clear(BackColor);
        try { Underlay?.Invoke(g, ScreenOf); } catch { }
        g.DrawImageUnscaled(_layer, 0, 0);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        try { Overlay?.Invoke(g, ScreenOf); } catch { }
        if (_status.Length > 0)
            using (var f = Theme.Font(8.5f))
            {
                var sz = g.MeasureString(_status, f);
                using var bg = new SolidBrush(Color.FromArgb(190, Theme.Bg));
                g.FillRectangle(bg, 6, Height - sz.Height - 10, sz.Width + 8, sz.Height + 4);
                using var br = new SolidBrush(Theme.Text);
                g.DrawString(_status, f, br, 10, Height - sz.Height - 8);
            }
    }

    void DrawBase(Graphics g)
    {
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var d = Data;
        double s = PxPerM, hw = Width / 2.0, hh = Height / 2.0;
        // Vista en metros, para dejar fuera los tramos que no se ven.
        double vx0 = _cx - hw / s, vx1 = _cx + hw / s, vy0 = _cy - hh / s, vy1 = _cy + hh / s;
        var lv = d.LevelFor(s);
        using (var pen = new Pen(TrackCol, s > 0.5 ? 2f : 1.2f))
            for (int i = 0; i < lv.X.Length; i++)
            {
                if (lv.Bb[i * 4] > vx1 || lv.Bb[i * 4 + 2] < vx0 || lv.Bb[i * 4 + 1] > vy1 || lv.Bb[i * 4 + 3] < vy0 || lv.X[i].Length < 2) continue;
                var pts = new PointF[lv.X[i].Length];
                for (int k = 0; k < pts.Length; k++) pts[k] = new PointF((float)((lv.X[i][k] - _cx) * s + hw), (float)((lv.Y[i][k] - _cy) * s + hh));
                g.DrawLines(pen, pts);
            }
        // Nombres: las estaciones mayores primero; el que pisa a otro ya puesto no se escribe.
        var placed = new List<RectangleF>();
        using var font = Theme.Font(8.5f, FontStyle.Bold);
        using var small = Theme.Font(7.5f);
        void Label(float x, float y, string name, Font f, Color c)
        {
            if (string.IsNullOrWhiteSpace(name) || x < -50 || y < -20 || x > Width + 50 || y > Height + 20) return;
            var sz = g.MeasureString(name, f);
            var r = new RectangleF(x + 5, y - sz.Height / 2, sz.Width, sz.Height);
            if (placed.Any(p => p.IntersectsWith(r))) return;
            placed.Add(r);
            using var b = new SolidBrush(c);
            g.FillEllipse(b, x - 3, y - 3, 6, 6);
            g.DrawString(name, f, b, r.Location);
        }
        foreach (int i in d.StOrder ?? Enumerable.Range(0, d.StName?.Length ?? 0).ToArray())
            Label((float)((d.StX[i] - _cx) * s + hw), (float)((d.StY[i] - _cy) * s + hh), d.StName[i], font, StationCol);
        for (int i = 0; i < d.FrName.Length; i++)
            Label((float)((d.FrX[i] - _cx) * s + hw), (float)((d.FrY[i] - _cy) * s + hh), d.FrName[i], small, FreightCol);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _layer?.Dispose(); if (Data != null) Data.Changed -= OnDataChanged; }
        base.Dispose(disposing);
    }
}
