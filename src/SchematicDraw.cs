using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SelectOR
{
    /// <summary>
    /// Renders a <see cref="Schematic"/>.
    /// </summary>
    public static partial class SchematicDraw
	{
		public static Action<string> Prof;

		public static Color RouteColor
		{
			get
			{
				return RouteCol;
			}
		}
		
		/// <summary>
		/// A track node → the number on the board, or 0 if it has none.
		/// </summary>
		public static int SwitchNumber(Schematic s, int node)
		{
			// Numbers are worked out once per sheet and cached, so later calls are lookups.
			if (!_swNum.GetValue(s, sheet => numbers(sheet)).TryGetValue(node, out int n))
			{
				return 0;
			}

			return n;
		}

		/// <summary>
		/// Scissor group number, counted from 1 in order of the group centre (X, then Y).
		/// </summary>
		public static int ScissorNumber(Schematic s, Schematic.ScissorGroup grp)
		{
			// The sort is rebuilt on every call, so each scissor label costs a full ordering. A
			// group that is not in the list gives 0, because IndexOf returns -1.
			return s.ScissorGroups.OrderBy(q => q.Center.X)
							.ThenBy(q => q.Center.Y)
							.ToList()
							.IndexOf(grp) + 1;
		}
		

		/// <summary>
		/// The label for a node: scissors → T1a…, the rest → the number on the board.
		/// </summary>
		public static string SwitchLabel(Schematic s, int node)
		{
			Schematic.ScissorGroup tg = s.ScissorGroups.FirstOrDefault(q => q.Nodes.Contains(node));

			if (tg != null)
			{
				// Scissor nodes take the T label even when they also have a board number; the
				// letter follows the node's index in the group, so the first node gets 'a'.
				return "T" + ScissorNumber(s, tg) + (char)('a' + Array.IndexOf(tg.Nodes, node));
			}

			int n = SwitchNumber(s, node);

			// A node with no board number (0) shows its raw node id.
			if (n <= 0)
			{
				return node.ToString();
			}

			Schematic.SlipGroup sg = s.SlipGroups.FirstOrDefault(q => q.Nodes.Contains(node));
			
			if (sg != null && sg.Nodes.Length >= 2)
			{
				return n + ((char)('a' + Array.IndexOf(sg.Nodes, node))).ToString();
			}

			return n.ToString();
		}

		/// <summary>
		/// Origin, zoom, cursor, radius → all the switches with their label under the radius (or on the scissors structure).
		/// </summary>
		public static List<(int node, int order, string label)> SwitchesAt(
				Schematic s, PointF origin, float zoom, Point p, float r)
		{
			float D(PointF a)
			{
				float x = origin.X + a.X * zoom - p.X, y = origin.Y + a.Y * zoom - p.Y;
				return (float)Math.Sqrt(x * x + y * y);
			}

			List<(int node, int order, string label, float d)> got = new List<(int, int, string, float)>();
			if (s == null)
			{
				return new List<(int, int, string)>();
			}

			foreach (Schematic.Switch sw in s.Switches)
			{
				float d = D(sw.At);

				if (d < r)
				{
					got.Add((sw.Node, sw.Order, SwitchLabel(s, sw.Node), d));
				}
			}
			foreach (Schematic.SlipGroup g in s.SlipGroups)
			{
				float d = D(g.At);

				if (d < r)
				{
					for (int k = 0; k < g.Nodes.Length; k++)
					{
						got.Add((g.Nodes[k], g.Orders[k], SwitchLabel(s, g.Nodes[k]), d));
					}
				}
			}

			foreach (Schematic.ScissorGroup tg in s.ScissorGroups)
			{
				// The box is padded by 6 pixels on each side, so a pointer just outside the drawn
				// structure still hits it.
				if (RectangleF.Inflate(ScissorBox(tg, origin, zoom), 6, 6).Contains(p))
				{
					// Entries for this group found by radius are dropped first, so each scissor
					// node shows only once and sorts to the front with distance 0.
					got.RemoveAll(q => tg.Nodes.Contains(q.node));

					// This assumes every scissor group holds at least four nodes and four orders.
					for (int i = 0; i < 4; i++)
					{
						got.Add((tg.Nodes[i], tg.Orders[i], SwitchLabel(s, tg.Nodes[i]), 0));
					}
				}
			}

			// Equal distances fall back to label order, which keeps the list stable for slip
			// members that share one centre.
			return got.OrderBy(q => q.d).ThenBy(q => q.label).Select(q => (q.node, q.order, q.label)).ToList();
		}

		/// <summary>
		/// The numbers drawn for a sheet, paired with their boxes. Empty if there are none.
		/// </summary>
		/// <param name="s">The sheet</param>
		/// <returns>The drawn numbers</returns>
		public static List<(string num, RectangleF box)> NumbersDrawn(Schematic s)
		{
			if (s == null || !_numDrawn.TryGetValue(s, out List<(string num, RectangleF box)> n))
			{
				return new List<(string num, RectangleF box)>();
			}
			return n;
		}

		/// <summary>
		/// The signal whose box, padded by <paramref name="slack"/>, holds the point and whose
		/// centre is nearest to it; null if there is none.
		/// </summary>
		public static Schematic.Signal SignalAt(Schematic s, Point p, float slack = 4)
		{
			if (s == null || !_sigBoxes.TryGetValue(s, out List<(Schematic.Signal sig, RectangleF box)> bb))
			{
				return null;
			}

			Schematic.Signal best = null;
			float bestD = float.MaxValue;

			foreach ((Schematic.Signal sig, RectangleF box) in bb)
			{
				RectangleF q = RectangleF.Inflate(box, slack, slack);

				if (q.Contains(p))
				{
					float cx = q.X + q.Width / 2, cy = q.Y + q.Height / 2;
					// Squared distance is enough here, because it is only compared.
					float d = (cx - p.X) * (cx - p.X) + (cy - p.Y) * (cy - p.Y);

					if (d < bestD)
					{
						bestD = d;
						best = sig;
					}
				}
			}

			return best;
		}
	}
}
