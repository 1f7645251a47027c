using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SelectOR;

public sealed partial class Schematic
{
	private sealed partial class RouteLayout
	{
		/// <summary>Pairs each of s0's ports with host's matching port nearest in height, for every linked key pair
		/// between the two stations.</summary>
		internal List<(PointF, PointF)> RunningPortPairs(int host, int s0)
		{
			var ba = new List<(PointF, PointF)>();
			var hp = S[host].Ports(); var sp = S[s0].Ports();
			foreach (var (mine, other) in LinkKeys(s0, host))
			{
				var hs = sp.Where(p => p.Key == mine).ToList();
				foreach (var hq in hs)
				{
					// The host port closest in height comes first; a host with no port of the
					// matching key adds no pair for this port.
					var li = hp.Where(p => p.Key == other).OrderBy(q => Math.Abs(q.At.Y - hq.At.Y)).ToList();
					if (li.Count > 0) ba.Add((li[0].At, hq.At));
				}
			}
			return ba;
		}

		/// <summary>
		/// (dx, dy) offset of s0's bounding rectangle that puts it beside host on side <paramref name="dir"/>.
		/// With matched ports, dy follows the most common row offset between them and dx keeps s0 at least
		/// one gap beyond host and beyond every matched port; otherwise the centres are aligned.
		/// </summary>
		internal (float, float) AlignOffset(int host, int s0, int dir)
		{
			var hr = S[host].Bounds; var sr = S[s0].Bounds;
			var ba = RunningPortPairs(host, s0);
			float gq = GapBetween(host, s0);
			// Default dx places s0 one gap outside host. For example, with dir > 0, hr.Right =
			// 100, gq = 20 and sr.Left = 50, dx = 70, so s0's left edge lands at 120.
			float dx = dir > 0 ? hr.Right + gq - sr.Left : hr.Left - gq - sr.Right;
			float dy;
			if (ba.Count > 0)
			{
				// the largest group of equal row offsets wins, ties go to the smallest offset
				var cl = ba.GroupBy(c => (int)Math.Round((c.Item1.Y - c.Item2.Y) / Row))
					.OrderByDescending(q => q.Count()).ThenBy(q => Math.Abs(q.Key)).First().ToList();
				var a = cl[0];
				// dy takes the exact offset of the first pair in the winning group, not the
				// rounded row count.
				dy = a.Item1.Y - a.Item2.Y;
				// at least one gap past host and past every matched port
				dx = dir > 0 ? Math.Max(dx, ba.Max(c => c.Item1.X + gq - c.Item2.X)) : Math.Min(dx, ba.Min(c => c.Item1.X - gq - c.Item2.X));
			}
			else
			{
				// With no matched ports, the two centres are put at the same height.
				dy = hr.Top + hr.Height / 2 - (sr.Top + sr.Height / 2);
			}
			return (dx, dy);
		}

		/// <summary>Does this rectangle overlap any placed station by more than half?</summary>
		internal bool OverlapsPlaced(RectangleF r) { return placed.Any(o => SelectOR.Schematic.Overlap(S[o].Bounds, r) > .5f); }

		internal void BuildBlocks()
		{
			blocks = new List<(int, RectangleF)>();
			// Only stations whose BandOf key is positive form blocks, one set of rectangles per key.
			foreach (var grp in placed.Where(o => BandOf(o) > 0).GroupBy(BandOf))
			{
				var rs = grp.Select(o => S[o].Bounds).ToList();
				// Each union can grow a rectangle enough to reach ones already checked, so the
				// scan restarts after every merge. It ends when no rectangle, widened by 400
				// across and 200 down, meets a later one.
				bool again = true;
				while (again)
				{
					again = false;
					for (int a = 0; a < rs.Count && !again; a++)
						for (int b = a + 1; b < rs.Count; b++)
							if (RectangleF.Inflate(rs[a], 400, 200).IntersectsWith(rs[b]))
							{
								rs[a] = RectangleF.Union(rs[a], rs[b]);
								rs.RemoveAt(b);
								again = true;
								break;
							}
				}
				foreach (var ru in rs) blocks.Add((grp.Key, ru));
			}
		}

		internal bool InBlock(int o) { return BandOf(o) > 0; }

		internal RectangleF BoundsOf(int o) { return S[o].Bounds; }

