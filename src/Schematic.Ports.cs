using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SelectOR
{
    // A station schematic: the tracks near a chosen location, drawn as
    // labelled diagrams.
    public sealed partial class Schematic
    {
        public Schematic Part(string label) { var p = _parts; return p == null ? null : p.FirstOrDefault(x => x.Station == label); }

        // The bounds of the part a point lies in (with a small margin); falls
        // back to the whole layout outside any part.
        public RectangleF PartBounds(PointF q) { var p = _parts; RectangleF? b = p == null ? (RectangleF?)null : p.FirstOrDefault(k => RectangleF.Inflate(k.Bounds, 2, 2).Contains(q))?.Bounds; return b.HasValue ? b.Value : Bounds; }

        // Overlap height of two bounding rects (0 if they don't overlap horizontally).
        private static float Overlap(RectangleF a, RectangleF b) { float ox = System.Math.Max(0, System.Math.Min(a.Right, b.Right) - System.Math.Max(a.Left, b.Left)); return !(ox > 0) ? 0 : System.Math.Max(0, System.Math.Min(a.Bottom, b.Bottom) - System.Math.Max(a.Top, b.Top)); }

        // Output polyline for one schematic link: a straight segment if the
        // endpoints are already level (within half a pixel), otherwise
        // horizontal -> short elbow -> horizontal.
        private static PointF[] LinkPts(PointF a, PointF b)
        {
            if (System.Math.Abs(a.Y - b.Y) < 0.5f) return new[] { a, b };
            float sign = b.X >= a.X ? 1 : -1;       // elbow direction
            float dx = System.Math.Abs(b.X - a.X);
            // The elbow is capped at 14 but shrinks for close endpoints; e.g. dx 20 gives an elbow
            // of 5, so the two elbows never cross.
            float elbow = System.Math.Min(14f, dx / 4f);
            return new[] { a, new PointF(a.X + sign * elbow, a.Y), new PointF(b.X - sign * elbow, b.Y), b };
        }

        // Port dots where a route line strikes a part: one per track end that
        // is not a layout exit -- either a cut inside an off-range edge, or a
        // junction end.
        private List<Schematic.Port> Ports()
        {
            var ports = new List<Schematic.Port>();
            foreach (var tr in Tracks)
            {
                // Tracks with no edge or fewer than two points have no ends to place a port on.
                if (tr.Pts == null || tr.Pts.Length < 2 || tr.Edge < 0) continue;
                var ed = _g.Edges[tr.Edge];
                _offRange.TryGetValue(tr.Edge, out var off);
                // TryGetValue leaves off at its default when absent, so hasOff guards every use of
                // off below.
                bool hasOff = _offRange.ContainsKey(tr.Edge);
                for (int s = 0; s < 2; s++)
                {
                    if (tr.EndKind[s] == 'e') continue;             // layout exit: no port
                    var at = s == 0 ? tr.Pts[0] : tr.Pts[tr.Pts.Length - 1];
                    // A cut counts only when it lies more than half a unit inside the edge; e.g.
                    // with Len 100, a start offset of 0.4 or an end offset of 99.6 is treated as
                    // the real end, not a cut.
                    bool series = hasOff && (s == 0 ? off.Item1 > 0.5 : off.Item2 < ed.Len - 0.5);
                    int ownEnd = s == 0 ? ed.A : ed.B;
                    if (series)                 // a cut inside the edge
                        ports.Add(new Port { Key = $"e{tr.Edge}:{s}", Node = ownEnd,
                            D0 = s == 0 ? off.Item1 : ed.Len - off.Item2, At = at, Edge = tr.Edge, Side = s,
                            Off = s == 0 ? off.Item1 : off.Item2 });
                    else                        // a real junction end
                    {
                        int n = tr.EndNode[s];
                        // Only ends that reach this edge's own node or are marked 'g' or 'j' get a
                        // port; any other end kind yields none.
                        if (n >= 0 && (n == ownEnd || tr.EndKind[s] == 'g' || tr.EndKind[s] == 'j'))
                            ports.Add(new Port { Key = $"n{n}", Node = n, D0 = 0, At = at });
                    }
                }
            }
            return ports;
        }
    }
}
