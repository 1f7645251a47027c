using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SelectOR
{
    /// <summary>
    /// Pictogramas en trazo de creación propia sobre una rejilla común de 36×36 (estilo línea,
    /// grosor 2,2 unidades de rejilla, extremos y uniones redondeados). SelectOR sustituye con ellos
    /// algunos emojis fijos de sus textos; lo que no existe aquí sigue siendo texto normal.
    /// Se dibuja con System.Drawing.Graphics sobre las superficies del menú.
    /// </summary>
    public static partial class LineIcons
    {
        private const float Grid = 36f;                // tamaño lógico del dibujo, en unidades de rejilla
        private const float Stroke = 2.2f;             // grosor del trazo, en unidades de rejilla

        private static string Norm(string s)
        {
            // El emoji puede llegar con o sin selector de representación. Retirarlo de los dos lados
            // evita que no coincidan sin razón.
            if (string.IsNullOrEmpty(s)) return "";
            return s.IndexOf('\uFE0F') < 0 && s.IndexOf('\uFE0E') < 0 ? s.Trim()
                : s.Replace("\uFE0F", "").Replace("\uFE0E", "").Trim();
        }

        /// <summary>True si hay un pictograma propio para ese emoji.</summary>
        public static bool Has(string emoji) { return Map.ContainsKey(Norm(emoji)); }

        /// <summary>Color con el que se dibujaría el pictograma.</summary>
        public static Color ColorOf(string emoji)
        {
            Icon ic;
            return Map.TryGetValue(Norm(emoji), out ic) ? ic.Color : Gry;
        }

        /// <summary>
        /// Dibuja el pictograma de <paramref name="emoji"/> dentro de <paramref name="r"/>, centrado y
        /// escalado al cuadrado mayor que cabe. No hace nada si no hay pictograma propio o el área no se ve.
        /// </summary>
        public static void Draw(Graphics g, string emoji, RectangleF r, Color? tint = null)
        {
            if (g == null || r.Width <= 0f || r.Height <= 0f) return;
            Icon icon;
            if (!Map.TryGetValue(Norm(emoji), out icon)) return;

            float s = Math.Min(r.Width, r.Height) / Grid;
            Color tc = tint ?? icon.Color;

            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.TranslateTransform(r.X + (r.Width - Grid * s) / 2f, r.Y + (r.Height - Grid * s) / 2f);
                g.ScaleTransform(s, s);

                // Grosor mínimo en pantalla, para que los trazos finos no desaparezcan a tamaños pequeños.
                float minWidth = 1.1f / s;

                using (Pen pen = new Pen(tc, Stroke) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                using (SolidBrush brush = new SolidBrush(tc))
                {
                    lock (icon)
                    {
                        foreach (Op op in icon.Ops)
                        {
                            switch (op.K)
                            {
                                case Kind.Stroke:
                                    pen.Width = Math.Max(op.W, minWidth);
                                    g.DrawPath(pen, op.Path);
                                    break;
                                case Kind.Fill:
                                    g.FillPath(brush, op.Path);
                                    break;
                                case Kind.Exclude:
                                    g.SetClip(op.Clip, CombineMode.Exclude);
                                    break;
                            }
                        }
                    }
                }
            }
            finally
            {
                g.Restore(state);
            }
        }

        // Paleta por significado: verde = bien, ámbar = aviso, rojo = error/parada.
        private static readonly Color Gre = Color.FromArgb(102, 197, 106);
        private static readonly Color Blu = Color.FromArgb(120, 144, 226);
        private static readonly Color Gol = Color.FromArgb(240, 196, 90);
        private static readonly Color Amb = Color.FromArgb(255, 184, 77);
        private static readonly Color Red = Color.FromArgb(239, 83, 80);
        private static readonly Color Tea = Color.FromArgb(77, 182, 172);
        private static readonly Color Gry = Color.FromArgb(200, 205, 211);
        private static readonly Color Pur = Color.FromArgb(179, 157, 219);
        private static readonly Color Brz = Color.FromArgb(208, 138, 80);

        // Debe ir detrás de los colores: Build() los usa.
        private static readonly Dictionary<string, Icon> Map = Build();

        private sealed class Op
        {
            public Kind K;
            public GraphicsPath Path;          // Stroke y Fill
            public float W;                    // anchura de trazo (unidades de rejilla)
            public Region Clip;                // Exclude
        }

        private sealed class Icon
        {
            public List<Op> Ops;
            public Color Color;
        }

        private enum Kind
        {
            Stroke = 0,
            Fill = 1,
            Exclude = 2,
        }
    }
}
