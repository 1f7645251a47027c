using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SelectOR;

/// <summary>
/// ReShade para Open Rails: la carpeta del juego, si ya hay otro dxgi.dll allí, los preajustes del
/// perfil y una vista previa de los efectos sobre una imagen.
/// </summary>
public static class ReShadeFiles
{
    static string _orDir; static bool _orSet;
    /// <summary>La carpeta de Open Rails (la de los ajustes mientras nadie diga otra).</summary>
    public static string OrDir
    {
        get { if (!_orSet) { _orDir = AppPrefs.Load().OrDir; _orSet = true; } return _orDir; }
        set { _orDir = value; _orSet = true; }
    }

    /// <summary>¿Hay ya un dxgi.dll junto a Open Rails (o a su Program\)? Mientras no se conduce, no es nuestro.</summary>
    public static bool Foreign => !string.IsNullOrEmpty(OrDir)
        && (File.Exists(Path.Combine(OrDir, "dxgi.dll")) || File.Exists(Path.Combine(OrDir, "Program", "dxgi.dll")));

    /// <summary>Desde este valor (centésimas) del preajuste va el suavizado SMAA.</summary>
    public const int AaThreshold = 50;

    public static readonly (string, string)[] Presets =
        { ("selector", "SelectOR"), ("natural", "Natural"), ("vivo", "Vivo"), ("cine", "Cine") };

    /// <summary>Valores del preajuste en centésimas, en el orden de los deslizadores: nitidez, viveza,
    /// saturación, contraste, brillo, calidez, viñeta; [7] = suavizado. Uno desconocido da el de SelectOR.</summary>
    public static int[] Map(string key) => key switch
    {
        "natural" => new[] { 20, 5, 0, 3, 0, 0, 0, 100 },
        "vivo" => new[] { 45, 30, 12, 12, 2, 3, 15, 100 },
        "cine" => new[] { 30, 10, -10, 15, -3, 12, 45, 0 },
        _ => new[] { 35, 15, 5, 8, 0, 5, 20, 100 },
    };

    /// <summary>La imagen con los efectos de los ajustes puestos (copia nueva; la original no se toca).</summary>
    public static Bitmap Preview(Bitmap src, AppPrefs p)
    {
        int w = src.Width, h = src.Height;
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) g.DrawImage(src, 0, 0, w, h);
        var rect = new Rectangle(0, 0, w, h);
        var bd = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        var a = new byte[bd.Stride * h];
        Marshal.Copy(bd.Scan0, a, 0, a.Length);
        var o = (byte[])a.Clone();
        double sharp = p.GfxSharpness * 1.5, cx = w / 2.0, cy = h / 2.0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * bd.Stride + x * 4;
                var c = new double[3];
                for (int k = 0; k < 3; k++)
                {
                    double v = a[i + k] / 255.0;
                    if (sharp > 0 && x > 0 && y > 0 && x < w - 1 && y < h - 1)   // máscara de enfoque con los cuatro vecinos
                        v += sharp * (v - (a[i + k - 4] + a[i + k + 4] + a[i + k - bd.Stride] + a[i + k + bd.Stride]) / 1020.0);
                    c[k] = v;
                }
                // c[0] azul, c[1] verde, c[2] rojo
                c[2] += p.GfxWarmth * 0.12; c[0] -= p.GfxWarmth * 0.12;
                double l = 0.114 * c[0] + 0.587 * c[1] + 0.299 * c[2];
                double sat = Math.Max(c[0], Math.Max(c[1], c[2])) - Math.Min(c[0], Math.Min(c[1], c[2]));
                double f = (1 + p.GfxSaturation * 2) * (1 + p.GfxVibrance * 2 * (1 - Math.Min(1, sat)));
                double dx = (x - cx) / cx, dy = (y - cy) / cy, vig = 1 - p.GfxVignette * 0.6 * Math.Min(1, (dx * dx + dy * dy) / 2);
                for (int k = 0; k < 3; k++)
                {
                    double v = l + (c[k] - l) * f;
                    v = (v - 0.5) * (1 + p.GfxContrast * 2) + 0.5 + p.GfxBrightness * 0.4;
                    o[i + k] = (byte)Math.Max(0, Math.Min(255, Math.Round(v * vig * 255)));
                }
            }
        Marshal.Copy(o, 0, bd.Scan0, o.Length);
        bmp.UnlockBits(bd);
        return bmp;
    }
}
