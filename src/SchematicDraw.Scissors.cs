namespace SelectOR;

public static partial class SchematicDraw
{
    /// <summary>Esquinas en pantalla de la caja de una tijera (0 y 1 arriba, 2 y 3 abajo): cada una, desde el
    /// punto de acceso de su aguja, hacia el centro, a lo sumo 10 px con zoom 1 y nunca más de un tercio del hueco.</summary>
    public static PointF[] ScissorCorners(Schematic.ScissorGroup grp, PointF origin, float zoom)
    {
        var r = new PointF[4];
        for (int k = 0; k < 4; k++)
        {
            float x = grp.At[k].X, cx = grp.Center.X, d = Math.Min(Math.Abs(cx - x) / 3f, 10f);
            r[k] = new PointF(origin.X + (x + Math.Sign(cx - x) * d) * zoom, origin.Y + grp.At[k].Y * zoom);
        }
        return r;
    }
}
