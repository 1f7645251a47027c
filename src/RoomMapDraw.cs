namespace SelectOR;

/// <summary>
/// Señales de la sala dibujadas: color de cada aspecto, el rebase autorizado y la figura de focos de un poste
/// (sus cabezas según el sigcfg, con los focos que enciende su estado).
/// Aspecto (primer byte de cada cabeza en SIGS): 0 parada, 1 anuncio de parada, 2 vía libre,
/// 3 anuncio de precaución, 4 rebase autorizado; otro valor o -1: sin dato.
/// </summary>
public static class RoomMapDraw
{
    public static readonly Color CallOnWhite = Color.FromArgb(240, 240, 228), WhyColor = Color.FromArgb(255, 183, 77);
    static readonly Color[] Aspects =
    {
        Color.FromArgb(229, 57, 53), Color.FromArgb(253, 216, 53), Color.FromArgb(76, 175, 80), Color.FromArgb(174, 213, 60), CallOnWhite,
    };
    static readonly Color Off = Color.FromArgb(48, 52, 58), Plate = Color.FromArgb(22, 25, 30), PlateEdge = Color.FromArgb(90, 98, 108);

    /// <summary>Figura de un poste: sus cabezas con el estado de dibujo de cada una y, si su anuncio está encendido, la placa.</summary>
    public sealed class Figure
    {
        public readonly List<(RoomMapGeo.HeadLook Look, int State)> Heads = new();
        public string Pap;   // texto de la placa de anuncio (velocidad o vacío: rombo), o null apagada
    }

    public static Color AspectColor(int aspect) => aspect >= 0 && aspect < Aspects.Length ? Aspects[aspect] : Color.FromArgb(120, 128, 136);

    public static bool IsCallOn(int aspect) => aspect == 4;

    /// <summary>¿Algún foco encendido de la figura parpadea?</summary>
    public static bool Flashing(Figure f) => f.Heads.Any(h => h.Look.States[h.State].Any(l => l.Flash));

