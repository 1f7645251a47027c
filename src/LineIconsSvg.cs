/*
 * Turns SVG path-data text into a GraphicsPath. Parse walks the string with a single cursor shared
 * by its local readers. It keeps the current point, the subpath start and the last control points,
 * so relative, smooth and closing commands can be resolved. Lines and cubics are added directly;
 * quadratics go through Quad as equivalent cubics, and elliptical arcs go through Arc, which
 * splits them into cubic pieces of at most 90°.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace SelectOR
{
    public static partial class LineIcons
    {
        private static class Svg
        {
            public static GraphicsPath Parse(string d)
            {
                GraphicsPath gp = new GraphicsPath();
                int i = 0, n = d.Length;

                // Spaces, tabs, line breaks and commas all count as separators.
                void Ws() { while (i < n && (d[i] == ' ' || d[i] == ',' || d[i] == '\t' || d[i] == '\r' || d[i] == '\n')) i++; }
                float Num()
                {
                    Ws(); int s = i;
                    if (i < n && (d[i] == '-' || d[i] == '+')) i++;
                    bool dot = false;
                    // Only one decimal point is accepted per number, so "0.5.5" reads as 0.5
                    // followed by .5, the compact form SVG allows.
                    while (i < n && (char.IsDigit(d[i]) || (d[i] == '.' && !dot))) { if (d[i] == '.') dot = true; i++; }
                    if (i < n && (d[i] == 'e' || d[i] == 'E'))
                    {
                        i++;
                        if (i < n && (d[i] == '-' || d[i] == '+')) i++;
                        while (i < n && char.IsDigit(d[i])) i++;
                    }
                    // Uses the invariant culture; an empty or malformed token makes float.Parse
                    // throw.
                    return float.Parse(d.Substring(s, i - s), NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                // Reads a single character, so arc flags may be packed together, as in "01".
                bool Flag() { Ws(); return d[i++] == '1'; }

                // cx1,cy1 hold the last cubic's second control point and q1x,q1y the last
                // quadratic control, for reflection in S and T.
                char cmd = ' ', prev = ' '; float x = 0, y = 0, sx = 0, sy = 0, q1x = 0, q1y = 0, cx1 = 0, cy1 = 0;
                bool started = false;
                do
                {
                    // Running out of text ends the path, so an empty string gives an empty path.
                    Ws(); if (i >= n) return gp;
                    char c = d[i];
                    if (char.IsLetter(c) && c != 'e' && c != 'E') { cmd = c; i++; }
                    else if (cmd == 'M') cmd = 'L'; else if (cmd == 'm') cmd = 'l';
                    bool rel = char.IsLower(cmd); char CMD = char.ToUpperInvariant(cmd);
                    // Relative commands offset coordinates by the current point, while absolute
                    // ones add zero.
                    float ox = rel ? x : 0, oy = rel ? y : 0;
                    switch (CMD)
                    {
                        case 'M':
                            x = ox + Num(); y = oy + Num(); gp.StartFigure(); sx = x; sy = y; started = true; break;
                        case 'L': { float px = ox + Num(), py = oy + Num(); gp.AddLine(x, y, px, py); x = px; y = py; } break;
                        case 'H': { float px = ox + Num(); gp.AddLine(x, y, px, y); x = px; } break;
                        case 'V': { float py = oy + Num(); gp.AddLine(x, y, x, py); y = py; } break;
                        case 'C':
                            { float c1x = ox + Num(), c1y = oy + Num(), c2x = ox + Num(), c2y = oy + Num(), ex2 = ox + Num(), ey2 = oy + Num(); gp.AddBezier(x, y, c1x, c1y, c2x, c2y, ex2, ey2); cx1 = c2x; cy1 = c2y; x = ex2; y = ey2; }
                            break;
                        case 'S':
                            { float rx1 = char.ToUpperInvariant(prev) is 'C' or 'S' ? 2 * x - cx1 : x, ry1 = char.ToUpperInvariant(prev) is 'C' or 'S' ? 2 * y - cy1 : y;
                              float c2x = ox + Num(), c2y = oy + Num(), ex2 = ox + Num(), ey2 = oy + Num();
                              gp.AddBezier(x, y, rx1, ry1, c2x, c2y, ex2, ey2); cx1 = c2x; cy1 = c2y; x = ex2; y = ey2; }
                            break;
                        case 'Q':
                            { float qx = ox + Num(), qy = oy + Num(), ex2 = ox + Num(), ey2 = oy + Num(); Quad(gp, x, y, qx, qy, ex2, ey2); q1x = qx; q1y = qy; x = ex2; y = ey2; }
                            break;
                        case 'T':
                            { float qx = char.ToUpperInvariant(prev) is 'Q' or 'T' ? 2 * x - q1x : x, qy = char.ToUpperInvariant(prev) is 'Q' or 'T' ? 2 * y - q1y : y;
                              float ex2 = ox + Num(), ey2 = oy + Num(); Quad(gp, x, y, qx, qy, ex2, ey2); q1x = qx; q1y = qy; x = ex2; y = ey2; }
                            break;
                        case 'A':
                            {
                                // Radii and rotation are not coordinates, so only the end point
                                // takes the relative offset.
                                float rx = Num(), ry = Num(), rot = Num(); bool fa = Flag(), fs = Flag(); float ex2 = ox + Num(), ey2 = oy + Num();
                                Arc(gp, x, y, rx, ry, rot, fa, fs, ex2, ey2); x = ex2; y = ey2;
                            }
                            break;
                        // Closing moves the current point back to the subpath start, so the
                        // relative commands that follow begin there.
                        case 'Z': gp.CloseFigure(); x = sx; y = sy; break;
                        default: throw new FormatException("Orden SVG no admitida: " + cmd);
                    }
                    prev = cmd;
                } while (started);
                throw new FormatException("El trazado debe empezar con M");
            }

            // Cúbica equivalente de una cuadrática (x0,y0 — qx,qy — x,y)
            private static void Quad(GraphicsPath gp, float x0, float y0, float qx, float qy, float x, float y)
                => gp.AddBezier(x0, y0, x0 + 2f / 3 * (qx - x0), y0 + 2f / 3 * (qy - y0), x + 2f / 3 * (qx - x), y + 2f / 3 * (qy - y), x, y);

            // Conversión de arco elíptico (endpoint → centro) en tramos de como mucho 90°
            private static void Arc(GraphicsPath gp, float x1, float y1, float rx, float ry, float rotDeg, bool fa, bool fs, float x2, float y2)
            {
                // Gives the signed angle from u to v as atan2 of their cross and dot products.
                double Ang(double ux, double uy, double vx, double vy) => Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
                // A zero radius or coinciding end points give a straight line instead of an arc.
                if (rx == 0 || ry == 0 || (x1 == x2 && y1 == y2)) { gp.AddLine(x1, y1, x2, y2); return; }
                double phi = rotDeg * Math.PI / 180, cos = Math.Cos(phi), sin = Math.Sin(phi);
                double dx = (x1 - x2) / 2, dy = (y1 - y2) / 2;
                double x1p = cos * dx + sin * dy, y1p = -sin * dx + cos * dy;
                double rxa = Math.Abs(rx), rya = Math.Abs(ry);
                double lam = x1p * x1p / (rxa * rxa) + y1p * y1p / (rya * rya);
                // Radii too small to reach both end points are scaled up by the square root of lam
                // until the ellipse just fits.
                if (lam > 1) { double k = Math.Sqrt(lam); rxa *= k; rya *= k; }
                double num = rxa * rxa * rya * rya - rxa * rxa * y1p * y1p - rya * rya * x1p * x1p;
                double den = rxa * rxa * y1p * y1p + rya * rya * x1p * x1p;
                // Of the two possible centres, the sign picks the one matching the large-arc and
                // sweep flags. Max(0, …) keeps rounding from taking the square root of a negative.
                double co = Math.Sqrt(Math.Max(0, num / den)) * (fa == fs ? -1 : 1);
                double cxp = co * rxa * y1p / rya, cyp = -co * rya * x1p / rxa;
                double cx = cos * cxp - sin * cyp + (x1 + x2) / 2, cy = sin * cxp + cos * cyp + (y1 + y2) / 2;
                PointF Pt(double a) => new PointF((float)(cx + rxa * Math.Cos(a) * cos - rya * Math.Sin(a) * sin),
                                                  (float)(cy + rxa * Math.Cos(a) * sin + rya * Math.Sin(a) * cos));
                (double dxr, double dyr) Dv(double a) => (-rxa * Math.Sin(a) * cos - rya * Math.Cos(a) * sin,
                                                          -rxa * Math.Sin(a) * sin + rya * Math.Cos(a) * cos);
                double ang1 = Ang(1, 0, (x1p - cxp) / rxa, (y1p - cyp) / rya);
                double delta = Ang((x1p - cxp) / rxa, (y1p - cyp) / rya, (-x1p - cxp) / rxa, (-y1p - cyp) / rya);
                // Forces the sweep negative when the sweep flag is off and positive when it is on,
                // so the arc travels in the requested direction.
                if (!fs && delta > 0) delta -= 2 * Math.PI; else if (fs && delta < 0) delta += 2 * Math.PI;
                // Uses one cubic per 90° or less, so a half circle gives two segments. The small
                // tolerance keeps an exact quarter turn from becoming two pieces.
                int segs = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 2) - 1e-6));
                // f turns the tangent vectors into control-point offsets; for a 90° step it is
                // 4/3·tan(π/8), about 0.552.
                double step = delta / segs, f = 4.0 / 3 * Math.Tan(step / 4);
                double a0 = ang1;
                for (int s = 0; s < segs; s++)
                {
                    double a1 = a0 + step;
                    PointF p0 = Pt(a0), p1 = Pt(a1);
                    var (t0x, t0y) = Dv(a0); var (t1x, t1y) = Dv(a1);
                    // The first and last points come from the inputs rather than being recomputed,
                    // so the arc meets the neighbouring segments exactly.
                    if (s == 0) p0 = new PointF(x1, y1); if (s == segs - 1) p1 = new PointF(x2, y2);
                    gp.AddBezier(p0,
                        new PointF((float)(p0.X + f * t0x), (float)(p0.Y + f * t0y)),
                        new PointF((float)(p1.X - f * t1x), (float)(p1.Y - f * t1y)),
                        p1);
                    a0 = a1;
                }
            }
        }
    }
}
