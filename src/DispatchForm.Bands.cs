/*
 * Builds and draws the band view of the dispatch form: the side list groups zones under band
 * headers with one band open at a time, and the canvas fits to a band's shapes and dims the
 * others. One route schema of all zones is built once off the UI thread, stored under every band
 * label that has shapes in it, and shared by all bands; ShowBand uses that cache or fits the board
 * instead. Block states from _pilot are a string array that must match, in length and hash, the
 * vias built by BlocksPrepare before DrawBlocks paints one marker per via. Background results are
 * applied back on the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelectOR
{
    public sealed partial class DispatchForm : Form
    {
        // Fills the list: General, then the zones — all, or only my areas.
        private void FillList(bool mineOnly, List<string> mine)
        {
            // Flags the rebuild for as long as the list is being changed here; the finally resets
            // it even if the fill throws.
            _filling = true;
            try
            {
                _list.BeginUpdate();
                _list.Items.Clear();
                _list.Items.Add(General);
                // _listable gets every zone that passes the filter, including zones hidden under a
                // closed band, so it can differ from the rows actually shown.
                _listable.Clear();
                // With mineOnly false every zone passes; otherwise a zone must match one of the
                // names in mine.
                var zs = _zones.Where(z =>
                    !mineOnly || RoomRouting.ZoneMatches(mine, z.Name)).ToList();
                foreach (var z in zs) _listable.Add(z.Name);
                if (BandsOn)
                {
                    // Each band's header, then its zones.
                    for (int b = 1; b <= Bandas.Count; b++)
                    {
                        // Bands are numbered from 1; a band with no filtered zones gets no header
                        // at all.
                        var inb = zs.Where(z => BandOfZone(z.Name) == b).ToList();
                        if (inb.Count == 0) continue;
                        _list.Items.Add(Bandas.Label(b));
                        // Only the open band is expanded: with _openBand 2, band 1 and band 3 show
                        // just their headers and band 2 shows its header followed by its zones.
                        if (b == _openBand)
                            foreach (var s in Ours(inb)) _list.Items.Add(s);
                    }
                    // Zones on no band are added after the bands, below every header.
                    foreach (var s in Ours(zs.Where(z => BandOfZone(z.Name) == 0)))
                        _list.Items.Add(s);   // stations on no line
                }
                else
                    foreach (var s in Ours(zs)) _list.Items.Add(s);
                _list.EndUpdate();
            }
            finally
            {
                _filling = false;
            }
        }

        /// <summary>
        /// Rebuilds the list with the current filter and puts the previously selected row back.
        /// </summary>
        private void Refill()
        {
            var mine = MyZones();
            bool mineOnly = _mineOnly && mine.Count > 0;
            // Keep the selected row selected (FillList rebuilds the list).
            string keep = _list.SelectedItem as string;
            FillList(mineOnly, mine);
            if (keep != null)
            {
                // The row is found again by string equality, so a zone that the new filter
                // dropped, or that now sits under a closed band, simply ends up unselected.
                int k = _list.Items.IndexOf(keep);
                if (k >= 0)
                {
                    // Setting SelectedIndex is wrapped in _filling like the fill itself, so this
                    // restore is flagged the same way as the rebuild.
                    _filling = true;
                    try { _list.SelectedIndex = k; }
                    finally { _filling = false; }
                }
            }
            _list.Invalidate();
        }
        /// <summary>
        /// The band number is not used: every band relies on the same shared schema.
        /// </summary>
        private void BuildBandSchema(int b)
        {
            // Every band shows all lines — no per-band extraction.
            BuildRouteSchema();
        }

        // One schema of every zone — every line — so all bands share one set of coordinates.
        private void BuildRouteSchema()
        {
            // Runs at most one build at a time and never rebuilds once _route is set, including
            // when it was set to the placeholder after a failed build.
            if (_route != null || _routeBuilding || _zones == null || _g == null) return;
            _routeBuilding = true;
            // Band labels are taken on the UI thread before the task starts, and only for bands
            // that have zones.
            var labels = Enumerable.Range(1, Bandas.Count)
                .Where(b => BandZones(b).Count > 0)
                .ToDictionary(b => b, b => Bandas.Label(b));
            // Fields are copied into locals so the background task works on a snapshot of the
            // graph and zone list rather than reading form state from another thread.
            var g = _g; var geo = _geo; var zl = _zones.ToList();
            Task.Run(() =>
            {
                // Any exception from the schema build becomes a null result, which is handled as a
                // missing schema below.
                try { return Schematic.RouteZones(g, geo, "CGL", zl, null, "Estación Sur", false); }
                catch { return null; }
            }).ContinueWith(t => { try { BeginInvoke(new Action(() =>
            {
                // This block runs on the UI thread through BeginInvoke; the outer catch drops the
                // result if the form can no longer take the invoke.
                _routeBuilding = false;
                // A faulted or cancelled task gives no route, the same as a null result.
                var route = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
                foreach (var (b, l) in labels)
                {
                    // A band with no schema part on any of its stations is recorded in _noSchema
                    // so ShowBand will not try to build it again; every other band caches the same
                    // shared route object.
                    if (route?.Parts == null || !route.Parts.Any(p => BandOfZone(p.Station) == b)) _noSchema.Add(l);
                    else _cache[l] = route;
                }
                // The placeholder keeps _route non-null, which stops the guard above from
                // retrying.
                _route = route ?? Schematic.Placeholder();
                // Redraws whatever was waiting: the current band, or a zone whose schema was
                // pending.
                if (_curBand > 0) ShowBand(_curBand);
                else if (_curZone != null && _depParts == null && _schema) { _depWaiting = false; ShowZone(_curZone); }
            })); } catch { } });
        }

        /// <summary>
        /// Zooms and pans the schema canvas so the world rectangle b is centred and fills the
        /// canvas minus fixed margins.
        /// </summary>
        private void FitPart(RectangleF b)
        {
            // A canvas under 50 pixels wide is not fitted; it is only repainted.
            if (_canvas.Width < 50) { _canvas.Invalidate(); return; }
            b.Inflate(60, 40);       // a little air around the group they care about
            // Example, taking Theme.Px(120) as 120 and Theme.Px(130) as 130: a 1000×700 canvas and
            // a 400×300 box inflated to 520×380 give zx = 880/520 ≈ 1.69 and zy = 570/380 = 1.5,
            // so the zoom is 1.5.
            float zx = (_canvas.Width - Theme.Px(120)) / Math.Max(1, b.Width);
            float zy = (_canvas.Height - Theme.Px(130)) / Math.Max(1, b.Height);
            // The smaller factor keeps both dimensions visible, and the result is clamped to the
            // range 0.08 to 2.2.
            _zoom = Math.Max(.08f, Math.Min(2.2f, Math.Min(zx, zy)));
            // World point w maps to screen point _origin + w·_zoom; the box centre lands on the
            // canvas centre, moved down by Theme.Px(18).
            _origin = new PointF(_canvas.Width / 2f - (b.Left + b.Width / 2f) * _zoom,
                                 _canvas.Height / 2f - (b.Top + b.Height / 2f) * _zoom + Theme.Px(18));
            _fitted = true;
            _canvas.Invalidate();
        }
        // Dims every OTHER band's lines, so the view reads as the
        // selected band rather than the whole schema with one box.
        private void DimOtherBands(Graphics g, Rectangle area)
        {
            // Draws nothing in the overall view (no band) or when the current band has no parts in
            // the schema.
            if (_cur?.Parts == null || _curBand <= 0) return;
            var own = BandParts(_curBand);
            if (own.Count == 0) return;
            using var dim = new SolidBrush(Color.FromArgb(150, SchematicDraw.Bg));
            using var boxDim = new Pen(Color.FromArgb(110, Bandas.Colors[_curBand]), 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            // Clip and graphics state are saved and restored so the clip to area does not leak
            // into later drawing.
            var st = g.Save();
            g.SetClip(area);
            var ownSet = new HashSet<Schematic>(own);
            foreach (var p in _cur.Parts)
            {
                if (ownSet.Contains(p)) continue;
                // Parts are padded 20 by 30 world units before being mapped to the screen and
                // covered with the translucent background colour.
                var r = p.Bounds; r.Inflate(20, 30);
                g.FillRectangle(dim, _origin.X + r.Left * _zoom, _origin.Y + r.Top * _zoom, r.Width * _zoom, r.Height * _zoom);
            }
            // The other bands' boxes in view, tagged with their number.
            var wr = new RectangleF((area.Left - _origin.X) / _zoom, (area.Top - _origin.Y) / _zoom, area.Width / _zoom, area.Height / _zoom);
            using (var tag = Theme.Font(8f, FontStyle.Bold))
                for (int b = 1; b <= Bandas.Count; b++)
                {
                    if (b == _curBand) continue;
                    using var other = new Pen(Color.FromArgb(55, Bandas.Colors[b]), 1.2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    using var num = new SolidBrush(Color.FromArgb(120, Bandas.Colors[b]));
                    foreach (var r in BandBlocks(BandParts(b)))
                    {
                        var q = r; q.Inflate(30, 40);
                        if (!q.IntersectsWith(wr)) continue;
                        g.DrawRectangle(other, _origin.X + q.Left * _zoom, _origin.Y + q.Top * _zoom, q.Width * _zoom, q.Height * _zoom);
                        // Each box is tagged with the first word of its band's label.
                        g.DrawString(Bandas.Label(b).Split(' ')[0], tag, num, _origin.X + q.Left * _zoom + 3, _origin.Y + q.Top * _zoom + 2);
                    }
                }
            // The current band's own blocks are outlined last in its colour, over any dimming.
            foreach (var r in BandBlocks(own))
            {
                var q = r; q.Inflate(30, 40);
                g.DrawRectangle(boxDim, _origin.X + q.Left * _zoom, _origin.Y + q.Top * _zoom, q.Width * _zoom, q.Height * _zoom);
            }
            g.Restore(st);
        }

        // Shapes belonging to one band — by their station's band.
        private List<Schematic> BandParts(int b) =>
            _cur?.Parts != null ? _cur.Parts.Where(p => BandOfZone(p.Station) == b).ToList() : new List<Schematic>();

        /// <summary>
        /// Returns RectangleF.Empty when there are no parts.
        /// </summary>
        private static RectangleF Union(IEnumerable<Schematic> ps)
        {
            RectangleF b = RectangleF.Empty;
            foreach (var p in ps) b = b.IsEmpty ? p.Bounds : RectangleF.Union(b, p.Bounds);
            return b;
        }
        // The parts of one band merged into boxes: parts close to each other share a box.
        private static List<RectangleF> BandBlocks(List<Schematic> ps)
        {
            // Starts with one box per part and merges until no two boxes are close to each other.
            var boxes = ps.Select(p => p.Bounds).ToList();
            bool hit = true;
            // After each merge the scan restarts from the beginning, because the grown box may now
            // reach boxes it was checked against before. Example: boxes spanning x 0–100 and x
            // 450–500 at the same height merge, since the first box widened by 400 reaches x =
            // 500, giving one box from 0 to 500.
            while (hit)
            {
                hit = false;
                for (int i = 0; i < boxes.Count && !hit; i++)
                    for (int j = i + 1; j < boxes.Count; j++)
                        if (RectangleF.Inflate(boxes[i], 400, 200).IntersectsWith(boxes[j]))
                        {
                            boxes[i] = RectangleF.Union(boxes[i], boxes[j]);
                            boxes.RemoveAt(j); hit = true; break;
                        }
            }
            return boxes;
        }

        /// <summary>For each edge, the zone that covers most of its length.</summary>
        private Dictionary<int, string> MajorZone()
        {
            // The result is cached in _majorZone and returned as is on later calls.
            if (_majorZone != null) return _majorZone;
            var time = new Dictionary<int, Dictionary<string, double>>();
            foreach (var kv in _zoneSpans)
                foreach (var (box, from, to) in kv.Value)
                {
                    // time maps edge → zone → total covered length over every span of that zone on
                    // that edge.
                    if (!time.TryGetValue(box, out var d)) time[box] = d = new Dictionary<string, double>();
                    d.TryGetValue(kv.Key, out double prev);
                    // Reversed spans count as zero length rather than subtracting.
                    d[kv.Key] = prev + Math.Max(0, to - from);
                }
            // Example: on one edge zone A covers 0–300 and 500–600 (400 in total) while zone B
            // covers 300–500 (200), so the edge goes to A; on a tie, the stable sort keeps the
            // zone that was added first.
            _majorZone = time.ToDictionary(kv => kv.Key, kv => kv.Value.OrderByDescending(x => x.Value).First().Key);
            // Edges no span covers keep their own zone.
            foreach (var kv in _edgeZone) if (!_majorZone.ContainsKey(kv.Key)) _majorZone[kv.Key] = kv.Value;
            return _majorZone;
        }

        /// <summary>
        /// Opens band b in the list and shows it on the canvas; a band number of 0 or less, or a
        /// missing graph, leaves the view as it is.
        /// </summary>
        private void ShowBand(int b)
        {
            if (_g == null || b <= 0) return;
            // fresh is true only when switching to a different band, and only then is the list
            // rebuilt.
            bool fresh = _openBand != b;
            _openBand = b;
            _curBand = b;
            _depParts = null; _depWaiting = false;
            var label = Bandas.Label(b);
            // The band label takes the place of the current zone, so later code that works with
            // _curZone sees the band.
            _curZone = label;
            // Built off the UI thread when the schema isn't cached yet.
            if (_schema && !_noSchema.Contains(label) && !_cache.ContainsKey(label)) BuildRouteSchema();
            // The cached schema is used only outside board mode; otherwise _cur stays null until
            // the build finishes and ShowBand runs again.
            _cur = !Board && _cache.TryGetValue(label, out var cached) ? cached : null;

            _title.Text = label;
            var names = BandZones(b);
            foreach (var z in names) _unread.Remove(z);           // the band's zones count as read

            _sel = new SchematicHeader { Name = label, Zones = names };
            _heads = new List<SchematicHeader> { _sel };
            RefreshHeaders();
            UpdateJefe();
            // The list is rebuilt later through BeginInvoke, after the current handler has
            // finished, so the newly opened band gets expanded.
            if (fresh) BeginInvoke(new Action(Refill));
            var mine = BandParts(b);
            // BandParts returns an empty list when _cur is null, so a non-empty result means _cur
            // is set here.
            if (mine.Count > 0)
            {
                _cur.Focus = null; _cur.FocusSet = new HashSet<Schematic>(mine);
                FitPart(Union(mine));
            }
            else if (_cur != null) Fit();
            else FitBand(b);
            UpdateViewBtn();
            TrainsTick();
            _canvas.Invalidate();
        }
        // The band when there is no picture of it: fit on the boxes of its lines.
        private void FitBand(int b)
        {
            // Without a board or with a canvas under 50 pixels wide, nothing is fitted and the
            // canvas is only repainted.
            if (_board == null) { _canvas.Invalidate(); return; }
            if (_canvas.Width < 50) { _canvas.Invalidate(); return; }
            RectangleF box = RectangleF.Empty;
            // Grows box to cover the points of one track piece; null or empty pieces are ignored.
            void Add(PointF[] pc)
            {
                if (pc == null || pc.Length == 0) return;
                var r = RectangleF.FromLTRB(pc.Min(p => p.X), pc.Min(p => p.Y), pc.Max(p => p.X), pc.Max(p => p.Y));
                box = box.IsEmpty ? r : RectangleF.Union(box, r);
            }
            var zs = new HashSet<string>(BandZones(b));
            // Where the zone spans are known, only the parts of edges that the band's zones cover
            // are used; otherwise whole edges, from 0 to their length, are taken from _edgeZone.
            if (_zoneSpans != null)
            {
                foreach (var kv in _zoneSpans)
                    if (zs.Contains(kv.Key))
                        foreach (var (edge, from, to) in kv.Value)
                            Add(_board.Piece(edge, from, to));
            }
            else if (_edgeZone != null)
                foreach (var kv in _edgeZone)
                    if (zs.Contains(kv.Value)) Add(_board.Piece(kv.Key, 0, _board.G.Edges[kv.Key].Len));
            // A band whose pieces cannot be found falls back to fitting the whole board.
            if (box.IsEmpty) { FitBoard(); return; }
            // The padding on each side is 6% of the size, with at least 60: a 2000×500 box grows
            // by 120 and 60 on each side, to 2240×620.
            box.Inflate(Math.Max(60, box.Width * .06f), Math.Max(60, box.Height * .06f));
            CenterOn(box, 0f);
        }

        // A band header in the list. ▸/▾ and the band's colour say it is
        // a band, not a station.
        private void DrawBandRow(DrawItemEventArgs e, int b, bool sel)
        {
            var gg = e.Graphics;
            using (var bk = new SolidBrush(sel ? Theme.Surface2 : Color.FromArgb(26, 30, 36))) gg.FillRectangle(bk, e.Bounds);
            using (var col = new SolidBrush(Bandas.Colors[b]))
                gg.FillRectangle(col, e.Bounds.X + 6, e.Bounds.Y + 5, 4, e.Bounds.Height - 10);
            // ▾ marks the open band and ▸ a closed one.
            string arrow = _openBand == b ? "▾" : "▸";
            var zs = BandZones(b);
            // Who works its zones: one name, or the first +N. A bell at the
            // end of the row if any of them is unread.
            var owners = zs.Select(OwnerOf).Where(o => o != null).Distinct().ToList();
            bool any = zs.Any(z => _unread.Contains(z));
            // Room is kept to the right of the label for the owner tag, and 26 more pixels when
            // the bell is drawn.
            int own = owners.Count > 0 ? Theme.Px(70) : 0;
            using var f = Theme.Font(8.7f, FontStyle.Bold);
            TextRenderer.DrawText(gg, arrow + " " + Bandas.Label(b), f,
                new Rectangle(e.Bounds.X + 14, e.Bounds.Y, e.Bounds.Width - 18 - own - (any ? 26 : 0), e.Bounds.Height),
                Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (owners.Count > 0)
                DrawOwnerTag(gg, e.Bounds, owners.Count == 1 ? owners[0] : owners[0] + " +" + (owners.Count - 1),
                    zs.All(Mine), any ? 26 : 4);
            if (any) ColorText.Text(gg, "🔔", _list.Font, new Rectangle(e.Bounds.Right - 26, e.Bounds.Y, 24, e.Bounds.Height), Color.FromArgb(255, 213, 79), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        private void BlocksPrepare()
        {
            // _bFailed keeps a failed build from being tried again; the other checks allow only
            // one build at a time.
            if (_bvias != null || _bBuilding || _bFailed || _g == null || _zones == null) return;
            _bBuilding = true;
            var g = _g; var zl = _zones.ToList();
            Task.Run(() =>
            {
                // Any exception while building becomes null, and a null result marks the build as
                // failed.
                try { return Trayectos.Build(g, zl, null); } catch { return null; }
            }).ContinueWith(t =>
            {
                try { BeginInvoke(new Action(() =>
                {
                    _bBuilding = false;
                    var trs = t.Result;
                    if (trs == null) { _bFailed = true; return; }
                    // Each via is paired with its longest item, which is where its marker is
                    // placed; the order of this list is the index that room block states are
                    // matched against.
                    _bvias = trs.SelectMany(tr => tr.Vias.Select(v => (tr, v, seg: v.Items.OrderByDescending(q => q.To - q.From).First()))).ToList();
                    // The hash is compared with the room's BlockHash so that states are only used
                    // when both sides built the same vias.
                    _bhash = Trayectos.Hash(trs);
                    _canvas.Invalidate();
                })); } catch { }
            });
        }
        private void BlocksHook()
        {
            // Subscribes only once, and only after _pilot exists.
            if (_bHooked || _pilot == null) return;
            _bHooked = true;
            _pilot.BlocksChanged += () => { try { if (!IsDisposed) BeginInvoke(new Action(() => _canvas.Invalidate())); } catch { } };
            _pilot.BlockReply += text =>
            {
                // A reply is a failure only when it starts with "NO "; an "OK " or "NO " prefix is
                // removed, so "NO busy" is shown as "busy" with ok false, and any other text is
                // shown whole as a success.
                bool ok = !text.StartsWith("NO ", StringComparison.Ordinal);
                if (text.StartsWith("OK ", StringComparison.Ordinal) || text.StartsWith("NO ", StringComparison.Ordinal))
                    text = text.Substring(3);
                try { if (!IsDisposed) BeginInvoke(new Action(() => ItinSay(ItinText(text), ok))); } catch { }
            };
        }
        /// <summary>The block states from the room, one per via (null while not ready or when they don't match).</summary>
        private string[] BlockStates()
        {
            // Both calls return at once after their first run, so they can be made on every paint.
            BlocksHook();
            BlocksPrepare();
            var bl = _pilot?.Blocks;
            if (bl == null || _bvias == null) return null;
            // States are rejected when their count or hash differs from the local vias; the status
            // message is shown only once.
            if (bl.Length != _bvias.Count || _pilot.BlockHash != _bhash)
            {
                if (!_bMismatchSaid)
                {
                    _bMismatchSaid = true;
                    _status.Text = Tr("Sentido de bloqueo: la sala usa otra versión de los trayectos; no se dibuja.");
                }
                return null;
            }
            return bl;
        }
        /// <summary>Screen point and direction (unit vector along the track) at an offset on an edge.</summary>
        private bool BlockAt(int e, double off, out PointF p, out PointF dir)
        {
            p = dir = PointF.Empty;
            // Samples 15 units on each side of off, clamped to the edge: at off 5 on an edge of
            // length 100 the samples are at 0 and 20, so the returned point maps offset 10, not 5.
            double off2 = Math.Min(_g.Edges[e].Len, off + 15), off1 = Math.Max(0, off - 15);
            PointF w1, w2;
            if (Board && _board != null)
            {
                var b1 = _board.At(e, off1);
                var b2 = _board.At(e, off2);
                // A NaN board point means the offset could not be placed, so no marker is drawn.
                if (float.IsNaN(b1.X) || float.IsNaN(b2.X)) return false;
                w1 = new PointF(_bOrigin.X + b1.X * _bZoom, _bOrigin.Y + b1.Y * _bZoom);
                w2 = new PointF(_bOrigin.X + b2.X * _bZoom, _bOrigin.Y + b2.Y * _bZoom);
            }
            else if (!Overview && _cur != null)
            {
                if (!_cur.MapOff(e, off1, out var m1) || !_cur.MapOff(e, off2, out var m2)) return false;
                w1 = new PointF(_origin.X + m1.X * _zoom, _origin.Y + m1.Y * _zoom);
                w2 = new PointF(_origin.X + m2.X * _zoom, _origin.Y + m2.Y * _zoom);
            }
            else return false;

            float dx = w2.X - w1.X, dy = w2.Y - w1.Y, len = (float)Math.Sqrt(dx * dx + dy * dy);
            // Samples that land on almost the same screen point give no usable direction.
            if (len < .01f) return false;
            p = new PointF((w1.X + w2.X) / 2, (w1.Y + w2.Y) / 2);
            dir = new PointF(dx / len, dy / len);
            return true;
        }
        private void DrawBlocks(Graphics g, Rectangle area)
        {
            // Hit areas are cleared first so that areas from an earlier paint never remain when
            // nothing is drawn.
            _bHits.Clear();
            if (!_showBlocks) return;
            try
            {
                var bl = BlockStates();
                if (bl == null) return;
                if (!Board) { if (Overview || _cur == null) return; }
                // Markers are left out on the board when it is zoomed out below 0.3.
                if (Board && _bZoom < .3f) return;
                var own = ViewZones();
                // A null ViewZones result means every via is drawn; otherwise a via needs at least
                // one zone in view.
                var ownSet = own == null ? null : new HashSet<string>(own, StringComparer.Ordinal);

                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                float r = Theme.Px(7);
                for (int q = 0; q < _bvias.Count && q < bl.Length; q++)
                {
                    var (t, _, s) = _bvias[q];
                    var st = bl[q];
                    // A state of "-", or one shorter than three characters, gets no marker.
                    if (st == "-" || st.Length < 3) continue;
                    if (ownSet != null && !t.Zones.Any(ownSet.Contains)) continue;
                    if (!BlockAt(s.Edge, (s.From + s.To) / 2, out var p, out var d)) continue;
                    if (!area.Contains(Point.Round(p))) continue;
                    // A state is read by position: character 0 chooses a bar ('0') or an arrow,
                    // '1' at position 1 turns the colour red instead of green, and 'j' at position
                    // 2 gives a thicker yellow rim.
                    char ex = st[0]; bool occ = st[1] == '1', holds = st[2] == 'j';
                    // The arrow follows the track direction and is reversed for 'B' on a segment
                    // that is not ToB, or for 'A' on one that is.
                    if ((ex == 'B' && !s.ToB) || (ex == 'A' && s.ToB)) d = new PointF(-d.X, -d.Y);
                    var base_ = ex == '0' ? Color.FromArgb(150, 150, 158) : occ ? Color.FromArgb(232, 80, 72) : Color.FromArgb(92, 196, 104);
                    var n = new PointF(-d.Y, d.X);
                    // Maps a point given as a distance along the track and a distance to the side
                    // of it around the marker centre.
                    PointF At(float along, float side) => new PointF(p.X + d.X * along + n.X * side, p.Y + d.Y * along + n.Y * side);
                    var rr = new RectangleF(p.X - r * 1.9f, p.Y - r * 1.9f, r * 3.8f, r * 3.8f);
                    using (var fill = new SolidBrush(Color.FromArgb(215, 14, 16, 20))) g.FillEllipse(fill, rr);
                    using (var rim = new Pen(Color.FromArgb(holds ? 230 : 150, holds ? Color.FromArgb(255, 213, 79) : base_), holds ? 1.6f : 1.1f)) g.DrawEllipse(rim, rr);
                    if (ex == '0')
                        using (var drw = new Pen(base_, 2.2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                            g.DrawLine(drw, At(-r * 1.1f, 0), At(r * 1.1f, 0));
                    else
                        using (var bk = new SolidBrush(base_))
                            g.FillPolygon(bk, new[] { At(r * 1.3f, 0), At(-r * .9f, r * .95f), At(-r * .4f, 0), At(-r * .9f, -r * .95f) });
                    // The hit area is the marker's circle, kept with the via index q.
                    _bHits.Add((rr, q));
                }
            }
            catch { _bHits.Clear(); }
        }
    }
}
