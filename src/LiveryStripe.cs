namespace SelectOR;

/// <summary>Franja fina con los colores de SelectOR en lo alto de una ventana.</summary>
public sealed class LiveryStripe : Control
{
    public LiveryStripe() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); Height = Theme.Px(4); }
    protected override void OnPaint(PaintEventArgs e)
    {
        // tres bandas: acento, acento claro y el fondo lateral
        Color[] cs = { Theme.Accent, Theme.AccentHi, Theme.BgSidebar };
        for (int i = 0; i < cs.Length; i++)
            using (var b = new SolidBrush(cs[i])) e.Graphics.FillRectangle(b, Width * i / cs.Length, 0, Width / cs.Length + 1, Height);
    }
}
