/*
 * Geometry, lookup and graph-search helpers for laying out the schematic. LayoutContext finds
 * where an edge's polyline crosses flat tracks and scores how badly a candidate route clashes with
 * existing segments. Most of the other small classes hold a few values (a node, edge, heading,
 * position or owning context) and expose one- or two-line predicates or projections over them.
 * DrawnEndsContext reads drawn tracks through _byEdge and _offRange, and ApexContext, BendContext,
 * CrossEdgeContext and SenseContext reach it through their chain of outer references.
 * BandRouteContext.Connect fills conn by searching the route graph from every band end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace SelectOR
{
    public sealed partial class Schematic
    {
        private sealed partial class LayoutContext
        {
            /// <summary>
            /// Returns the points where edge e's polyline crosses flat tracks whose edges
            /// TracesCross relates to e, in the order those crossings occur along e. Each crossing
            /// is located on the geometry of both edges and then mapped onto the other track's
            /// drawn polyline by MapOff.
            /// </summary>
            internal List<PointF> CrossingJoinPoints(int e)
            {
                RouteGraph.Edge lead = g.Edges[e];
                List<(double mine, PointF joinPoint)> cands = new List<(double, PointF)>();
                foreach (Track t in schematic.Tracks)
                {
                    // Only flat tracks whose edges TracesCross relates to this one are tested for
                    // crossings.
                    if (!t.Flat || !TracesCross(e, t.Edge)) continue;
                    RouteGraph.Edge oe = g.Edges[t.Edge];
                    // Every segment of e is tested against every segment of the other edge, so the
                    // cost is the product of their segment counts.
                    for (int i = 1; i < lead.X.Length; i++)
                        for (int j = 1; j < oe.X.Length; j++)
                        {
                            // (r, s) is the direction of e's segment i and (u, v) is the direction
                            // of the other edge's segment j.
                            double r = lead.X[i] - lead.X[i - 1], s = lead.Y[i] - lead.Y[i - 1];

                            double u = oe.X[j] - oe.X[j - 1], v = oe.Y[j] - oe.Y[j - 1];

                            // den is the 2D cross product of the two directions. When it is near
                            // zero the segments are parallel or collinear, so overlapping
                            // collinear runs yield no join point.
                            double den = r * v - s * u;
                            if (Math.Abs(den) < 1e-9) continue;

                            // w and oo are the intersection parameters along e's segment and the
                            // other segment. Example: e runs (0,0)-(2,0) and the other runs
                            // (1,-1)-(1,1). Then r=2, s=0, u=0, v=2 and den=4, so
                            // w=(1·2-(-1)·0)/4=0.5 and oo=(0·1-2·(-1))/4=0.5, which is the
                            // midpoint of both.
                            double w = ((oe.X[j - 1] - lead.X[i - 1]) * v - (oe.Y[j - 1] - lead.Y[i - 1]) * u) / den;
                            double oo = (s * (oe.X[j - 1] - lead.X[i - 1]) - r * (oe.Y[j - 1] - lead.Y[i - 1])) / den;
                            // The bounds are inclusive, so segments that only touch at an endpoint
                            // still count as crossing.
                            if (w < 0 || w > 1 || oo < 0 || oo > 1) continue;

                            // mine and theirs interpolate the Cum values of each edge at the
                            // intersection parameter. mine is the sort key for the result, and
                            // theirs is the offset passed to MapOff.
                            double mine = lead.Cum[i - 1] + w * (lead.Cum[i] - lead.Cum[i - 1]);
                            double theirs = oe.Cum[j - 1] + oo * (oe.Cum[j] - oe.Cum[j - 1]);
                            // A crossing whose offset MapOff cannot place on the drawn track is
                            // dropped.
                            if (!schematic.MapOff(t.Edge, theirs, out PointF jp)) continue;
                            PointF[] pts = t.Pts;
                            float tot = 0f;
                            // tot is the drawn length of the other track's polyline.
                            for (int k = 1; k < pts.Length; k++) tot += Dist(pts[k - 1], pts[k]);
                            // Only tracks longer than 132 have their join points pulled to at
                            // least 44 from either end. On shorter tracks the two 44-unit margins
                            // would leave too little room, so points stay where they fall.
                            if (tot > 132f)
                            {
                                // Example: with tot=200, a join point 10 from the first point
                                // moves to 44 along the polyline. The start end is tested first.
                                if (Dist(jp, pts[0]) < 44f) jp = AlongPts(pts, 44f);
                                else if (Dist(jp, pts[pts.Length - 1]) < 44f) jp = AlongPts(pts, tot - 44f);
                            }
                            cands.Add((mine, jp));
                        }
                }
                // OrderBy is stable, so equal positions along e keep the order in which the
                // crossings were found.
                return cands.OrderBy(c => c.mine).Select(c => c.joinPoint).ToList();
            }

            /// <summary>
            /// Scores how badly a candidate polyline clashes with the existing segments. A crossing
            /// away from both ends (more than 1.5 units) costs 1, or 0.15 when TracesCross relates the two
            /// edges. Running collinear with a segment instead costs 3.
            /// </summary>
            internal double ClashPenalty(List<PointF> pts, int e)
            {
                // Crossings within 1.5 of either end of the candidate are not charged as
                // crossings; those segment pairs fall through to the collinear test. pts must hold
                // at least one point, and a single point gives a penalty of 0.
                PointF a = pts[0], b = pts[pts.Count - 1];

                double pen = 0;
                for (int i = 1; i < pts.Count; i++)
                {
                    foreach (var sg in segs)
                    {
                        // Each candidate segment is compared with every entry in segs, so the
                        // penalty accumulates once per crossing and once per collinear overlap.
                        if (Cut(pts[i - 1], pts[i], sg.A, sg.B, out PointF x) &&
                            Dist(x, a) > 1.5f && Dist(x, b) > 1.5f)
                            pen += TracesCross(e, sg.Edge) ? 0.15 : 1;
                        else if (Collinear(pts[i - 1], pts[i], sg.A, sg.B) > 4f) pen += 3;
                    }
                }
                return pen;
            }

            /// <summary>
            /// Gives 0 for keys present in rowOf and 1 otherwise, so an ascending ordering by it
            /// lists keys with a row first.
            /// </summary>
            internal int NoRowKey(int k) => rowOf.ContainsKey(k) ? 0 : 1;

            internal double NodeU(int n) => NodeUV(n).Item1;

            internal double NodeV(int n) => NodeUV(n).Item2;

            internal int NodeOrder(int n)
            {
                // Returns -1 when geo is null or the node has no entry in OrderOf.
                return geo != null && geo.OrderOf.TryGetValue(n, out int o) ? o : -1;
            }

            internal bool IsScissorsSwitch(Switch w) => sciss.Straight.ContainsKey(w.Node);

            /// <summary>
            /// Scans the edges at a and accepts either orientation. If several edges join a and b,
            /// the first one EdgesAt yields wins. Returns -1 when a and b are not adjacent.
            /// </summary>
            internal int EdgeBetween(int a, int b)
            {
                foreach (int e in g.EdgesAt(a))
                {
                    RouteGraph.Edge ge = g.Edges[e];
                    if (ge.A == a && ge.B == b || ge.B == a && ge.A == b) return e;
                }
                return -1;
            }

            internal bool IsDiagonalTrack(Track t) => sciss.Diagonals.Contains(t.Edge);
        }

        private sealed class HeadingMatchContext
        {
            public double bestA;

            /// <summary>
            /// Compares o.p against bestA with the same fixed tolerance that SameHeadingContext
            /// uses.
            /// </summary>
            internal bool MatchesBestHeading((double d, double dz, double p) o) => HeadingDiff(o.p, bestA) < 0.3839724354387525;
        }

        private sealed class BackwardGapContext
        {
            public (double d, double dz, double p) b;

            /// <summary>
            /// Returns the positive gap when po lies strictly before b.p, and -1 otherwise.
            /// Example: b.p=100 gives 60 for po=40 and -1 for po=120 or po=100. CapLimit skips
            /// negative gaps, so -1 means no limit from that position.
            /// </summary>
            internal double GapBefore(double po) => po < b.p ? b.p - po : -1;
        }

        private sealed class ForwardGapContext
        {
            public (double d, double dz, double p) b;

            /// <summary>
            /// Mirror of GapBefore: returns the positive gap when po lies strictly after b.p, and
            /// -1 otherwise.
            /// </summary>
            internal double GapAfter(double po) => po > b.p ? po - b.p : -1;
        }

        private sealed class EndDistanceContext
        {
            public (double, double, double, int, double) a;

            public (double, double, double, int, double) bb;

            public Schematic.CandidateLimitContext outer;

            /// <summary>
            /// Adds the third item of a to po, measuring from the edge's A end.
            /// </summary>
            internal double FromStart(double po) => a.Item3 + po;

            /// <summary>
            /// Measures from the B end: bb's third item plus the remaining length outer.E.Len - po.
            /// outer must be set before this is called.
            /// </summary>
            internal double FromEnd(double po) => bb.Item3 + outer.E.Len - po;
        }

        private sealed class SidedDistanceContext
        {
            public (double, double, double, int, double) a;

            public Schematic.CandidateLimitContext outer;

            /// <summary>
            /// outer.hasA chooses whether po is measured from the A end or turned into the distance
            /// from the B end.
            /// </summary>
            internal double FromChosenEnd(double po) => a.Item3 + (outer.hasA ? po : outer.E.Len - po);
        }

        private sealed class KeepSetContext
        {
            public HashSet<int> keep;

            public Schematic.LayoutContext owner;

            public Func<int, bool> notKeptTest;

            internal bool NotKept(int k) => !keep.Contains(k);
        }

        private sealed class KeptEdgeContext
        {
            public int e;

            public Schematic.KeepSetContext outer;

            /// <summary>
            /// Delegates to the owning LayoutContext through outer, testing against this context's
            /// edge e.
            /// </summary>
            internal bool Keeps((double, double, double) p) => outer.owner.KeepsPoint(e, p);
        }

        private sealed class OutsideBoxContext
        {
            public double mu;

            public double mv;

            /// <summary>
            /// Inside the box means within 40 of mu on the first coordinate and within 15 of mv on
            /// the second. Points exactly on the boundary count as inside.
            /// </summary>
            internal bool OutsideBox((double, double) p) =>
                                        Math.Abs(p.Item1 - mu) > 40 || Math.Abs(p.Item2 - mv) > 15;
        }

        private sealed class ChainOverlapContext
        {
            public List<int> cb;

            public Schematic.LayoutContext owner;

            /// <summary>
            /// False when cb is empty.
            /// </summary>
            internal bool Conflicts(int x) => cb.Any((int y) => owner.Overlaps(x, y));
        }

        private sealed class SameHeadingContext
        {
            public (double, double, double) c;

            public SameHeadingContext() { }

            internal bool SameHeading((double, double, double) o) =>
                                  Schematic.HeadingDiff(o.Item3, c.Item3) < 0.3839724354387525;
        }

        private sealed class KeptSampleContext
        {
            public int e;

            public Schematic.LayoutContext owner;

            internal bool KeepsSample((double, double, double) p) => owner.KeepsOffset(e, p.Item3);
        }

        private sealed class LevelClashContext
        {
            public int b;

            public Schematic.LayoutContext owner;

            /// <summary>
            /// Tests x against every member of chain b held by the owner.
            /// </summary>
            internal bool Clashes(int x) => owner.chains[b].Any((int y) => owner.Overlaps(x, y));
        }

        private sealed class ChainLevelContext
        {
            public int c;

            public Schematic.LayoutContext owner;

            public Func<int, bool> sharesEdgeTest;

            internal bool SharesEdge(int m) => owner.ShareEdge(m, c);

            /// <summary>
            /// True when the level's value lies below the owner's cv entry for chain c.
            /// </summary>
            internal bool LevelBelow((double, List<int>) l) => l.Item1 < owner.cv[c];
        }

        private sealed class LevelMemberContext
        {
            public int c;

            internal bool HoldsChain((double, List<int>) l) => l.Item2.Contains(c);
        }

        private sealed class OtherChainContext
        {
            public int c;

            public Schematic.LayoutContext owner;

            /// <summary>
            /// Excludes chain c itself before asking ShareEdge.
            /// </summary>
            internal bool OtherSharesEdge(int m) => m != c && owner.ShareEdge(m, c);
        }

        private sealed class GroupEdgeContext
        {
            public int n;

            public Schematic.LayoutContext owner;

            /// <summary>
            /// Selects edges that are not internal, have a row, and have at least one endpoint
            /// whose group is n.
            /// </summary>
            internal bool RowEdgeAtGroup(int e) =>
                                        !owner.internalEdge.Contains(e) && owner.rowOf.ContainsKey(e) &&
                                        (owner.GroupOf(owner.g.Edges[e].A) == n || owner.GroupOf(owner.g.Edges[e].B) == n);
        }

        private sealed class FarEndContext
        {
            public int n0;

            public Schematic.LayoutContext owner;

            internal int FarEnd(int e) => owner.OtherEnd(e, n0);
        }

        private sealed class ParallelEndContext
        {
            public int n;

            public Schematic.LayoutContext owner;

            /// <summary>
            /// Passes the offset of the edge end at node n: 0 when n is the A end, otherwise the
            /// edge length.
            /// </summary>
            internal bool ParallelAtNode(int e) => owner.ParallelInBand(e, owner.g.Edges[e].A == n ? 0.0 : owner.g.Edges[e].Len);
        }

        private sealed class FreeRowContext
        {
            public double ub;

            public double pad;

            public double ua;

            public Schematic.FarEndContext outer;

            /// <summary>
            /// A row is free when no edge assigned to it overlaps the span, counting only edges
            /// with a T entry that are neither scissors parallels nor diagonals. Overlap means the
            /// edge's first-coordinate extent meets [ua - pad, ub + pad]. Example: with ua=100,
            /// ub=200 and pad=10, an edge spanning 205..300 has minimum 205 &lt; 210 and maximum
            /// 300 &gt; 90, so it occupies the row.
            /// </summary>
            internal bool RowFree(int r) =>
                                        !outer.owner.rowOf.Any(kv => kv.Value == r && outer.owner.T.ContainsKey(kv.Key) &&
                                                                 !outer.owner.sciss.Parallels.Contains(kv.Key) &&
                                                                 !outer.owner.sciss.Diagonals.Contains(kv.Key) &&
                                                                 outer.owner.T[kv.Key].Item1.Min(p => p.Item1) < ub + pad &&
                                                                 outer.owner.T[kv.Key].Item1.Max(p => p.Item1) > ua - pad);

            internal (int row, bool paths) RowAndFree(int r) => (r, RowFree(r));
        }

        private sealed class PenalizedPathContext
        {
            public int e;

            public Schematic.LayoutContext owner;

            /// <summary>
            /// Scales ClashPenalty by 10 and adds it to the length. Example: length 250 with one
            /// unrelated crossing (1) and one collinear run (3) becomes 250 + 10·4 = 290.
            /// </summary>
            internal (List<PointF> pts, double len) WithPenalty((List<PointF> pts, double len) c) =>
                                        (c.pts, c.len + 10 * owner.ClashPenalty(c.pts, e));
        }

        private sealed class GroupKeyContext
        {
            public KeyValuePair<int, (double, double)> kv;

            internal bool InGroup(KeyValuePair<int, int> q) => q.Value == kv.Key;
        }

        private sealed class SwitchReachContext
        {
            public int n;

            public Schematic.LayoutContext owner;

            /// <summary>
            /// Same reach test as DrawnEndsContext.NodePos. The edge must be drawn, and its drawn
            /// offset range must come within 0.5 of node n's end: the start offset if n is A,
            /// otherwise the end offset against Len.
            /// </summary>
            internal bool DrawnToNode(int f) =>
                                        owner.schematic._byEdge.ContainsKey(f) && owner.schematic._offRange.TryGetValue(f, out var r) &&
                                        (owner.g.Edges[f].A == n ? r.Item1 <= .5 : r.Item2 >= owner.g.Edges[f].Len - .5);
        }

        private sealed class SwitchLookupContext
        {
            public Dictionary<int, Switch> scs;

            public Func<int, Switch> switchAtFunc;

            /// <summary>
            /// Indexes scs directly, so an absent node throws KeyNotFoundException.
            /// </summary>
            internal Switch SwitchAt(int n) => scs[n];
        }

        private sealed class RowSplitContext
        {
            public float my;

            /// <summary>
            /// Switches within 0.5 of my in Y are neither above nor below.
            /// </summary>
            internal bool IsAbove(Switch w) => w.At.Y < this.my - 0.5f;

            internal bool IsBelow(Switch w) => w.At.Y > this.my + 0.5f;
        }

        private sealed class NearPointContext
        {
            public PointF cp;

            /// <summary>
            /// Near means within 6 units.
            /// </summary>
            internal bool IsNear(PointF c) => Schematic.Dist(c, this.cp) < 6f;
        }

        private sealed class OtherNearPointContext
        {
            public PointF cp;

            internal bool IsNear(PointF c) => Schematic.Dist(c, this.cp) < 6f;
        }

        private sealed class PlatformMarkContext
        {
            public (double, uint, uint, bool) m;

            /// <summary>
            /// IsLinkedMark matches o.di against the mark's third item, while NamesMark matches
            /// pn.r against the mark's second item.
            /// </summary>
            internal bool IsLinkedMark((double d, uint di, uint other, bool bend) o) => o.di == m.Item3;

            internal bool NamesMark((double p, uint r, string c) pn) => pn.r == m.Item2;
        }

        private sealed class PlatformCentreContext
        {
            public (double, uint, uint, bool) other;

            public Schematic.PlatformMarkContext outer;

            /// <summary>
            /// Measures from the platform position to the midpoint of the two marks' first items.
            /// Example: marks at 100 and 140 give a centre of 120, so a platform at 130 scores 10.
            /// </summary>
            internal double DistanceToCentre((double p, string c) pl) => Math.Abs(pl.p - (outer.m.Item1 + other.Item1) / 2);
        }

        private sealed class SignalContext
        {
            public RoomMapGeo.Sig sg;

            public int face;

            public PointF p;

            public int se;

            public double soff;

            public int sface;

            public Schematic.LayoutContext owner;

            /// <summary>
            /// Two signals match when they share a face and lie within 8 horizontally and 2
            /// vertically of p.
            /// </summary>
            internal bool SameSignal(Schematic.Signal o) =>
                                        o.Face == face && Math.Abs(o.At.X - p.X) < 8f &&
                                        Math.Abs(o.At.Y - p.Y) < 2f;

            /// <summary>
            /// Decides which side of the track the signal post stands on. It compares the projected
            /// post position with the graph point at offset soff on edge se. side is the cross
            /// product of the heading vector (cos Hdg, sin Hdg) with the offset to the post.
            /// Example: Hdg=0 with the post 5 ahead and 2 across gives side=2 and dist≈5.39, so the
            /// result is sface.
            /// </summary>
            internal int PostSide()
            {
                if (double.IsNaN(sg.Hdg)) return 0;
                (double px, double py) = owner.g.PointAt(se, soff);
                double sx = px, sy = py;
                (double px, double py) pt = owner.g.Proj(sg.PostLat, sg.PostLon);
                double gx = pt.px, gy = pt.py;
                double dist = Math.Sqrt((gx - sx) * (gx - sx) + (gy - sy) * (gy - sy));
                double side = Math.Cos(sg.Hdg) * (gy - sy) - Math.Sin(sg.Hdg) * (gx - sx);
                // Returns 0 when the post is within 0.4 or at least 25 away, or within 0.3 of the
                // heading line. In those cases the side is not decided.
                if (dist <= .4 || dist >= 25 || Math.Abs(side) <= .3) return 0;
                return side > 0 ? sface : -sface;
            }
        }

        private sealed class ExitContext
        {
            public string nm;

            public PointF p;

            public bool right;

            /// <summary>
            /// Matches on station name, exact side flag and a Y difference under 1; X is not
            /// compared.
            /// </summary>
            internal bool SameExit(Exit x) =>
                                        x.Station == this.nm && Math.Abs((double)this.p.Y - (double)x.At.Y) < 1 &&
                                        x.Right == this.right;
        }

        private sealed class KeptPointContext
        {
            public int e;

            public Schematic.LayoutContext owner;

            /// <summary>
            /// Keeps and KeepsOther perform the same test on edge e. KeptRangeContext and
            /// KeptCandidateContext repeat this shape.
            /// </summary>
            internal bool Keeps((double, double, double) p) => owner.KeepsPoint(e, p);

            internal bool KeepsOther((double, double, double) q) => owner.KeepsPoint(e, q);
        }

        private sealed class KeptRangeContext
        {
            public int e;

            public Schematic.LayoutContext owner;

            internal bool Keeps((double, double, double) p) => owner.KeepsPoint(e, p);

            internal bool KeepsOther((double, double, double) q) => owner.KeepsPoint(e, q);
        }

        private sealed class KeptCandidateContext
        {
            public int e;

            public Schematic.LayoutContext owner;

            internal bool Keeps((double, double, double) p) => owner.KeepsPoint(e, p);

            internal bool KeepsOther((double, double, double) q) => owner.KeepsPoint(e, q);
        }

        private sealed class CandidateLimitContext
        {
            public List<double> others;

            public RouteGraph.Edge E;

            public bool hasA;

            public bool exE;

            public (double, double) exR;

            public Schematic.KeptCandidateContext outer;

            public CandidateLimitContext() { }

            /// <summary>
            /// Each other position with a non-negative gap lowers lim to half that gap, but this
            /// step never goes below 150. Example: lim 500 with gaps 600 and 200 becomes min(500,
            /// 300)=300, then min(300, max(150, 100))=150. A lim already below 150 is kept.
            /// </summary>
            internal double CapLimit(double lim, Func<double, double> dpOf)
            {
                foreach (double o in others)
                {
                    double dp = dpOf(o);
                    if (dp >= 0) lim = Math.Min(lim, Math.Max(150, dp / 2));
                }
                return lim;
            }

            /// <summary>
            /// Rejects a candidate whose pos is past p, unless exE is set and off lies within exR
            /// widened by 10 on each side. It also rejects when |pre| exceeds the owner's vMaxB.
            /// </summary>
            internal bool Accepts((double d, double pre, double pos, double p, double off) q)
            {
                if (q.pos > q.p && !(exE && q.off >= exR.Item1 - 10 && q.off <= exR.Item2 + 10)) return false;
                if (Math.Abs(q.pre) > outer.owner.vMaxB) return false;
                // With no clip table or no entry for the edge the candidate passes. Otherwise off
                // must lie within the clip range, allowing 0.01 tolerance.
                return outer.owner.schematic._clip == null || !outer.owner.schematic._clip.TryGetValue(outer.e, out var c) ||
                       q.off >= c.Item1 - .01 && q.off <= c.Item2 + .01;
            }
        }

        private sealed class DrawnEndsContext
        {
            public RouteGraph g;

            public Schematic schematic;

            /// <summary>
            /// Returns the drawn endpoint at node n from the first edge whose drawn offset range
            /// reaches n within 0.5. Undrawn edges, edges with fewer than two points and edges
            /// without an offset range are skipped. Returns null when none qualifies. For an edge
            /// with both ends at n, the A end is tried first.
            /// </summary>
            internal PointF? NodePos(int n)
            {
                foreach (int e in g.EdgesAt(n))
                {
                    if (!schematic._byEdge.TryGetValue(e, out var t) || t.Pts == null || t.Pts.Length < 2 ||
                        !schematic._offRange.TryGetValue(e, out var r)) continue;
                    RouteGraph.Edge ge = g.Edges[e];
                    if (ge.A == n && r.Item1 <= .5) return t.Pts[0];
                    if (ge.B == n && r.Item2 >= ge.Len - .5) return t.Pts[t.Pts.Length - 1];
                }
                return null;
            }

            /// <summary>
            /// Orders the track's points to start at node n. When n is not the A end a reversed new
            /// array is built; otherwise the stored array itself is returned.
            /// </summary>
            internal PointF[] PathFrom(int e, int n)
            {
                Track t = schematic._byEdge[e];
                return g.Edges[e].A != n ? Enumerable.Reverse(t.Pts).ToArray() : t.Pts;
            }

            /// <summary>
            /// Gives the horizontal sign of the direction the drawn track leaves node n. It takes
            /// the point Along returns at 10 units, or at the full length when shorter, and returns
            /// 0 for undrawn edges or an X change under 0.5.
            /// </summary>
            internal int Sense(int e, int n)
            {
                if (!schematic._byEdge.ContainsKey(e)) return 0;
                PointF[] pts = PathFrom(e, n);
                PointF q = Along(pts, Math.Min(10, Length(pts)));
                float dx = q.X - pts[0].X;
                return Math.Abs(dx) < .5f ? 0 : Math.Sign(dx);
            }

            /// <summary>
            /// Returns A whenever n is not A, including when n is neither end.
            /// </summary>
            internal int Opposite(int e, int n) { return g.Edges[e].A != n ? g.Edges[e].A : g.Edges[e].B; }

            internal PointF[] Fit(int e, int startNode, PointF[] pts) =>
                                        g.Edges[e].A != startNode ? Enumerable.Reverse(pts).ToArray() : pts;
        }

        private sealed class ApexContext
        {
            public Switch sw;

            public Schematic.DrawnEndsContext owner;

            internal bool NotLeg(int e) => e != sw.LegEdge[0] && e != sw.LegEdge[1];
        }

        private sealed class BendContext
        {
            public int t;

            public int dt;

            public Schematic.ApexContext outer;

            internal bool NotTrunk(int e) => e != t;

            /// <summary>
            /// Builds a quarter arc of 11 points from from down to row, then a straight point at
            /// farX. The arc centre sits dt·h to the side of from. At i=0 the point is from itself,
            /// and at i=10 it is (from.X + dt·h, row). Example: from (100,50), row 20 and dt=1 give
            /// h=30 and centre (130,50), and the arc ends at (130,20).
            /// </summary>
            internal PointF[] Bend(PointF from, float row, float farX)
            {
                float h = from.Y - row;
                var pts = new List<PointF>();
                PointF c = new PointF(from.X + dt * h, from.Y);

                for (int i = 0; i <= 10; i++)
                {
                    double a = -Math.PI / 2 * i / 10;
                    pts.Add(new PointF((float)(c.X - dt * h * Math.Cos(a)), c.Y + (float)(h * Math.Sin(a))));
                }
                pts.Add(new PointF(farX, row));
                return pts.ToArray();
            }
        }

        private sealed class CrossEdgeContext
        {
            public int cx;

            public Schematic.BendContext outer;

            internal bool NotCross(int e) => e != cx;
        }

        private sealed class SenseContext
        {
            public int kk;

            public Schematic.CrossEdgeContext outer;

            /// <summary>
            /// Both tests require a drawn edge. They then compare its Sense at node kk with dt from
            /// the BendContext two levels out: LeavesForward expects dt and LeavesBackward expects
            /// -dt.
            /// </summary>
            internal bool LeavesForward(int e) =>
                                        outer.outer.outer.owner.schematic._byEdge.ContainsKey(e) &&
                                        outer.outer.outer.owner.Sense(e, kk) == outer.outer.dt;

            internal bool LeavesBackward(int e) =>
                                        outer.outer.outer.owner.schematic._byEdge.ContainsKey(e) &&
                                        outer.outer.outer.owner.Sense(e, kk) == -outer.outer.dt;
        }

        private sealed class ShiftContext
        {
            public float dx;

            public float dy;

            internal PointF Shift(PointF q) => new PointF(q.X + this.dx, q.Y + this.dy);

            /// <summary>
            /// A null array gives null; otherwise every point is offset by (dx, dy) into a new
            /// array.
            /// </summary>
            internal PointF[] ShiftAll(PointF[] a) => a?.Select(this.Shift).ToArray();
        }

        private sealed partial class BandRouteContext
        {
            public List<(double x, double z)> gsp;

            public double[] gcum;

            public Dictionary<(int, int), List<int>> ggrid;

            public List<(Schematic.BandDef b, List<(double x, double z)> pts,
                         List<List<(double x, double z)>> freeChains, Schematic s, double cw, double a0)> P;

            /// <summary>
            /// Filled by Connect with tuples of band u, its end node, band v, and the node where
            /// v's end was reached.
            /// </summary>
            public HashSet<(int, int, int, int)> conn;

            public int N;

            public RouteGraph g;

            public double bestLen;

            public List<int> chain;

            public string start;

            public List<int> order;

            public Dictionary<int, int> parent;

            public List<int> placed;

            public List<System.Drawing.PointF> linkEnds;

            public Schematic r;

            public Func<int, bool> unorderedTest;

            public Func<int, float> bottomFunc;

            public Func<Exit, bool> exitTest;

            /// <summary>
            /// Returns the second component of PolyNearest for q against the spine gsp, using gcum
            /// and the ggrid index.
            /// </summary>
            internal double AlongSpine((double x, double z) q) =>
                                        Schematic.PolyNearest(this.gsp, this.gcum, this.ggrid, q.x, q.z, true, true).Item2;

            internal string BandName(int i) => this.P[i].Item1.Label.Split(' ')[0];

            /// <summary>
            /// Rebuilds conn by running a shortest-path search from every band end over edges that
            /// no band draws. Each unordered band pair is recorded from its lower index, once per
            /// pair of end nodes that reach each other.
            /// </summary>
            internal void Connect()
            {
                conn.Clear();
                // Which band ends sit on which graph node.
                HashSet<int> road = new HashSet<int>(P.SelectMany(q => q.Item4._byEdge.Keys));
                // ends[v] holds the graph nodes where band v has an end; nodeNS then inverts this
                // into node to list of bands.
                var ends = P.Select(q => new HashSet<int>(Ends(q.Item4).Keys)).ToList();
                var nodeNS = new Dictionary<int, List<int>>();
                for (int v = 0; v < N; v++) foreach (int n in ends[v])
                    {
                        if (!nodeNS.TryGetValue(n, out var l1)) nodeNS[n] = l1 = new List<int>();
                        l1.Add(v);
                    }
                for (int u = 0; u < N; u++) foreach (int n0 in ends[u])
                    {
                        // Search from each end on its own, never past 3 km.
                        var d = new Dictionary<int, double> { [n0] = 0 };
                        var pq = new PriorityQueue<int, double>(); pq.Enqueue(n0, 0);
                        while (pq.TryDequeue(out int n, out double dn))
                        {
                            // The queue may hold stale entries for nodes later reached more
                            // cheaply, and those are skipped.
                            if (dn > d[n] + 1e-9) continue;
                            // Requiring v > u skips the searching band itself and avoids recording
                            // the same pair twice.
                            if (nodeNS.TryGetValue(n, out var cs)) foreach (int v in cs) if (v > u) conn.Add((u, n0, v, n));
                            if (n != n0 && nodeNS.ContainsKey(n)) continue; // connects here; do not walk past
                            foreach (int e in g.EdgesAt(n))
                            {
                                // Edges drawn by any band are not walked, so connections run only
                                // through undrawn track.
                                if (road.Contains(e)) continue;
                                var ge = g.Edges[e]; int o = ge.A == n ? ge.B : ge.A;
                                // A far end with a negative id is not followed.
                                if (o < 0) continue;
                                double nd = dn + ge.Len;
                                if (nd > 3000) continue;
                                if (!d.TryGetValue(o, out double old) || nd < old) { d[o] = nd; pq.Enqueue(o, nd); }
                            }
                        }
                    }
            }
        }
    }
}
