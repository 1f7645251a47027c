/*
 * Nested helper classes that hold the state and small predicates used while the schematic is
 * built. PartSelectors projects platforms, ports, lines and signals into keys and measures.
 * CoverContext carries the route graph, the component of each index, the uncovered points and the
 * station positions, and recursively splits point sets into chunks. EdgeContext and
 * ComponentContext pin one edge or component index against a shared CoverContext. LayoutContext
 * keeps the band limits in the schematic's U and V coordinates, per-edge caches, junction roles
 * and chains, and answers which points, nodes and edges fall inside the band and are kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SelectOR
{
    public sealed partial class Schematic
    {
        private sealed partial class PartSelectors
        {
            internal IEnumerable<Platform> PlatformsOf(Schematic p) => p.Platforms;

            /// <summary>
            /// Grows the bar only vertically, by 3 above and 3 below. For example, a 100 by 4 bar
            /// becomes 100 by 10, and its Y moves up by 3.
            /// </summary>
            internal RectangleF PlatformBounds(Platform pf) => RectangleF.Inflate(pf.Bar, 0f, 3f);

            /// <summary>
            /// Manhattan distance between the two port positions. For example, ports at (0,0) and
            /// (3,4) give 7.
            /// </summary>
            internal float PortDistance((Port, Port) t) =>
                Math.Abs(t.Item1.At.X - t.Item2.At.X) + Math.Abs(t.Item1.At.Y - t.Item2.At.Y);

            /// <summary>
            /// Same Manhattan measure as PortDistance, taken on the second and fourth members; the
            /// two ints play no part.
            /// </summary>
            internal float IndexedPortDistance((int, Port, int, Port) t) =>
                Math.Abs(t.Item2.At.X - t.Item4.At.X) + Math.Abs(t.Item2.At.Y - t.Item4.At.Y);

            internal int LineIndex((PointF[], int) t) => t.Item2;

            internal float LineLength((PointF[], int) t) => Length(t.Item1);

            /// <summary>
            /// Pairs each signal with its owning schematic so that later selectors can reach both.
            /// </summary>
            internal IEnumerable<(Schematic, Signal)> SignalsOf(Schematic p) => p.Signals.Select(q => (p, q));

            internal RoomMapGeo.Sig SigOf((Schematic, Signal) t) => t.Item2.Sig;

            internal Signal SignalOf((Schematic, Signal) t) => t.Item2;

            /// <summary>
            /// Returns the first and last points. A one-point line yields that point twice, and an
            /// empty array throws.
            /// </summary>
            internal IEnumerable<PointF> EndPoints(PointF[] l) => new[] { l[0], l[l.Length - 1] };
        }

        private sealed class CoverContext
        {
            /// <summary>
            /// Graph shared by the trial schematics and by the EdgeContext checks.
            /// </summary>
            public RouteGraph g;
            /// <summary>
            /// Component id for each index; ComponentContext compares entries against its own c.
            /// </summary>
            public int[] comp;
            public List<(double, double)> unc;
            public HashSet<int> whole;
            /// <summary>
            /// Maps an uncovered point to the pair that trial.Covers tests during Split.
            /// </summary>
            public Dictionary<(double, double), (int, double)> uncAt;
            /// <summary>
            /// Station name with its two coordinates; NearestStation compares the coordinates
            /// against a point.
            /// </summary>
            public List<(string, double, double, int)> st;
            public Func<int, (double, double)> uncAtIndex;

            internal Schematic TryBuild((string, double, double, int) t)
            {
                try
                {
                    // Any exception from Build turns into null, so a failing station is skipped
                    // rather than stopping the caller.
                    return Build(g, null, t.Item1);
                }
                catch
                {
                    return null;
                }
            }

            internal (double, double) Uncovered(int i) => unc[i];

            /// <summary>
            /// Splits a point set into chunks that are added to a.chunks. Groups that are long or
            /// poorly covered by one line are cut into equal slices along the axis, and each slice
            /// is split again.
            /// </summary>
            internal void Split(List<(double, double)> ps, int depth, ref SplitState a)
            {
                // Sets of fewer than four points add no chunk at all, so they are dropped.
                if (ps.Count < 4)
                    return;
                var axis = AlongAxis(ps, out double spread);
                double first = axis[0].Item2;
                double last = axis[axis.Count - 1].Item2;
                // One part per 3000 units of axis range, at least one. For example, a range of
                // 7000 gives ceil(2.33) = 3 parts.
                int parts = Math.Max(1, (int)Math.Ceiling((last - first) / 3000d));
                // A short group can still be too wide across the axis. It is tested with a trial
                // line only when the spread is over 500, there are at least 8 points and the
                // recursion is shallower than 4.
                if (parts == 1 && spread > 500d && ps.Count >= 8 && depth < 4)
                {
                    var trial = new Schematic
                    {
                        _g = g,
                        Station = "?",
                        _anchors = axis.Select(t => t.Item1).ToList(),
                        _line = true,
                        _skip = whole
                    };
                    // If the trial line cannot be made, every point counts as missed.
                    int missed = trial.Make(null)
                        ? ps.Count(p => uncAt.TryGetValue(p, out var h) && !trial.Covers(h.Item1, h.Item2))
                        : ps.Count;
                    // The tolerance is 5% of the points but never below 2. For example, 100 points
                    // allow 5 misses, and a sixth forces a split in two.
                    if (missed > Math.Max(2, ps.Count / 20))
                        parts = 2;
                }
                if (parts == 1)
                {
                    // The accepted chunk keeps the points in axis order.
                    a.chunks.Add(axis.Select(t => t.Item1).ToList());
                    return;
                }
                for (int i = 0; i < parts; i++)
                {
                    // Equal slices of the range. For example, with first 0, last 6000 and 2 parts,
                    // the slices are [0,3000] and [3000,6000].
                    double lo = first + (last - first) * i / parts;
                    double hi = first + (last - first) * (i + 1) / parts;
                    // A 1-unit tolerance on each side lets a point near a boundary, such as one at
                    // 3000, fall into both neighbouring slices.
                    var piece = axis.Where(t => t.Item2 >= lo - 1d && t.Item2 <= hi + 1d).Select(t => t.Item1).ToList();
                    Split(piece, depth + 1, ref a);
                }
            }

            /// <summary>
            /// Picks by squared Euclidean distance, which ranks the same as true distance. OrderBy
            /// is stable, so ties keep the earlier station. An empty list makes First throw.
            /// </summary>
            internal string NearestStation((double, double) p) =>
                st.OrderBy(t => (t.Item2 - p.Item1) * (t.Item2 - p.Item1) + (t.Item3 - p.Item2) * (t.Item3 - p.Item2))
                  .First().Item1;
        }

        private sealed class EdgeContext
        {
            public int e;
            public CoverContext outer;

            /// <summary>
            /// Fully drawn means the drawn offset range reaches within 1 unit of both ends and the
            /// edge is not listed as missing. For example, with Len 200, a range of (0.5, 199.2)
            /// passes.
            /// </summary>
            internal bool FullyDrawn(Schematic b) =>
                b.Drawn(e)
                && b._offRange.TryGetValue(e, out var range)
                && range.Item1 <= 1d
                && range.Item2 >= outer.g.Edges[e].Len - 1d
                && !b.Missing.Contains(e);
        }

        private sealed class ComponentContext
        {
            public int c;
            public CoverContext outer;

            /// <summary>
            /// True when index i lies in the component this context was made for.
            /// </summary>
            internal bool InComponent(int i) => outer.comp[i] == c;
        }

        private sealed partial class LayoutContext
        {
            public Schematic schematic;
            /// <summary>
            /// loU and hiU bound the band along U; vNear is the half-width in V for points near the
            /// line.
            /// </summary>
            public double loU;
            public double hiU;
            public double vNear;
            /// <summary>
            /// Wider V half-width, used only for track that runs parallel to the line.
            /// </summary>
            public double vPar;
            public RouteGraph g;
            /// <summary>
            /// Cache of densified points per edge, filled by Densify.
            /// </summary>
            public Dictionary<int, List<(double, double, double)>> dense;
            public ScissorsInfo sciss;
            /// <summary>
            /// Cache of junction roles per node. Null is stored too, so nodes that are not
            /// junctions are not worked out again.
            /// </summary>
            public Dictionary<int, (int, int, int, int)?> roles;
            public Dictionary<int, double> myDist;
            public List<Dictionary<int, double>> otherDist;
            public double vMaxB;
            /// <summary>
            /// Per-node tuple. Item1 and Item2 are the U and V that NodeUV returns, and NodeInView
            /// compares Item3 with Item5.
            /// </summary>
            public Dictionary<int, (double, double, double, int, double)> ns;
            /// <summary>
            /// Node to group root; nodes without an entry are their own group.
            /// </summary>
            public Dictionary<int, int> group;
            /// <summary>
            /// Per-edge points plus two end flags. KeepEdge reads the span from Item1 and the rise
            /// from Item2 of the points, and treats a set flag as a closed end.
            /// </summary>
            public Dictionary<int, (List<(double, double, double)>, bool, bool)> T;
            public Dictionary<int, int> divergeOf;
            public HashSet<int> internalEdge;
            /// <summary>
            /// Edges in the same chain share one list object, so a merge only has to repoint the
            /// entries.
            /// </summary>
            public Dictionary<int, List<int>> chainOf;
            public Dictionary<int, bool> weakC;
            public List<List<(double u, double x)>> cpts;
            public List<List<(double u, double x)>> cptsR;
            public List<List<int>> chains;
            public Dictionary<(int, int), int> rel;
            public Dictionary<(int, int), int> forced;
            public Dictionary<int, HashSet<int>> after;
            public List<double> cv;
            public List<(double, List<int>)> lvl;
            public List<double> lv;
            public int[] rowShift;
            public Dictionary<int, int> rowOf;
            public Dictionary<int, int> nrow;
            public Dictionary<(int, int), int> xrow;
            public Dictionary<int, (double, double)> groupAt;
            public Dictionary<int, List<(float, float)>> occ;
            public List<(PointF A, PointF B, int Edge)> segs;
            public Dictionary<(int, int), bool> realX;
            public RoomMapGeo geo;
            public Func<(double, string), bool> platformTestA;
            public Func<(double, string), bool> platformTestB;
            public Func<KeyValuePair<string, Dictionary<int, double>>, bool> stationTest;
            public Func<(double, string), bool> platformTestC;
            public Func<int, bool> nodeTestA;
            public Func<int, bool> nodeTestB;
            /// <summary>
            /// Filled on first use by HasMinePlatform.
            /// </summary>
            public Func<(double, string), bool> mineTest;
            public Func<int, IEnumerable<(double, double)>> edgePointsA;
            public Func<int, IEnumerable<(double, double)>> edgePointsB;
            public Func<int, double> edgeValueA;
            public Func<int, double> edgeValueB;
            public Func<(double, string), bool> platformTestD;
            public Func<int, bool> nodeTestC;
            public Func<int, IEnumerable<int>> edgeEnds;
            public Func<int, int> nodeMapA;
            public Func<int, bool> edgeTest;
            public Func<int, double> edgeValueC;
            public Func<int, double> edgeValueD;
            public Func<int, int> nodeMapB;
            public Func<int, double> edgeValueE;
            public Func<int, double> edgeValueF;
            public Func<int, int> nodeMapC;
            public Func<(double, string), bool> platformTestE;

            internal bool MinePlatformA((double, string) t) => schematic.Mine(t.Item2);

            internal bool StationPlatform((double, string) p) => p.Item2 == schematic.Station;

            internal double PointU((double, double) p) => schematic.U(p.Item1, p.Item2);

            internal double PointV((double, double) p) => schematic.V(p.Item1, p.Item2);

            /// <summary>
            /// Band test for a point, inclusive at the limits. When _sp is set, the stored
            /// _spLastLocal replaces the point's own V, so only U decides between points.
            /// </summary>
            internal bool InBand(double x, double y)
            {
                double u = schematic.U(x, y);
                double v = schematic.V(x, y);
                if (schematic._sp != null)
                    v = schematic._spLastLocal;
                return u >= loU && u <= hiU && Math.Abs(v) <= vNear;
            }

            /// <summary>
            /// Catches track lying beyond vNear but within vPar that runs nearly along U. The
            /// direction is measured over 6 units either side of the offset, clamped to the edge
            /// ends.
            /// </summary>
            internal bool ParallelInBand(int e, double off)
            {
                if (vPar <= vNear)
                    return false;
                var edge = g.Edges[e];
                var (x, y) = g.PointAt(e, off);
                double u = schematic.U(x, y);
                double v = schematic.V(x, y);
                if (u < loU || u > hiU || Math.Abs(v) > vPar)
                    return false;
                var (x0, y0) = g.PointAt(e, Math.Max(0d, off - 6d));
                var (x1, y1) = g.PointAt(e, Math.Min(edge.Len, off + 6d));
                double du = schematic.U(x1, y1) - schematic.U(x0, y0);
                double dv = schematic.V(x1, y1) - schematic.V(x0, y0);
                // Needs a U change over 1 and a slope under 0.176. For example, du 12 and dv 2
                // passes because 2 < 2.11.
                return Math.Abs(du) > 1d && Math.Abs(dv) < Math.Abs(du) * 0.176;
            }

            /// <summary>
            /// An isolated extra edge keeps all its points. Otherwise the edge must be a band edge
            /// (or no band-edge set exists), and the point must be in the band or parallel in the
            /// band at its offset q.Item3.
            /// </summary>
            internal bool KeepsPoint(int e, (double, double, double) q) =>
                (schematic._extra != null && schematic._extra.Contains(e) && IsIsolated(e))
                || ((schematic._bandEdges == null || schematic._bandEdges.Contains(e))
                    && (InBand(q.Item1, q.Item2) || ParallelInBand(e, q.Item3)));

            /// <summary>
            /// Isolated means each end is either absent (negative) or touches at most one edge.
            /// </summary>
            internal bool IsIsolated(int e)
            {
                var edge = g.Edges[e];
                return (edge.A < 0 || g.EdgesAt(edge.A).Count() <= 1)
                    && (edge.B < 0 || g.EdgesAt(edge.B).Count() <= 1);
            }

            /// <summary>
            /// Only nodes touching a band edge qualify, unless no band-edge set exists. Such a node
            /// counts when its own position is in the band or when NodeContext.EdgeInBand accepts
            /// one of its edges.
            /// </summary>
            internal bool NodeInBand(int n, double x, double y)
            {
                var node = new NodeContext();
                node.owner = this;
                node.n = n;
                if (schematic._bandEdges == null || g.EdgesAt(node.n).Any(schematic._bandEdges.Contains))
                    return InBand(x, y) || g.EdgesAt(node.n).Any(node.EdgeInBand);
                return false;
            }

            /// <summary>
            /// Takes the first incident edge: its last point if the node is not its A end, else its
            /// first point. A node with no edges gives NaN.
            /// </summary>
            internal (double, double) NodePosition(int n)
            {
                foreach (int e in g.EdgesAt(n))
                {
                    var edge = g.Edges[e];
                    if (edge.A != n)
                        return (edge.X[edge.X.Length - 1], edge.Y[edge.Y.Length - 1]);
                    return (edge.X[0], edge.Y[0]);
                }
                return (double.NaN, double.NaN);
            }

            /// <summary>
            /// Adds floor(len/20) evenly spaced points between each pair of vertices, each with an
            /// interpolated cumulative offset. For example, a 50-unit segment gets 2 extra points
            /// at 1/3 and 2/3. The result is cached per edge, and that list is returned to later
            /// callers.
            /// </summary>
            internal List<(double, double, double)> Densify(int e)
            {
                if (dense.TryGetValue(e, out var pts))
                    return pts;
                var edge = g.Edges[e];
                pts = new List<(double, double, double)>();
                for (int k = 0; k < edge.X.Length; k++)
                {
                    if (k > 0)
                    {
                        double len = edge.Cum[k] - edge.Cum[k - 1];
                        int extra = (int)(len / 20d);
                        for (int s = 1; s <= extra; s++)
                        {
                            double f = (double)s / (extra + 1);
                            pts.Add((edge.X[k - 1] + (edge.X[k] - edge.X[k - 1]) * f,
                                     edge.Y[k - 1] + (edge.Y[k] - edge.Y[k - 1]) * f,
                                     edge.Cum[k - 1] + len * f));
                        }
                    }
                    pts.Add((edge.X[k], edge.Y[k], edge.Cum[k]));
                }
                dense[e] = pts;
                return pts;
            }

            /// <summary>
            /// Decides which of two outgoing legs carries straight on from the trunk. A known
            /// scissors straight wins first. Then a turn difference of at least 3 degrees picks the
            /// smaller turn. After that, the smaller sideways offset from the trunk's extended line
            /// wins, unless the offsets differ by under 0.3.
            /// </summary>
            internal int StraightLeg(int n, int trunk, int b0, int b1)
            {
                LegContext a = default;
                a.n = n;
                a.trunk = trunk;
                if (sciss.Straight.TryGetValue(a.n, out int straight) && (straight == b0 || straight == b1))
                    return straight;
                double turn0 = TurnFromTrunk(b0, ref a);
                double turn1 = TurnFromTrunk(b1, ref a);
                if (Math.Abs(turn0 - turn1) >= 3d)
                    return turn0 <= turn1 ? b0 : b1;
                a.o = PointFromNode(a.trunk, 0d, ref a);
                var back = PointFromNode(a.trunk, 25d, ref a);
                // Direction from a point 25 units back along the trunk toward the node, so it
                // points the way the trunk continues.
                a.dx = a.o.Item1 - back.Item1;
                a.dy = a.o.Item2 - back.Item2;
                double len = Math.Sqrt(a.dx * a.dx + a.dy * a.dy);
                // A trunk with no length gives no direction, so the turn decides.
                if (len < 1e-06)
                    return turn0 <= turn1 ? b0 : b1;
                a.dx /= len;
                a.dy /= len;
                double side0 = SideOffset(b0, ref a);
                double side1 = SideOffset(b1, ref a);
                if (Math.Abs(side0 - side1) < 0.3)
                    return turn0 <= turn1 ? b0 : b1;
                return side0 <= side1 ? b0 : b1;
            }

            internal double LegAngleAt(int e, ref LegContext a) => g.LegAngle(e, g.Edges[e].A == a.n);

            /// <summary>
            /// Angle between the leg and the reversed trunk, folded into 0..180. For example, a
            /// trunk at 90 and a leg at 275 give ((275-270)%360+540)%360-180 = 5.
            /// </summary>
            internal double TurnFromTrunk(int e, ref LegContext a) =>
                Math.Abs(((LegAngleAt(e, ref a) - (LegAngleAt(a.trunk, ref a) + 180d)) % 360d + 540d) % 360d - 180d);

            internal (double, double) PointFromNode(int e, double d, ref LegContext a)
            {
                var edge = g.Edges[e];
                // Distance measured from whichever end is the node, clamped to the edge.
                return g.PointAt(e, edge.A == a.n ? Math.Min(d, edge.Len) : Math.Max(0d, edge.Len - d));
            }

            internal double SideOffset(int e, ref LegContext a)
            {
                var p = PointFromNode(e, 30d, ref a);
                // Perpendicular distance, 30 units along the leg, from the trunk line through o;
                // the direction was normalised beforehand.
                return Math.Abs((p.Item1 - a.o.Item1) * a.dy - (p.Item2 - a.o.Item2) * a.dx);
            }

            /// <summary>
            /// Roles exist only for nodes with exactly one incoming and two outgoing legs:
            /// incoming, straight, diverging, and hand, which is +1 when the diverging angle minus
            /// the straight angle normalises to zero or more, else -1.
            /// </summary>
            internal (int, int, int, int)? RolesOf(int n)
            {
                RoleContext a = default;
                a.n = n;
                if (roles.TryGetValue(a.n, out var result))
                    return result;
                result = null;
                if (g.NodeLegs(a.n, out int[] ins, out int[] outs) && ins.Length == 1 && outs.Length == 2)
                {
                    int straight = StraightLeg(a.n, ins[0], outs[0], outs[1]);
                    int diverge = straight == outs[0] ? outs[1] : outs[0];
                    int hand = NormAngle(RoleLegAngle(diverge, ref a) - RoleLegAngle(straight, ref a)) >= 0d ? 1 : -1;
                    result = (ins[0], straight, diverge, hand);
                }
                roles[a.n] = result;
                return result;
            }

            internal double RoleLegAngle(int e, ref RoleContext a) => g.LegAngle(e, g.Edges[e].A == a.n);

            internal bool InBandStation(KeyValuePair<string, Dictionary<int, double>> kv) => schematic._bandSt.Contains(kv.Key);

            internal bool OutOfBandStation(KeyValuePair<string, Dictionary<int, double>> kv) => !schematic._bandSt.Contains(kv.Key);

            internal bool OtherStation(KeyValuePair<string, Dictionary<int, double>> kv) => kv.Key != schematic.Station;

            /// <summary>
            /// A junction of at least 3 edges that touches no extra edge counts as another
            /// station's when that station is over 100 closer and no more than 500 away. For
            /// example, mine 700 and other 450 gives true. A node missing from myDist counts as
            /// infinitely far.
            /// </summary>
            internal bool CloserToOther(int n)
            {
                if (myDist == null || g.EdgesAt(n).Count() < 3)
                    return false;
                if (schematic._extra != null && g.EdgesAt(n).Any(schematic._extra.Contains))
                    return false;
                double mine = myDist.TryGetValue(n, out double m) ? m : double.MaxValue;
                double other = double.MaxValue;
                foreach (var dist in otherDist)
                {
                    if (dist.TryGetValue(n, out double o) && o < other)
                        other = o;
                }
                return other + 100d < mine && other <= 500d;
            }

            /// <summary>
            /// A blank platform name never counts as foreign.
            /// </summary>
            internal bool ForeignPlatform((double, string) t) =>
                !schematic.Mine(t.Item2) && !string.IsNullOrWhiteSpace(t.Item2);

            /// <summary>
            /// True when the drawn offset range reaches within 0.5 of the given end. A node that is
            /// neither end gives false, and an edge missing from _offRange throws.
            /// </summary>
            internal bool ReachesNode(int e, int n)
            {
                var edge = g.Edges[e];
                var range = schematic._offRange[e];
                if (n != edge.A)
                    return n == edge.B && range.Item2 >= edge.Len - 0.5;
                return range.Item1 <= 0.5;
            }

            internal bool InView(double u, double v) =>
                u >= schematic._u0 && u <= schematic._u1 && Math.Abs(v) <= vMaxB;

            /// <summary>
            /// Nodes without an ns entry are always out of view.
            /// </summary>
            internal bool NodeInView(int n) =>
                ns.TryGetValue(n, out var a) && a.Item3 <= a.Item5 && Math.Abs(a.Item2) <= vMaxB;

            internal IEnumerable<int> EndsOf(int e) => new[] { g.Edges[e].A, g.Edges[e].B };

            /// <summary>
            /// Uses the cached U and V when present, otherwise the end point of the first incident
            /// edge. A node with no edges gives (0,0), whereas NodePosition gives NaN.
            /// </summary>
            internal (double, double) NodeUV(int n)
            {
                if (ns.TryGetValue(n, out var a))
                    return (a.Item1, a.Item2);
                foreach (int e in g.EdgesAt(n))
                {
                    var edge = g.Edges[e];
                    int k = edge.A == n ? 0 : edge.X.Length - 1;
                    return (schematic.U(edge.X[k], edge.Y[k]), schematic.V(edge.X[k], edge.Y[k]));
                }
                return (0d, 0d);
            }

            internal bool IsScissors(int n) => sciss.Straight.ContainsKey(n);

            internal bool NodeOutOfView(int n) => !NodeInView(n);

            internal int GroupOf(int n)
            {
                // Negative and ungrouped node ids map to themselves.
                if (n < 0 || !group.TryGetValue(n, out int root))
                    return n;
                return root;
            }

            /// <summary>
            /// The A end must exist and be grouped, and both ends must share the same root.
            /// </summary>
            internal bool IsGroupInternal(int e) =>
                g.Edges[e].A >= 0
                && GroupOf(g.Edges[e].A) == GroupOf(g.Edges[e].B)
                && group.ContainsKey(g.Edges[e].A);

            internal double GroupLegAngle(int e, ref AngleContext a) => g.LegAngle(e, g.Edges[e].A == a.n);

            /// <summary>
            /// Tests the edge's raw polyline against every other edge in T that shares no end node
            /// with it, segment by segment, so the cost grows with the product of segment counts.
            /// </summary>
            internal bool CrossesOther(int e)
            {
                var edge = g.Edges[e];
                foreach (int c in T.Keys)
                {
                    if (c == e)
                        continue;
                    var other = g.Edges[c];
                    if (other.A >= 0 && (other.A == edge.A || other.A == edge.B))
                        continue;
                    if (other.B >= 0 && (other.B == edge.A || other.B == edge.B))
                        continue;
                    for (int i = 1; i < edge.X.Length; i++)
                    {
                        for (int j = 1; j < other.X.Length; j++)
                        {
                            if (Cut(new PointF(edge.X[i - 1], edge.Y[i - 1]), new PointF(edge.X[i], edge.Y[i]),
                                    new PointF(other.X[j - 1], other.Y[j - 1]), new PointF(other.X[j], other.Y[j]), out _))
                                return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Rules run in order. Keep if the edge carries one of the station's own platforms over
            /// more than 30 units of span, or any span over 5 in line mode. Drop a short sloped
            /// branch off a diverging leg or group. Drop a short steep edge that crosses another
            /// edge.
            /// </summary>
            internal bool KeepEdge(int e)
            {
                var pts = T[e].Item1;
                double span = pts.Max(p => p.Item1) - pts.Min(p => p.Item1);
                if (g.Edges[e].Platforms.Any(MinePlatformA) && span > 30d)
                    return true;
                if (schematic._line && span > 5d)
                    return true;
                var edge = g.Edges[e];
                // An end is open when T does not flag it, it exists and it is not a dead end.
                bool openA = !T[e].Item2 && edge.A >= 0 && !g.IsDeadEnd(edge.A);
                bool openB = !T[e].Item3 && edge.B >= 0 && !g.IsDeadEnd(edge.B);
                double rise = Math.Abs(pts[pts.Count - 1].Item2 - pts[0].Item2);
                bool branchA = edge.A >= 0 && ((divergeOf.TryGetValue(edge.A, out int divA) && divA == e) || group.ContainsKey(edge.A));
                bool branchB = edge.B >= 0 && ((divergeOf.TryGetValue(edge.B, out int divB) && divB == e) || group.ContainsKey(edge.B));
                if (openA && openB && span < 200d && (rise >= 2.5 || sciss.Diagonals.Contains(e)) && (branchA || branchB))
                    return false;
                // Steep means a rise of at least 10 and at least a quarter of the span. For
                // example, span 100 with rise 30 qualifies; own platforms and scissors edges are
                // spared.
                if (openA && openB && span < 250d && rise >= 10d && rise >= 0.25 * span
                    && !edge.Platforms.Any(MinePlatformA)
                    && !sciss.Diagonals.Contains(e)
                    && !sciss.Parallels.Contains(e)
                    && CrossesOther(e))
                    return false;
                // Tiny edges with both ends open are dropped; anything with a closed end or a span
                // over 8 stays.
                return span > 8d || !(openA && openB);
            }

            internal (double, double) USpan(int e) =>
                (T[e].Item1.Min(p => p.Item1), T[e].Item1.Max(p => p.Item1));

            /// <summary>
            /// Overlap must exceed 5 units. For example, spans [0,100] and [95,200] fail, because
            /// 95 &lt; 95 is false.
            /// </summary>
            internal bool Overlaps(int a, int b)
            {
                var (aLo, aHi) = USpan(a);
                var (bLo, bHi) = USpan(b);
                return aLo < bHi - 5d && bLo < aHi - 5d;
            }

            internal bool KeepExternal(int e) => !internalEdge.Contains(e) && KeepEdge(e);

            /// <summary>
            /// Appends b's chain to a's unless either edge has no chain, they already share one, or
            /// ChainContext.Conflicts flags a member of a's chain. Every edge from b's list then
            /// points at a's list.
            /// </summary>
            internal void MergeChains(int a, int b)
            {
                var merge = new ChainContext();
                merge.owner = this;
                if (!chainOf.TryGetValue(a, out var chain) || !chainOf.TryGetValue(b, out merge.cb) || ReferenceEquals(chain, merge.cb))
                    return;
                if (chain.Any(merge.Conflicts))
                    return;
                chain.AddRange(merge.cb);
                foreach (int e in merge.cb)
                    chainOf[e] = chain;
            }

            /// <summary>
            /// Stores MinePlatformA in mineTest the first time; if mineTest is already set, that
            /// delegate is used instead.
            /// </summary>
            internal bool HasMinePlatform(int e) => g.Edges[e].Platforms.Any(mineTest ??= MinePlatformA);
        }
    }
}
