/*
 * Builds the drawing operations of one pictogram on the 36-unit grid through the fluent builder B,
 * which appends stroke, fill and exclusion operations to its Ops list. Shapes become GraphicsPath
 * objects either from geometry (circles, rounded rectangles, polygons, stars, gears) or from SVG
 * path text through Svg.Parse. Each stroke records the width that was current when it was added.
 * Call order matters: W affects only later pieces, Rot transforms every path added so far, and X
 * clips only what comes after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace SelectOR
{
    // Parcial de LineIcons: las piezas con las que se compone cada pictograma.
    public static partial class LineIcons
    {
        /// <summary>
        /// Traces the corners clockwise from the top-left (180°, 270°, 0°, then 90°), each a 90°
        /// arc of diameter 2·rr. AddArc joins consecutive arcs with straight edges, and CloseFigure
        /// adds the last side. A radius of zero or less falls back to a plain rectangle.
        /// </summary>
        private static GraphicsPath RoundRect(float x, float y, float w, float h, float rr)
        {
            GraphicsPath gp = new GraphicsPath();
            if (rr <= 0f)
            {
                gp.AddRectangle(new RectangleF(x, y, w, h));
                return gp;
            }
            float dia = rr * 2f;
            gp.AddArc(x, y, dia, dia, 180f, 90f);
            gp.AddArc(x + w - dia, y, dia, dia, 270f, 90f);
            gp.AddArc(x + w - dia, y + h - dia, dia, dia, 0f, 90f);
            gp.AddArc(x, y + h - dia, dia, dia, 90f, 90f);
            gp.CloseFigure();
            return gp;
        }

        private sealed class B
        {
            public readonly List<Op> Ops = new List<Op>();
            /// <summary>
            /// Starts at the default Stroke, so pieces added before any W call use it.
            /// </summary>
            private float _w = Stroke;

            private B Add(Kind k, GraphicsPath p)
            {
                // The width is stored for fill operations too, but drawing reads it only for
                // strokes.
                Ops.Add(new Op { K = k, Path = p, W = _w });
                return this;
            }

            /// <summary>Grosor de los trazos que se añadan a partir de aquí.</summary>
            public B W(float w) { _w = w; return this; }

            public B P(string d) { return Add(Kind.Stroke, Svg.Parse(d)); }

            public B F(string d) { return Add(Kind.Fill, Svg.Parse(d)); }

            public B C(float cx, float cy, float r)
            {
                GraphicsPath gp = new GraphicsPath();
                gp.AddEllipse(cx - r, cy - r, 2f * r, 2f * r);
                return Add(Kind.Stroke, gp);
            }

            public B D(float cx, float cy, float r)
            {
                GraphicsPath gp = new GraphicsPath();
                gp.AddEllipse(cx - r, cy - r, 2f * r, 2f * r);
                return Add(Kind.Fill, gp);
            }

            public B E(float cx, float cy, float rx, float ry)
            {
                GraphicsPath gp = new GraphicsPath();
                gp.AddEllipse(cx - rx, cy - ry, 2f * rx, 2f * ry);
                return Add(Kind.Stroke, gp);
            }

            public B R(float x, float y, float w, float h, float rr = 0f)
            {
                return Add(Kind.Stroke, RoundRect(x, y, w, h, rr));
            }

            public B FR(float x, float y, float w, float h)
            {
                GraphicsPath gp = new GraphicsPath();
                gp.AddRectangle(new RectangleF(x, y, w, h));
                return Add(Kind.Fill, gp);
            }

            public B RotRect(float cx, float cy, float w, float h, float rr, float deg)
            {
                GraphicsPath gp = RoundRect(cx - w / 2f, cy - h / 2f, w, h, rr);
                using (Matrix mx = new Matrix())
                {
                    mx.RotateAt(deg, new PointF(cx, cy));
                    gp.Transform(mx);
                }
                return Add(Kind.Stroke, gp);
            }

            public B Poly(float cx, float cy, float r, int n, float rotDeg)
            {
                PointF[] pts = new PointF[n];
                for (int k = 0; k < n; k++)
                {
                    // Vertex k sits at rotDeg plus k/n of a full turn, clockwise on screen because
                    // y grows downward. For n = 6 and rotDeg = 0, the vertices are 60° apart,
                    // starting at the right.
                    double a = (rotDeg + 360d * k / n) * Math.PI / 180;
                    pts[k] = new PointF(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a));
                }
                GraphicsPath gp = new GraphicsPath();
                gp.AddPolygon(pts);
                return Add(Kind.Stroke, gp);
            }

            public B Star(float cx, float cy, float ro, float ri, int n)
            {
                PointF[] pts = new PointF[n * 2];
                for (int k = 0; k < n * 2; k++)
                {
                    // Points alternate between the outer radius (even k) and the inner radius (odd
                    // k) every 180/n degrees, starting straight up at -90°. For example, n = 5
                    // gives ten points 36° apart.
                    double a = (-90d + 180d * k / n) * Math.PI / 180;
                    float rad = k % 2 == 0 ? ro : ri;
                    pts[k] = new PointF(cx + rad * (float)Math.Cos(a), cy + rad * (float)Math.Sin(a));
                }
                GraphicsPath gp = new GraphicsPath();
                gp.AddPolygon(pts);
                return Add(Kind.Stroke, gp);
            }

            public B Gear(float cx, float cy, float ro, float ri, int n)
            {
                List<PointF> pts = new List<PointF>();
                double step = 2 * Math.PI / n;
                for (int k = 0; k < n; k++)
                {
                    double a = k * step - Math.PI / 2;
                    // Each tooth is four points around its centre angle. The base is at ±0.3 of
                    // the pitch on the inner radius and the tip at ±0.17 on the outer radius, so
                    // the gap between teeth spans the remaining 0.4 of the pitch. The first tooth
                    // points straight up.
                    foreach (var (off, rad) in new (double, float)[] { (-0.3, ri), (-0.17, ro), (0.17, ro), (0.3, ri) })
                        pts.Add(new PointF(cx + rad * (float)Math.Cos(a + off * step), cy + rad * (float)Math.Sin(a + off * step)));
                }
                GraphicsPath gp = new GraphicsPath();
                gp.AddPolygon(pts.ToArray());
                return Add(Kind.Stroke, gp);
            }

            /// <summary>Destello de cuatro puntas con lados curvos hacia dentro.</summary>
            public B Sparkle(float cx, float cy, float r)
            {
                // Formats with the invariant culture so the decimal separator is always a point,
                // which is what Svg.Parse reads.
                string f(float v) => v.ToString(CultureInfo.InvariantCulture);
                float a = r * 0.18f;
                // Four cubic curves run top, right, bottom, left and back to top. Both control
                // points of each curve sit at (cx±a, cy±a) near the centre, which bends the sides
                // inward. With r = 10, the tips are 10 units out and the controls 1.8 units from
                // the centre on each axis.
                return P($"M{f(cx)} {f(cy - r)}C{f(cx + a)} {f(cy - a)} {f(cx + a)} {f(cy - a)} {f(cx + r)} {f(cy)}C{f(cx + a)} {f(cy + a)} {f(cx + a)} {f(cy + a)} {f(cx)} {f(cy + r)}C{f(cx - a)} {f(cy + a)} {f(cx - a)} {f(cy + a)} {f(cx - r)} {f(cy)}C{f(cx - a)} {f(cy - a)} {f(cx - a)} {f(cy - a)} {f(cx)} {f(cy - r)}z");
            }

            /// <summary>Gira todo lo añadido hasta ahora alrededor del centro de la rejilla.</summary>
            public B Rot(float deg)
            {
                using (Matrix mx = new Matrix())
                {
                    // 18,18 is the middle of the 36-unit grid. Exclusion operations have no path
                    // and are left unchanged.
                    mx.RotateAt(deg, new PointF(18f, 18f));
                    foreach (Op op in Ops)
                        if (op.Path != null) op.Path.Transform(mx);
                }
                return this;
            }

            public B L(float x1, float y1, float x2, float y2)
            {
                GraphicsPath gp = new GraphicsPath();
                gp.AddLine(x1, y1, x2, y2);
                return Add(Kind.Stroke, gp);
            }

            public B PL(params float[] xy)
            {
                // Values are read as x,y pairs, so with an odd count the last value is ignored;
                // five values give two points.
                PointF[] pts = new PointF[xy.Length / 2];
                for (int k = 0; k < pts.Length; k++)
                    pts[k] = new PointF(xy[2 * k], xy[2 * k + 1]);
                GraphicsPath gp = new GraphicsPath();
                gp.AddLines(pts);
                return Add(Kind.Stroke, gp);
            }

            /// <summary>
            /// Recorta lo que se dibuje después alrededor de las <paramref name="count"/> últimas piezas,
            /// dejando un hueco de <paramref name="gap"/> unidades a su alrededor.
            /// </summary>
            public B X(float gap = 1.6f, int count = 1)
            {
                // Starts from an empty region and grows by union, so with no earlier piece the
                // exclusion clips nothing.
                Region clip = new Region(new RectangleF(0f, 0f, 0f, 0f));
                // The pen is the stroke width plus the gap on both sides. With gap 1.6 it is 5.4
                // units wide, reaching 2.7 from the centre line, which is 1.6 beyond the edge of a
                // default 2.2 stroke.
                using (Pen pen = new Pen(Color.Black, Stroke + 2f * gap) { LineJoin = LineJoin.Round })
                {
                    for (int k = Ops.Count - 1, left = count; k >= 0 && left > 0; k--)
                    {
                        // Earlier exclusions are skipped without counting, so count refers only to
                        // drawn pieces.
                        if (Ops[k].K == Kind.Exclude) continue;
                        GraphicsPath path = Ops[k].Path;
                        using (GraphicsPath wide = (GraphicsPath)path.Clone())
                        {
                            wide.Widen(pen);
                            // The path itself contributes its interior and the widened clone the
                            // band around its outline. Widen acts on the clone, so the drawn path
                            // keeps its shape.
                            clip.Union(path);
                            clip.Union(wide);
                            left--;
                        }
                    }
                }
                // Drawing applies this region with CombineMode.Exclude, so later strokes and fills
                // avoid the area while earlier pieces stay as drawn.
                Ops.Add(new Op { K = Kind.Exclude, Clip = clip });
                return this;
            }
        }
    }
}