    /// <summary>
    /// La figura del poste <paramref name="s"/> con el estado de la sala; null si ninguna cabeza tiene aspecto en el sigcfg.
    /// El estado de dibujo de cada cabeza es el de <paramref name="blocks"/> (uno por cabeza) si llega; si no, el que
    /// enciende focos del color más cercano al de su aspecto.
    /// </summary>
    public static Figure ShowFigure(RoomMapGeo geo, byte[] blocks, byte[] states, RoomMapGeo.Sig s)
    {
        if (geo == null || s?.Heads == null || states == null) return null;
        RoomMapGeo.HeadLook LookOf(int h) => h >= 0 && h < geo.Heads.Count && geo.Heads[h].Look is { } lk && lk.Col.Length > 0 && lk.States.Length > 0 ? lk : null;
        int Aspect(int h) => 2 * h < states.Length ? states[2 * h] : -1;
        int StateOf(RoomMapGeo.HeadLook lk, int h)
        {
            if (blocks != null && h < blocks.Length) return Math.Min(blocks[h], lk.States.Length - 1);
            var want = AspectColor(Aspect(h));
            int best = 0;
            double bd = double.MaxValue;
            for (int i = 0; i < lk.States.Length; i++)
            {
                if (lk.States[i].Length == 0) continue;
                double d = lk.States[i].Average(l => Math.Abs(lk.Col[l.Light].R - want.R) + Math.Abs(lk.Col[l.Light].G - want.G) + Math.Abs(lk.Col[l.Light].B - want.B));
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }
        var f = new Figure();
        foreach (int h in s.Heads)
            if (LookOf(h) is { Pap: false } lk) f.Heads.Add((lk, StateOf(lk, h)));
        if (f.Heads.Count == 0) return null;
        foreach (int h in s.Paps)
            if (LookOf(h) is { } lk && (blocks != null && h < blocks.Length ? lk.States[StateOf(lk, h)].Length > 0 : Aspect(h) is 0 or 1))
                f.Pap = lk.PapSpeed > 0 ? lk.PapSpeed.ToString() : "";
        return f;
    }

    // focos de una cabeza en rejilla: a lo largo, por altura en el sigcfg (el más bajo junto al mástil); a lo ancho, por X
    static (float[] ys, float[] xs) Grid(RoomMapGeo.HeadLook lk) =>
        (lk.Y.Select(y => (float)Math.Round(y, 2)).Distinct().OrderBy(y => y).ToArray(), lk.X.Select(x => (float)Math.Round(x, 2)).Distinct().OrderBy(x => x).ToArray());

    /// <summary>Tamaño en pantalla de la figura tumbada (a lo largo del brazo) con focos de radio <paramref name="ap"/>.</summary>
    internal static SizeF FigureSize(Figure f, float ap, bool small)
    {
        float pitch = 2 * (small ? 0.75f * ap : ap) + 1, w = 3, h = 0;
        foreach (var (lk, _) in f.Heads)
        {
            var (ys, xs) = Grid(lk);
            w += ys.Length * pitch + 1;
            h = Math.Max(h, xs.Length * pitch);
        }
        return new SizeF(w, h + 3);
    }

    /// <summary>Dibuja la figura desde <paramref name="at"/> (punta del brazo) hacia <paramref name="dir"/> (±1), centrada en su
    /// altura; en pequeño, sólo los focos encendidos. Devuelve la caja dibujada.</summary>
    public static RectangleF DrawFigure(Graphics g, Figure f, PointF at, float ap, bool small, int dir)
    {
        var sz = FigureSize(f, ap, small);
        var box = new RectangleF(dir > 0 ? at.X : at.X - sz.Width, at.Y - sz.Height / 2, sz.Width, sz.Height);
        float r = small ? 0.75f * ap : ap, pitch = 2 * r + 1, off = 1.5f;
        bool blinkOff = DateTime.Now.Millisecond >= 500;
        using (var pb = new SolidBrush(Plate)) g.FillRectangle(pb, box);
        if (!small) using (var pe = new Pen(PlateEdge, 1f)) g.DrawRectangle(pe, box.X, box.Y, box.Width, box.Height);
        foreach (var (lk, st) in f.Heads)
        {
            var (ys, xs) = Grid(lk);
            for (int i = 0; i < lk.Col.Length; i++)
            {
                var lit = lk.States[st].FirstOrDefault(l => l.Light == i);
                bool on = lk.States[st].Any(l => l.Light == i) && !(lit.Flash && blinkOff);
                if (small && !on) continue;
                float along = off + Array.IndexOf(ys, (float)Math.Round(lk.Y[i], 2)) * pitch + pitch / 2;
                float cx = at.X + dir * along, cy = at.Y + (Array.IndexOf(xs, (float)Math.Round(lk.X[i], 2)) - (xs.Length - 1) / 2f) * pitch;
                using var b = new SolidBrush(on ? lk.Col[i] : Off);
                g.FillEllipse(b, cx - r, cy - r, 2 * r, 2 * r);
            }
            off += ys.Length * pitch + 1;
        }
        return box;
    }

    /// <summary>Placa del anuncio en (x, y): amarilla con la velocidad, o un rombo si no la tiene. Devuelve su caja.</summary>
    public static RectangleF DrawPap(Graphics g, Figure f, float x, float y, float size)
    {
        using var yb = new SolidBrush(Color.FromArgb(255, 213, 79));
        if (string.IsNullOrEmpty(f.Pap))
        {
            float h = size;
            g.FillPolygon(yb, new[] { new PointF(x, y + h / 2), new PointF(x + h / 2, y), new PointF(x + h, y + h / 2), new PointF(x + h / 2, y + h) });
            return new RectangleF(x, y, h, h);
        }
        using var font = Theme.Font(size, FontStyle.Bold);
        var ts = g.MeasureString(f.Pap, font);
        var r = new RectangleF(x, y, ts.Width, ts.Height);
        g.FillRectangle(yb, r);
        using (var tb = new SolidBrush(Color.FromArgb(20, 20, 20))) g.DrawString(f.Pap, font, tb, x, y);
        return r;
    }
}
