using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace SelectOR;

/// <summary>
/// Texturas del simulador: el .ace (SIMIS de MSTS: "SIMISA@@@@@@@@@@" sin comprimir o "SIMISA@F" con zlib;
/// se escribe sin comprimir) y las .dds (32 bits, DXT1, DXT5) de las miniaturas.
/// flags = opciones del .ace (bit 0: mipmaps) y, en el segundo byte, su formato de superficie
/// (0x0E RGB, 0x10 RGBA, 0x11 RGB con máscara, 0x12 DXT1), para volver a guardarlo igual.
/// </summary>
public static class AceImage
{
    public static Bitmap Load(string path) => Load(path, out _);

    public static Bitmap Load(string path, out int flags)
    {
        flags = 0;
        using var fs = File.OpenRead(path);
        var r = new BinaryReader(fs);
        string sig = Ascii(r, 8);
        if (sig == "SIMISA@F")                                           // comprimido: tamaño, "@@@@" y un flujo zlib (2 bytes de cabecera + deflate)
        {
            r.ReadInt32();
            if (Ascii(r, 4) != "@@@@") return null;
            r.ReadBytes(2);
            r = new BinaryReader(new DeflateStream(fs, CompressionMode.Decompress));
        }
        else if (sig != "SIMISA@@" || Ascii(r, 8) != "@@@@@@@@") return null;
        if (r.ReadInt32() != 1) return null;
        int opt = r.ReadInt32(), w = r.ReadInt32(), h = r.ReadInt32(), fmt = r.ReadInt32(), n = r.ReadInt32();
        r.ReadBytes(128);                                                // autor y demás: no se usan
        var ch = new (int bits, int type)[n];
        for (int i = 0; i < n; i++) ch[i] = ((int)r.ReadInt64(), (int)r.ReadInt64());
        flags = opt & 1 | fmt << 8;
        int levels = Levels(opt, w);
        var px = new int[w * h];
        if ((opt & 0x10) != 0)                                           // datos en bruto (DXT1): un desplazamiento por imagen, luego tamaño y bloques
        {
            r.ReadBytes(4 * levels);
            Dxt(r.ReadBytes(r.ReadInt32()), 0, w, h, false, px);
            return ToBitmap(px, w, h);
        }
        for (int i = 0; i < levels; i++) r.ReadBytes(4 * (h >> i));       // tabla de desplazamientos de cada fila de cada nivel
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++) px[y * w + x] = unchecked((int)0xFF000000);
            foreach (var c in ch)                                         // cada fila lleva un plano por canal
            {
                var b = r.ReadBytes(c.bits == 1 ? (w + 7) / 8 : w * c.bits / 8);
                int sh = c.type switch { 3 => 16, 4 => 8, 5 => 0, 2 or 6 => 24, _ => -1 };
                if (sh < 0) continue;
                for (int x = 0; x < w; x++)
                {
                    int v = c.bits == 1 ? (b[x >> 3] >> (7 - (x & 7)) & 1) * 255 : b[x * c.bits / 8];
                    px[y * w + x] = px[y * w + x] & ~(255 << sh) | v << sh;
                }
            }
        }
        return ToBitmap(px, w, h);
    }

    /// <summary>Guarda sin comprimir, con los mipmaps y el formato de flags (DXT1 se guarda como RGB, con máscara si hay transparencia).</summary>
    public static void Save(Bitmap bmp, string path, int flags)
    {
        int w = bmp.Width, h = bmp.Height, fmt = flags >> 8 & 255;
        var px = Pixels(bmp);
        if (fmt != 0x0E && fmt != 0x10 && fmt != 0x11) fmt = px.All(c => (uint)c >> 24 == 255) ? 0x0E : fmt == 0x12 ? 0x11 : 0x10;
        var ch = new List<(int bits, int type)> { (8, 3), (8, 4), (8, 5) };
        if (fmt == 0x10) ch.Add((8, 6)); else if (fmt == 0x11) ch.Add((1, 2));
        int opt = flags & 1, levels = Levels(opt, w), rows = Enumerable.Range(0, levels).Sum(i => h >> i);
        int Len(int lw) => ch.Sum(c => c.bits == 1 ? (lw + 7) / 8 : lw);
        using var o = new BinaryWriter(File.Create(path));
        o.Write(Encoding.ASCII.GetBytes("SIMISA@@@@@@@@@@"));
        foreach (int v in new[] { 1, opt, w, h, fmt, ch.Count }) o.Write(v);
        o.Write(new byte[128]);
        foreach (var c in ch) { o.Write((long)c.bits); o.Write((long)c.type); }
        int at = 24 + 128 + 16 * ch.Count + 4 * rows;                    // desplazamiento de cada fila, desde el fin de la cabecera SIMISA
        for (int i = 0; i < levels; i++) for (int y = 0; y < h >> i; y++, at += Len(w >> i)) o.Write(at);
        for (int i = 0, lw = w, lh = h; i < levels && lh > 0; i++, px = Half(px, lw, lh), lw = Math.Max(1, lw / 2), lh /= 2)
            for (int y = 0; y < lh; y++)
                foreach (var c in ch)
                {
                    int sh = c.type == 3 ? 16 : c.type == 4 ? 8 : c.type == 5 ? 0 : 24;
                    var b = new byte[c.bits == 1 ? (lw + 7) / 8 : lw];
                    for (int x = 0; x < lw; x++)
                    {
                        int v = px[y * lw + x] >> sh & 255;
                        if (c.bits == 1) { if (v >= 128) b[x >> 3] |= (byte)(0x80 >> (x & 7)); }
                        else b[x] = (byte)v;
                    }
                    o.Write(b);
                }
    }

    /// <summary>.dds sin comprimir de 32 bits o DXT1/DXT5; flags como los del .ace (bit 0 si trae mipmaps).</summary>
    public static Bitmap LoadDds(string path, out int flags)
    {
        var d = File.ReadAllBytes(path);
        flags = 0;
        if (d.Length < 128 || Encoding.ASCII.GetString(d, 0, 4) != "DDS ") return null;
        int h = BitConverter.ToInt32(d, 12), w = BitConverter.ToInt32(d, 16), pf = BitConverter.ToInt32(d, 80);
        flags = BitConverter.ToInt32(d, 28) > 1 ? 1 : 0;
        var px = new int[w * h];
        string cc = Encoding.ASCII.GetString(d, 84, 4);
        if ((pf & 4) != 0 && (cc == "DXT1" || cc == "DXT5")) Dxt(d, 128, w, h, cc == "DXT5", px);
        else if ((pf & 4) == 0 && BitConverter.ToInt32(d, 88) == 32)
        {
            uint Ch(uint v, int at) { uint m = BitConverter.ToUInt32(d, at); if (m == 0) return 255; while ((m & 1) == 0) { m >>= 1; v >>= 1; } return v & m; }
            for (int i = 0; i < px.Length; i++)
            {
                uint v = BitConverter.ToUInt32(d, 128 + 4 * i);
                px[i] = (int)(((pf & 1) != 0 ? Ch(v, 104) : 255) << 24 | Ch(v, 92) << 16 | Ch(v, 96) << 8 | Ch(v, 100));
            }
        }
        else return null;
        return ToBitmap(px, w, h);
    }

    static string Ascii(BinaryReader r, int n) => Encoding.ASCII.GetString(r.ReadBytes(n));

    // imágenes del .ace: la entera y, con mipmaps, una por cada mitad del ancho hasta 1
    static int Levels(int opt, int w) { int n = 1; if ((opt & 1) != 0) while ((w >>= 1) > 0) n++; return n; }

    // siguiente nivel de mipmap: media de cada 2x2
    static int[] Half(int[] px, int w, int h)
    {
        int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
        var o = new int[nw * nh];
        for (int y = 0; y < nh; y++) for (int x = 0; x < nw; x++)
            for (int sh = 0; sh < 32; sh += 8)
            {
                int s = 0;
                for (int k = 0; k < 4; k++) s += px[Math.Min(h - 1, 2 * y + k / 2) * w + Math.Min(w - 1, 2 * x + k % 2)] >> sh & 255;
                o[y * nw + x] |= s / 4 << sh;
            }
        return o;
    }

    // bloques de 4x4: DXT5 = 8 bytes de alfa interpolado + 8 de color (como DXT1)
    static void Dxt(byte[] d, int o, int w, int h, bool dxt5, int[] px)
    {
        var al = new int[16]; var pal = new int[8]; var col = new int[4];
        for (int by = 0; by < h; by += 4) for (int bx = 0; bx < w; bx += 4)
        {
            for (int k = 0; k < 16; k++) al[k] = -1;
            if (dxt5)
            {
                int a0 = d[o], a1 = d[o + 1];
                ulong bits = 0; for (int i = 7; i >= 2; i--) bits = bits << 8 | d[o + i];
                pal[0] = a0; pal[1] = a1;
                for (int i = 2; i < 8; i++) pal[i] = a0 > a1 ? ((8 - i) * a0 + (i - 1) * a1) / 7 : i < 6 ? ((6 - i) * a0 + (i - 1) * a1) / 5 : i == 6 ? 0 : 255;
                for (int k = 0; k < 16; k++) al[k] = pal[(int)(bits >> 3 * k & 7)];
                o += 8;
            }
            int c0 = d[o] | d[o + 1] << 8, c1 = d[o + 2] | d[o + 3] << 8; uint idx = BitConverter.ToUInt32(d, o + 4); o += 8;
            col[0] = C565(c0); col[1] = C565(c1);
            if (c0 > c1 || dxt5) { col[2] = Mix(col[0], col[1], 2, 1); col[3] = Mix(col[0], col[1], 1, 2); }
            else { col[2] = Mix(col[0], col[1], 1, 1); col[3] = 0; }
            for (int k = 0; k < 16; k++)
            {
                int x = bx + k % 4, y = by + k / 4;
                if (x >= w || y >= h) continue;
                int c = col[idx >> 2 * k & 3];
                px[y * w + x] = al[k] < 0 ? c : c & 0xFFFFFF | al[k] << 24;
            }
        }
    }
    static int C565(int c) { int r = c >> 11 & 31, g = c >> 5 & 63, b = c & 31; return unchecked((int)0xFF000000) | (r << 3 | r >> 2) << 16 | (g << 2 | g >> 4) << 8 | b << 3 | b >> 2; }
    static int Mix(int a, int b, int wa, int wb)
    {
        int o = unchecked((int)0xFF000000);
        for (int sh = 0; sh < 24; sh += 8) o |= ((a >> sh & 255) * wa + (b >> sh & 255) * wb) / (wa + wb) << sh;
        return o;
    }

    static int[] Pixels(Bitmap b)
    {
        var px = new int[b.Width * b.Height];
        var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(d.Scan0, px, 0, px.Length); } finally { b.UnlockBits(d); }
        return px;
    }

    static Bitmap ToBitmap(int[] px, int w, int h)
    {
        var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(px, 0, d.Scan0, px.Length); } finally { b.UnlockBits(d); }
        return b;
    }
}