		/// <summary>Does rectangle <paramref name="r"/> (i's candidate position), inflated by px/py, overlap a placed
		/// station unrelated to i? Stations outside any block are then checked against every placed station;
		/// stations in a block are checked for coming near another block.</summary>
		internal bool Collides(int i, RectangleF r, float px, float py)
		{
			if (placed.Any(o => !DifferentBands(i, o) && SelectOR.Schematic.Overlap(S[o].Bounds, RectangleF.Inflate(r, px, py)) > .5f)) return true;
			int bi = BandOf(i);
			if (bi <= 0)
				return OverlapsPlaced(RectangleF.Inflate(r, px, py));
			// Blocks are built once, on the first check for a station in a block, and reused after
			// that.
			if (blocks == null) BuildBlocks();
			// Both rectangles are widened by 180/150, so two blocks count as near when their edges
			// are within 360 across or 300 down.
			return blocks.Any(q => q.Item1 != bi && RectangleF.Inflate(q.Item2, 180, 150).IntersectsWith(RectangleF.Inflate(r, 180, 150)));
		}

		/// <summary>Does the straight path from a to b enter any placed rectangle (slightly inflated) other than ex?</summary>
		internal bool PathHitsPlaced(PointF a, PointF b, int ex)
		{
			foreach (int o in placed) if (o != ex)
			{
				var re = RectangleF.Inflate(S[o].Bounds, 6, 6);
				// The path is sampled at 17 evenly spaced points, both ends included. A rectangle
				// thinner than the step between samples can be missed.
				for (int t = 0; t <= 16; t++)
				{
					var q = new PointF(a.X + (b.X - a.X) * t / 16f, a.Y + (b.Y - a.Y) * t / 16f);
					if (re.Contains(q)) return true;
				}
			}
			return false;
		}

		/// <summary>Is i not yet placed but next to a placed station?</summary>
		internal bool TouchesPlaced(int i) { return !placedSet.Contains(i) && adjL[i].Any(placedSet.Contains); }

		/// <summary>
		/// Stations in isChain weigh 0, all others 1.
		/// </summary>
		internal int ChainWeight(int j) { return isChain.Contains(j) ? 0 : 1; }

		/// <summary>Does y's port point lie on the half of y's rectangle that faces x's port point?</summary>
		internal bool FacesPort(int x, int y, int fx, int fy)
		{
			float nx = PortsMidpoint(LinkPorts(x, fx)).X, mx = PortsMidpoint(LinkPorts(y, fy)).X;
			var b = S[y].Bounds;
			return mx >= nx ? mx <= b.Left + b.Width / 2 : mx >= b.Left + b.Width / 2;
		}

		/// <summary>
		/// Candidate column lines lie 30 units outside each side of the station.
		/// </summary>
		internal IEnumerable<float> ColumnEdges(int o) { return new[] { S[o].Bounds.Left - 30f, S[o].Bounds.Right + 30f }; }

		/// <summary>Does no placed station span the given x?</summary>
		internal bool ColumnFree(float x) { return !placed.Any(o => S[o].Bounds.Left < x && S[o].Bounds.Right > x); }

		/// <summary>Are the nearest placed stations left and right of x both present and related?</summary>
		internal bool GapLinked(float x)
		{
			// -1 marks "no station on this side", and the return checks for it.
			int p = placed.Where(o => S[o].Bounds.Right <= x).OrderByDescending(o => S[o].Bounds.Right).DefaultIfEmpty(-1).First();
			int n = placed.Where(o => S[o].Bounds.Left >= x).OrderBy(o => S[o].Bounds.Left).DefaultIfEmpty(-1).First();
			return p >= 0 && n >= 0 && DifferentBands(p, n);
		}

		internal float RightOf(int o) { return S[o].Bounds.Right; }
		internal float LeftOf(int o) { return S[o].Bounds.Left; }
		internal bool CollidesInPlace(int i) { return Collides(i, S[i].Bounds, 40, 40); }
		internal string StationOf(int i) { return S[i].Station; }

		/// <summary>Stations not yet placed.</summary>
		internal bool Unplaced(int i) { return !placedSet.Contains(i); }

		internal Schematic SchematicAt(int i) { return S[i]; }

		/// <summary>Name of the station nearest the port's position. Unless the zone is a line, the station
		/// itself is left out.</summary>
		internal string NearestStation(Port p, int not)
		{
			var (x, y) = PortPoint(p);
			return stl.Where(t => Z[not].Line || t.Item1 != S[not].Station)
				.OrderBy(t => (t.Item2 - x) * (t.Item2 - x) + (t.Item3 - y) * (t.Item3 - y)).Select(t => t.Item1).FirstOrDefault();
		}

