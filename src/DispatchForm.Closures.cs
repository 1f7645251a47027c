/*
 * Holds the state that lambdas and menu handlers of the dispatch view share, one small class per
 * use. The uses are tracing a train onto the schematic, matching stations to zones by band,
 * waiting for a pilot reply, hit-testing clicks on signals and switches, building signal, switch,
 * scissor, chief and block menus, and drawing tunnels. Each holder's fields (usually the owning
 * form plus a click point, radius, menu or live state) must be set before its methods are handed
 * out as predicates, selectors or event handlers. Hit-test holders pair an ownership filter, a
 * distance projection and a radius test. Menu handlers forward to form._pilot, Throw or ChiefSet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelectOR
{
    public sealed partial class DispatchForm : Form
    {
        private sealed partial class TrainTraceContext
        {
            /// <summary>
            /// Records that element is occupied near offset off, each sample covering 2 units on
            /// either side. Only the element's last span is checked for merging, so nearby
            /// consecutive samples grow one span instead of piling up many. Example: last span
            /// (10,20), off 30 lies within 20+12, so the span becomes (10,32); a later off 40 is
            /// past 44? no, 40 &lt;= 44, so it becomes (10,42), while off 60 adds (58,62).
            /// </summary>
            internal void MarkOccupied(int element, double off)
            {
                // The span list is created on the first mark of an element and stored in
                // live.Occupied, so later calls append to the same list.
                if (!live.Occupied.TryGetValue(element, out List<(double, double)> spans))
                {
                    live.Occupied[element] = spans = new List<(double, double)>();
                }
                if (spans.Count > 0)
                {
                    (double, double) last = spans[spans.Count - 1];
                    // The 12-unit tolerance on both ends bridges gaps between samples; a point
                    // near an earlier, non-last span still starts a new span.
                    if (off >= last.Item1 - 12 && off <= last.Item2 + 12)
                    {
                        // Widening keeps the old bounds and only extends them, so a span never
                        // shrinks when a sample falls inside it.
                        spans[spans.Count - 1] = (Math.Min(last.Item1, off - 2), Math.Max(last.Item2, off + 2));
                        return;
                    }
                }
                spans.Add((off - 2, off + 2));
            }

            /// <summary>
            /// Feeds one (along, offset) sample into two independent lookups: Map gives the screen
            /// point added to the train body, Locate gives the schematic element and position
            /// marked as occupied. A failed lookup only skips its own step, so a sample can be
            /// drawn without being marked or the reverse.
            /// </summary>
            internal void AddTracePoint(double along, double offset, ref TrainTrace trace)
            {
                if (s.Map(along, offset, out PointF point))
                {
                    trace.body.Add(point);
                }
                if (s.Locate(along, offset, out int element, out double at))
                {
                    MarkOccupied(element, at);
                }
            }
        }

        /// <summary>
        /// Carries the station names and their center coordinates used when pairing zones with
        /// stations; band comparison goes through the owning form.
        /// </summary>
        private sealed class StationBandContext
        {
            public DispatchForm form;

            public HashSet<string> stations;

            public Dictionary<string, (double, double)> centers;

            public StationBandContext()
            {
            }

            /// <summary>
            /// With bands switched off every pair matches; otherwise both names must give the same
            /// BandOfZone value.
            /// </summary>
            internal bool SameBand(string a, string b)
            {
                return !form.BandsOn || form.BandOfZone(a) == form.BandOfZone(b);
            }
        }

        /// <summary>
        /// Binds one zone z to the shared band data, so its predicates can be passed directly to
        /// LINQ over station names.
        /// </summary>
        private sealed class ZoneStationContext
        {
            public Schematic.Zone z;

            public StationBandContext bands;

            public ZoneStationContext()
            {
            }

            internal bool IsStationInBand(string x)
            {
                return bands.stations.Contains(x) && bands.SameBand(x, z.Name);
            }

            /// <summary>
            /// DistanceSquared indexes centers without checking, so names should pass this test
            /// before being ranked.
            /// </summary>
            internal bool HasCenterInBand(string x)
            {
                return bands.SameBand(x, z.Name) && bands.centers.ContainsKey(x);
            }
        }

        private sealed class NearestStationContext
        {
            public double mx;

            public double my;

            public ZoneStationContext zone;

            public NearestStationContext()
            {
            }

            /// <summary>
            /// Returns the squared distance from (mx,my) to the station center, which ranks
            /// candidates the same as the true distance without a square root. Example: center
            /// (3,4), point (0,0) gives 9+16 = 25. A name missing from centers makes the dictionary
            /// indexer throw.
            /// </summary>
            internal double DistanceSquared(string x)
            {
                return (zone.bands.centers[x].Item1 - mx) * (zone.bands.centers[x].Item1 - mx) + (zone.bands.centers[x].Item2 - my) * (zone.bands.centers[x].Item2 - my);
            }
        }

        /// <summary>
        /// Turns a tagged reply callback into an awaitable result: only replies whose tag equals
        /// what complete tcs, others pass by. TrySetResult makes a second matching reply a no-op
        /// instead of an exception.
        /// </summary>
        private sealed class ReplyWaiter
        {
            public string what;

            public TaskCompletionSource<(bool, string)> tcs;

            public ReplyWaiter()
            {
            }

            internal void OnReply(string w, bool ok, string text)
            {
                if (w == what)
                {
                    tcs.TrySetResult((ok, text));
                }
            }
        }

        private sealed class ZoneMatch
        {
            public string z;

            public ZoneMatch()
            {
            }

            /// <summary>
            /// Exact string equality against z, as used to pick one zone entry from a list.
            /// </summary>
            internal bool IsZone(SwitchPilot.JefeZone q)
            {
                return q.Zone == z;
            }
        }

        /// <summary>
        /// State for the context menu of one signal sg and, when present, its itinerary it;
        /// itinerary handlers address the pilot by it.Origin.
        /// </summary>
        private sealed class SignalMenuContext
        {
            public DispatchForm form;

            public RoomMapGeo.Sig sg;

            public SwitchPilot.Itin it;

            public ContextMenuStrip m;

            public SignalMenuContext()
            {
            }

            internal void OnPickRoute(object o, EventArgs e)
            {
                form.StartPick(sg);
            }

            internal void OnItinFirst(object o, EventArgs e)
            {
                form._pilot.ItinFirst(it.Origin);
            }

            internal void OnItinDelete(object o, EventArgs e)
            {
                form._pilot.ItinDel(it.Origin);
            }

            internal void OnItinCancel(object o, EventArgs e)
            {
                form._pilot.ItinDel(it.Origin);
            }

            /// <summary>
            /// On click the item sends aspect pick for sg.Obj to JefeSignal, stamps the signal in
            /// _flash with the current time and sets the refresh timer to 250 ms. Passing
            /// Color.Empty keeps the menu's default text color.
            /// </summary>
            internal void AddAspectItem(string text, int pick, Color col)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(text, null, delegate
                {
                    form._pilot.JefeSignal(sg.Obj, pick);
                    form._flash[sg.Obj] = DateTime.Now;
                    form._timer.Interval = 250;
                });
                if (col != Color.Empty)
                {
                    item.ForeColor = col;
                }
                m.Items.Add(item);
            }
        }

        /// <summary>
        /// Finds the caller's own signal nearest to click point p within radius R. Board signals
        /// are projected with form.Bp, schematic signals with ToScreen, and both distances are in
        /// screen pixels.
        /// </summary>
        private sealed class SignalHitContext
        {
            public DispatchForm form;

            public Point p;

            public float R;

            /// <summary>
            /// Signals whose Obj is below zero are excluded before MySig is consulted.
            /// </summary>
            internal bool IsMyBoardSignal(RouteBoard.Sg q)
            {
                return q.S.Obj >= 0 && form.MySig(q.S.Obj);
            }

            internal (RouteBoard.Sg, float) BoardSignalDistance(RouteBoard.Sg q)
            {
                return (q, DispatchForm.PointDistance(form.Bp(q.At), p));
            }

            /// <summary>
            /// The test is strict, so a signal exactly R away does not count as hit.
            /// </summary>
            internal bool IsBoardSignalNear((RouteBoard.Sg, float) x)
            {
                return x.Item2 < R;
            }

            /// <summary>
            /// Converts schematic coordinates to screen pixels by scaling with _zoom and then
            /// shifting by _origin. Example: zoom 2, origin (100,50), point (10,5) gives (120,60).
            /// </summary>
            internal PointF ToScreen(PointF a)
            {
                return new PointF(form._origin.X + a.X * form._zoom, form._origin.Y + a.Y * form._zoom);
            }

            /// <summary>
            /// Schematic signals may carry no Sig at all, so the null check must come before
            /// reading Obj.
            /// </summary>
            internal bool IsMySchematicSignal(Schematic.Signal q)
            {
                return q.Sig != null && q.Sig.Obj >= 0 && form.MySig(q.Sig.Obj);
            }

            internal (Schematic.Signal, float) SchematicSignalDistance(Schematic.Signal q)
            {
                return (q, DispatchForm.PointDistance(ToScreen(q.At), p));
            }

            internal bool IsSchematicSignalNear((Schematic.Signal, float) x)
            {
                return x.Item2 < R;
            }
        }

        /// <summary>
        /// State for the chief menu; h0 is the header that OnToggleHeader passes to HeaderToggle.
        /// </summary>
        private sealed class ChiefMenuContext
        {
            public DispatchForm form;

            public SchematicHeader h0;

            public ChiefMenuContext()
            {
            }

            /// <summary>
            /// Prompts for a user ID, stops on cancel or blank input, rejects values that fail
            /// LooksLikeId, then awaits ChiefSet(key, true). The error text is shown if present;
            /// otherwise a confirmation names the user, falling back to the typed key when no name
            /// comes back.
            /// </summary>
            internal async void OnAddChief(object s, EventArgs e)
            {
                using TextPromptDialog d = new TextPromptDialog(Tr("Jefe de circulación"), Tr("ID de usuario del maquinista (lo copia con «ID ⧉» en su barra de Empresas; también está en Usuarios):"), "", "", Tr("Apuntar"), "🚦");
                if (d.ShowDialog(form) != DialogResult.OK || d.Value.Trim().Length == 0)
                {
                    return;
                }
                string key = d.Value.Trim();
                // A typed name instead of an ID stops here, before any request is made.
                if (!DispatchForm.LooksLikeId(key))
                {
                    ThemedBox.Show(form, Tr("Eso no es un ID de usuario: pega el ID (entero o sus primeros 8 caracteres), no el nombre."), Tr("Jefes de circulación"));
                    return;
                }
                var result = await form.ChiefSet(key, true);
                string name = result.Item1;
                string err = result.Item2;
                ThemedBox.Show(form, err ?? string.Format(Tr("{0} ya puede tomar el mando desde el puesto de mando."), name ?? key), Tr("Jefes de circulación"));
            }

            internal bool IsNotMe(string n)
            {
                return n != form.Me;
            }

            internal async void OnToggleHeader(object s, EventArgs e)
            {
                await form.HeaderToggle(h0, true);
            }
        }

        /// <summary>
        /// Removal entry for one chief: nn is the name shown in the confirmation, id is what
        /// ChiefSet receives. Nothing is sent unless the user answers Yes.
        /// </summary>
        private sealed class ChiefRemoveContext
        {
            public string nn;

            public string id;

            public ChiefMenuContext menu;

            public ChiefRemoveContext()
            {
            }

            internal async void OnRemoveChief(object s, EventArgs e)
            {
                if (ThemedBox.Show(menu.form, string.Format(Tr("¿Quitar a {0} de jefe de circulación?"), nn), Tr("Jefes de circulación"), MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    return;
                }
                // Item2 of ChiefSet's result is the error text; a null value means success and no
                // box is shown.
                string text = (await menu.form.ChiefSet(id, false)).Item2;
                if (text != null)
                {
                    ThemedBox.Show(menu.form, text, Tr("Jefes de circulación"));
                }
            }
        }

        private sealed class ChiefDropContext
        {
            public string nn;

            public ChiefMenuContext menu;

            public ChiefDropContext()
            {
            }

            /// <summary>
            /// JefeDrop runs only after EnsureTicket reports true, and it uses the _ticket that
            /// call secured.
            /// </summary>
            internal async void OnDropChief(object s, EventArgs e)
            {
                if (await menu.form.EnsureTicket())
                {
                    menu.form._pilot.JefeDrop(menu.form._ticket, nn);
                }
            }
        }

        /// <summary>
        /// Hit testing and menu building on the schematic view: p and R as in the signal context,
        /// live supplies switch positions and locks, sws lists the candidate switches (node, order,
        /// label), and isSwitchNode caches the HasSwitchNode delegate.
        /// </summary>
        private sealed class SchematicHitContext
        {
            public DispatchForm form;

            public Point p;

            public float R;

            public SchematicLive live;

            public List<(int Node, int Order, string Label)> sws;

            public Func<int, bool> isSwitchNode;

            internal PointF ToScreen(PointF a)
            {
                return new PointF(form._origin.X + a.X * form._zoom, form._origin.Y + a.Y * form._zoom);
            }

            internal bool IsMySignal(Schematic.Signal q)
            {
                return q.Sig != null && q.Sig.Obj >= 0 && form.MySig(q.Sig.Obj);
            }

            internal (Schematic.Signal, float) SignalDistance(Schematic.Signal q)
            {
                return (q, DispatchForm.PointDistance(ToScreen(q.At), p));
            }

            internal bool IsSignalNear((Schematic.Signal, float) x)
            {
                return x.Item2 < R;
            }

            internal bool IsMySwitch((int, int, string) q)
            {
                return form.MyNode(q.Item1);
            }

            /// <summary>
            /// Returns -1 when there is no live state, no SwitchPos callback or a negative order;
            /// otherwise the live position of that switch order.
            /// </summary>
            internal int SwitchPosition(int order)
            {
                if (live?.SwitchPos == null || order < 0)
                {
                    return -1;
                }
                return live.SwitchPos(order);
            }

            /// <summary>
            /// Only when exactly four switches were collected and every node of group q is among
            /// them is the group treated as a full scissor. The HasSwitchNode delegate is created
            /// once and cached in isSwitchNode.
            /// </summary>
            internal bool IsFullScissor(Schematic.ScissorGroup q)
            {
                if (sws.Count == 4)
                {
                    return q.Nodes.All(isSwitchNode ?? (isSwitchNode = HasSwitchNode));
                }
                return false;
            }

            internal bool HasSwitchNode(int n)
            {
                return sws.Any(((int Node, int Order, string Label) w) => w.Item1 == n);
            }

            internal string SwitchLabel(int n)
            {
                return SchematicDraw.SwitchLabel(form._cur, n);
            }

            /// <summary>
            /// Reports not locked when live state, the Locked callback or a non-negative order is
            /// missing.
            /// </summary>
            internal bool IsLocked(int o)
            {
                return live?.Locked != null && o >= 0 && live.Locked(o);
            }
        }

        /// <summary>
        /// One menu entry that sets switch ss to pos through form.Throw.
        /// </summary>
        private sealed class SchematicSwitchItem
        {
            public (int Node, int Order, string Label) ss;

            public int pos;

            public SchematicHitContext hit;

            internal void OnThrow(object o, EventArgs e)
            {
                hit.form.Throw(ss.Node, ss.Order, pos);
            }
        }

        /// <summary>
        /// Describes the four switches of a scissor, indexed 0 to 3. nodes, orders and straight are
        /// parallel arrays giving each switch's node, order and straight position; Pos and Locked
        /// read live state by order.
        /// </summary>
        private sealed class ScissorContext
        {
            public int[] straight;

            public Func<int, int> Pos;

            public int[] orders;

            public Func<int, bool> Locked;

            public DispatchForm form;

            public int[] nodes;

            public Func<int, bool> isLockedAt;

            /// <summary>
            /// Builds the target position for each of the four switches: indexes listed in dv take
            /// the opposite of their straight position, the rest stay straight. Example: straight
            /// {0,0,1,1}, dv {1,2} gives {0,1,0,1}. The flip assumes positions 0 and 1.
            /// </summary>
            internal int[] Targets(int[] dv)
            {
                return Enumerable.Range(0, 4).Select((int i) => dv.Contains(i) ? (1 - straight[i]) : straight[i]).ToArray();
            }

            internal bool IsLockedAt(int i)
            {
                return Locked(orders[i]);
            }
        }

        /// <summary>
        /// One scissor setting: tt holds its four target positions from Targets; needsThrow caches
        /// the NeedsThrow delegate.
        /// </summary>
        private sealed class ScissorItem
        {
            public int[] tt;

            public ScissorContext scissor;

            public Func<int, bool> needsThrow;

            internal bool IsAtTarget(int i)
            {
                return scissor.Pos(scissor.orders[i]) == tt[i];
            }

            /// <summary>
            /// Collects the switches not yet at their target. If any of those is locked, none are
            /// thrown and a message is shown, so this handler never changes part of the scissor.
            /// The lock check covers only switches that need to move.
            /// </summary>
            internal void OnSetScissor(object o, EventArgs e)
            {
                List<int> list = Enumerable.Range(0, 4).Where(needsThrow ?? (needsThrow = NeedsThrow)).ToList();
                if (!list.Any(scissor.isLockedAt ?? (scissor.isLockedAt = scissor.IsLockedAt)))
                {
                    foreach (int i in list)
                    {
                        scissor.form.Throw(scissor.nodes[i], scissor.orders[i], 1 - tt[i]);
                    }
                }
                else
                {
                    ThemedBox.Show(scissor.form, Tr("Alguna aguja de la tijera está enclavada: no se cambia ninguna."), Tr("Jefe de circulación"));
                }
            }

            internal bool NeedsThrow(int i)
            {
                return scissor.Pos(scissor.orders[i]) != tt[i];
            }
        }

        /// <summary>
        /// Hit testing on the route board: signals use radius R, switches 1.4 R, all measured from
        /// form.Bp positions to p.
        /// </summary>
        private sealed class BoardHitContext
        {
            public DispatchForm form;

            public Point p;

            public float R;

            public SchematicLive live;

            internal bool IsMySignal(RouteBoard.Sg q)
            {
                return q.S.Obj >= 0 && form.MySig(q.S.Obj);
            }

            internal (RouteBoard.Sg, float) SignalDistance(RouteBoard.Sg q)
            {
                return (q, DispatchForm.PointDistance(form.Bp(q.At), p));
            }

            internal bool IsSignalNear((RouteBoard.Sg, float) x)
            {
                return x.Item2 < R;
            }

            /// <summary>
            /// Scissor nodes are left out because they are handled as a group; the 7-pixel theme
            /// radius is independent of R.
            /// </summary>
            internal bool IsSwitchUnder(RouteBoard.Sw q)
            {
                return !form._board.ScissorNodes.Contains(q.Node) && DispatchForm.PointDistance(form.Bp(q.At), p) < Theme.Px(7);
            }

            internal bool IsMySwitch(RouteBoard.Sw w)
            {
                return form.MyNode(w.Node);
            }

            internal bool IsMyPlainSwitch(RouteBoard.Sw q)
            {
                return form.MyNode(q.Node) && !form._board.ScissorNodes.Contains(q.Node);
            }

            internal (RouteBoard.Sw, float) SwitchDistance(RouteBoard.Sw q)
            {
                return (q, DispatchForm.PointDistance(form.Bp(q.At), p));
            }

            internal bool IsSwitchNear((RouteBoard.Sw, float) x)
            {
                return x.Item2 < R * 1.4f;
            }

            /// <summary>
            /// Same -1 fallback as the schematic context when live state, the callback or the order
            /// is missing.
            /// </summary>
            internal int SwitchPosition(RouteBoard.Sw s)
            {
                if (live?.SwitchPos == null || s.Order < 0)
                {
                    return -1;
                }
                return live.SwitchPos(s.Order);
            }
        }

        /// <summary>
        /// One board menu entry that sets switch ss to pos through form.Throw.
        /// </summary>
        private sealed class BoardSwitchItem
        {
            public RouteBoard.Sw ss;

            public int pos;

            public BoardHitContext hit;

            internal void OnThrow(object o, EventArgs e)
            {
                hit.form.Throw(ss.Node, ss.Order, pos);
            }
        }

        /// <summary>
        /// Filters and orders zone names for the zone list; isVisible caches the IsVisible
        /// delegate.
        /// </summary>
        private sealed class ZoneListContext
        {
            public bool mineOnly;

            public List<string> mine;

            public DispatchForm form;

            public Func<Schematic.Zone, bool> isVisible;

            /// <summary>
            /// When mineOnly is set, a zone outside mine is still shown if any zone from DepZones
            /// is in mine; with mineOnly off, every zone is visible.
            /// </summary>
            internal bool IsVisible(Schematic.Zone z)
            {
                if (mineOnly && !mine.Contains(z.Name))
                {
                    return form.DepZones(z.Name).Any(mine.Contains);
                }
                return true;
            }

            /// <summary>
            /// Non-line zones come first, sorted by name in the current culture, followed by line
            /// zones that are dependency heads, sorted the same way. Line zones that are not heads
            /// are left out.
            /// </summary>
            internal IEnumerable<string> OrderedNames(IEnumerable<Schematic.Zone> l)
            {
                return l.Where((Schematic.Zone z) => !z.Line).OrderBy((Schematic.Zone z) => z.Name, StringComparer.CurrentCulture)
                    .Concat(l.Where(IsDepHeadLine).OrderBy((Schematic.Zone z) => z.Name, StringComparer.CurrentCulture))
                    .Select((Schematic.Zone z) => z.Name);
            }

            internal bool IsDepHeadLine(Schematic.Zone z)
            {
                return z.Line && form.IsDepHead(z.Name);
            }

            internal bool IsInFirstBand(Schematic.Zone z)
            {
                return form.BandOfZone(z.Name) == 0;
            }
        }

        /// <summary>
        /// Keeps zones whose BandOfZone equals b.
        /// </summary>
        private sealed class ZoneBandFilter
        {
            public int b;

            public ZoneListContext list;

            internal bool IsInBand(Schematic.Zone z)
            {
                return list.form.BandOfZone(z.Name) == b;
            }
        }

        /// <summary>
        /// Draws tunnels along polylines with half-width w. taken holds label rectangles shared
        /// across all tunnels so labels do not overlap, and grp is a union-find parent array used
        /// to group tunnel items.
        /// </summary>
        private sealed class TunnelPainter
        {
            public float w;

            public Graphics g;

            public SolidBrush fill;

            public Pen casing;

            public bool labels;

            public Pen portal;

            public Font lf;

            public List<RectangleF> taken;

            public SolidBrush lbg;

            public SolidBrush lb;

            public int[] grp;

            public List<(int A, PointF[] B, RectangleF C)> items;

            public Func<int, (int, PointF[], RectangleF)> itemAt;

            /// <summary>
            /// Offsets the centerline sp by +w and -w to get two casings. It fills the band between
            /// them, strokes both casings, draws a portal at each end facing outward, and
            /// optionally labels the middle vertex. sp needs at least two points, since sp[1] and
            /// sp[Length-2] are read.
            /// </summary>
            internal void DrawTunnel(PointF[] sp)
            {
                PointF[] left = Offset(sp, w);
                PointF[] right = Offset(sp, -w);
                using (GraphicsPath graphicsPath = new GraphicsPath())
                {
                    graphicsPath.AddLines(left);
                    // Walking the right casing backwards makes one closed outline; appending it
                    // forwards would join the wrong ends and cross the shape.
                    graphicsPath.AddLines(right.Reverse().ToArray());
                    graphicsPath.CloseFigure();
                    g.FillPath(fill, graphicsPath);
                }
                g.DrawLines(casing, left);
                g.DrawLines(casing, right);
                DrawPortal(left[0], right[0], Dir(sp[1], sp[0]));
                DrawPortal(left[left.Length - 1], right[right.Length - 1], Dir(sp[sp.Length - 2], sp[sp.Length - 1]));
                if (labels)
                {
                    DrawLabel(sp[sp.Length / 2], Normal(sp, sp.Length / 2), w);
                }
            }

            /// <summary>
            /// Draws a line across the mouth a-b, then two wings from its corners that run 0.8 w
            /// along outDir and splay outward by a quarter of the mouth width. Example: a (0,10), b
            /// (0,-10), outDir (1,0), w 10 gives a wing from a to (8,15).
            /// </summary>
            internal void DrawPortal(PointF a, PointF b, PointF outDir)
            {
                g.DrawLine(portal, a, b);
                g.DrawLine(portal, a, new PointF(a.X + outDir.X * w * 0.8f + (a.X - b.X) * 0.25f, a.Y + outDir.Y * w * 0.8f + (a.Y - b.Y) * 0.25f));
                g.DrawLine(portal, b, new PointF(b.X + outDir.X * w * 0.8f + (b.X - a.X) * 0.25f, b.Y + outDir.Y * w * 0.8f + (b.Y - a.Y) * 0.25f));
            }

            /// <summary>
            /// Centers the label w+10 beyond the midpoint along normal n, pads its background by 3
            /// px sideways and 1 px vertically, and skips it entirely if that box meets any
            /// rectangle already in taken.
            /// </summary>
            internal void DrawLabel(PointF mid, PointF n, float off)
            {
                string text = Tr("Túnel");
                SizeF sizeF = g.MeasureString(text, lf);
                PointF pointF = new PointF(mid.X + n.X * (off + 10f) - sizeF.Width / 2f, mid.Y + n.Y * (off + 10f) - sizeF.Height / 2f);
                RectangleF rectangleF = new RectangleF(pointF.X - 3f, pointF.Y - 1f, sizeF.Width + 6f, sizeF.Height + 2f);
                if (!taken.Any(((RectangleF o) => o.IntersectsWith(rectangleF))))
                {
                    taken.Add(rectangleF);
                    g.FillRectangle(lbg, rectangleF);
                    g.DrawString(text, lf, lb, pointF);
                }
            }

            /// <summary>
            /// Finds the root of x's group with path halving, pointing each visited entry at its
            /// grandparent so later lookups are shorter. Example: grp {0,0,1,2}, FindGroup(3) sets
            /// grp[3]=1 then grp[1]=0 and returns 0, leaving {0,0,1,1}.
            /// </summary>
            internal int FindGroup(int x)
            {
                int next;
                for (; grp[x] != x; x = next)
                {
                    grp[x] = (next = grp[grp[x]]);
                }
                return x;
            }

            internal (int, PointF[], RectangleF) ItemAt(int k)
            {
                return items[k];
            }
        }

        /// <summary>
        /// State for the direction menu of one block: hit is its rectangle and block id, dir the
        /// current direction and occ whether it is occupied.
        /// </summary>
        private sealed class BlockMenuContext
        {
            public Point p;

            public DispatchForm form;

            public (RectangleF, int) hit;

            public char dir;

            public bool occ;

            public ContextMenuStrip m;

            internal bool Contains((RectangleF, int) h)
            {
                return h.Item1.Contains(p);
            }

            /// <summary>
            /// The item for the current direction is checked. Other directions are enabled only
            /// while the block is free, and clicking one sends SetBlock for the block id, doing
            /// nothing when there is no pilot.
            /// </summary>
            internal void AddDirectionItem(string text, char d)
            {
                ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem(text, null, delegate
                {
                    form._pilot?.SetBlock(hit.Item2, d);
                });
                toolStripMenuItem.Enabled = d != dir && !occ;
                toolStripMenuItem.Checked = d == dir;
                ToolStripMenuItem value = toolStripMenuItem;
                m.Items.Add(value);
            }
        }
    }
}