		/// <summary>Is this polyline clear of every routed segment and every bar?</summary>
		internal bool PathClear(PointF[] l)
		{
			for (int i = 1; i < l.Length; i++)
			{
				foreach (var (a, b) in segs)
					if (SegCut(l[i - 1], l[i], a, b)) return false;
				// Only the nine interior tenths are tested, so a span that just starts or ends on
				// a bar is not blocked.
				for (int s = 1; s < 10; s++)
				{
					var q = new PointF(l[i - 1].X + (l[i].X - l[i - 1].X) * s / 10, l[i - 1].Y + (l[i].Y - l[i - 1].Y) * s / 10);
					if (bars.Any(b => b.Contains(q))) return false;
				}
			}
			return true;
		}

		/// <summary>Adds a straight span to the segment grid (every cell the span crosses).</summary>
		internal void AddToGrid(PointF a, PointF b)
		{
			// The grid cells are 160 units square. A span from (100, 0) to (350, 0) is filed in
			// cells x = 0 to 2, y = 0.
			int x0 = (int)Math.Floor(Math.Min(a.X, b.X) / 160f), x1 = (int)Math.Floor(Math.Max(a.X, b.X) / 160f);
			int y0 = (int)Math.Floor(Math.Min(a.Y, b.Y) / 160f), y1 = (int)Math.Floor(Math.Max(a.Y, b.Y) / 160f);
			for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++)
			{
				if (!segGrid.TryGetValue((x, y), out var cell)) segGrid[(x, y)] = cell = new List<(PointF, PointF)>();
				cell.Add((a, b));
			}
		}

		/// <summary>Counts the crossings and overlaps of a polyline with the segments in the grid; passing through
		/// a bar counts three.</summary>
		internal int CountCrossings(PointF[] l)
		{
			int cross = 0;
			// seen is shared by all spans of the polyline, so each stored segment is counted at
			// most once per polyline.
			var seen = new HashSet<(PointF, PointF)>();
			for (int i = 1; i < l.Length; i++)
			{
				var a = l[i - 1]; var b = l[i];
				int x0 = (int)Math.Floor(Math.Min(a.X, b.X) / 160f), x1 = (int)Math.Floor(Math.Max(a.X, b.X) / 160f);
				int y0 = (int)Math.Floor(Math.Min(a.Y, b.Y) / 160f), y1 = (int)Math.Floor(Math.Max(a.Y, b.Y) / 160f);
				for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++)
				{
					if (!segGrid.TryGetValue((x, y), out var cell)) continue;
					foreach (var sg in cell)
					{
						if (seen.Contains(sg)) continue;
						if ((SegCut(a, b, sg.Item1, sg.Item2) || SegOverlap(a, b, sg.Item1, sg.Item2)) && seen.Add(sg)) cross++;
					}
				}
				for (int s = 1; s < 10; s++)
				{
					var q = new PointF(a.X + (b.X - a.X) * s / 10, a.Y + (b.Y - a.Y) * s / 10);
					// The break keeps a span's bar penalty at 3 however many samples fall in bars.
					if (bars.Any(r0 => r0.Contains(q))) { cross += 3; break; }
				}
			}
			return cross;
		}

		/// <summary>Which half of station pi's rectangle the point lies in: 1 for the right, -1 for the left.</summary>
		internal int SideOf(PointF q, int pi)
		{
			var r = S[pi].Bounds;
			// A point exactly on the midline counts as the right half.
			return q.X >= r.Left + r.Width / 2 ? 1 : -1;
		}

		/// <summary>Pairs a polyline with its crossing count.</summary>
		internal (PointF[] Waypoints, int Crossings) Score(PointF[] l) { return (l, CountCrossings(l)); }

		/// <summary>
		/// An exit is free only if no link end or added exit lies within 70 across and 15.6 down of
		/// it, and its station is not in _bandSt.
		/// </summary>
		internal bool ExitFree(Exit x) { return !linkEnds.Any(q => Math.Abs(q.X - x.At.X) < 70 && Math.Abs(q.Y - x.At.Y) < 15.6f) && !exitsAdd.Any(q => Math.Abs(q.At.X - x.At.X) < 70 && Math.Abs(q.At.Y - x.At.Y) < 15.6f) && (x.Station == null || !r._bandSt.Contains(x.Station)); }
		/// <summary>
		/// A link end within 1 unit in both directions is taken as the same point.
		/// </summary>
		internal bool ExitUnlinked(Exit x) { return !linkEnds.Any(q => Math.Abs(q.X - x.At.X) < 1 && Math.Abs(q.Y - x.At.Y) < 1); }
	}
}
