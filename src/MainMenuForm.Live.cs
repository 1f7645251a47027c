using System.Text.Json;

namespace SelectOR
{
    // Live players in the main window, through the backend: while Conducir runs the own train's fix
    // goes out every few seconds (live_position_set); the chosen route's live rows come back
    // (live_positions_get), smoothed by LiveSmoother onto the route map, with the welcome card's counts.
    public sealed partial class MainMenuForm
    {
        readonly LiveSmoother _live = new LiveSmoother();
        readonly Timer _liveTimer = new Timer { Interval = 100 };
        int _liveN;

        /// <summary>From the constructor: the markers over the route map, and the timer that
        /// redraws them (they glide between reports) and every 3 s sends and reads.</summary>
        void StartLive()
        {
            _map.Overlay += DrawLive;
            _liveTimer.Tick += async (s, e) =>
            {
                if (_live.Count > 0 && _map.Visible) _map.Invalidate();
                if (_liveN++ % 30 == 0) await LiveTick();
            };
            _liveTimer.Start();
            Disposed += (s, e) => _liveTimer.Dispose();
        }

        /// <summary>Sends the own train's fix while driving, then reads the chosen route's live
        /// rows into LiveSmoother and the welcome card's counts. Signed out: nothing.</summary>
        public async Task LiveTick()
        {
            if (!Supa.IsLoggedIn) return;
            if (_own is { } o && RouteDir != null)
            {
                var link = Drive.Link;
                await Supa.RpcAsync("live_position_set", new
                {
                    p_route = RouteIds.IdOf(RouteDir), p_lat = o.Lat, p_lon = o.Lon, p_speed = o.Kmh, p_heading = o.Heading,
                    p_train = link != null && link.Trains.Count > 0 ? link.Trains[0].name : "",
                });
            }
            var (json, err) = await Supa.RpcAsync("live_positions_get", new { p_route = RouteDir == null ? null : RouteIds.IdOf(RouteDir) });
            if (IsDisposed) return;
            _live.Expire();
            try
            {
                // no answer (backend down): no live strip; the markers go when LiveSmoother expires them
                if (err != null) { _welcome.SetLive(-1, -1); return; }
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var rows = new List<LiveRow>();
                foreach (var e in root.GetProperty("rows").EnumerateArray())
                {
                    string S(string k) => e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                    double? D(string k) => e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : null;
                    rows.Add(new LiveRow
                    {
                        Id = S("id"), Name = S("name"), Train = S("train"), Company = S("company"),
                        IsMe = e.TryGetProperty("is_me", out var me) && me.ValueKind == JsonValueKind.True,
                        Lat = D("lat") ?? 0, Lon = D("lon") ?? 0, SpeedKmh = D("speed") ?? 0, AgeS = D("age"), Heading = D("heading"),
                    });
                }
                _live.Update(rows);
                _welcome.SetLive(root.GetProperty("online").GetInt32(), root.GetProperty("driving").GetInt32());
            }
            catch { }
            finally { _map.Invalidate(); }
        }

        /// <summary>Each live player's marker (own first): a dot in its colour, a tick towards its
        /// heading, and its short name.</summary>
        void DrawLive(Graphics g, Func<double, double, PointF> at)
        {
            var marks = _live.Current(_map.Data);
            if (marks.Count == 0) return;
            using var f = Theme.Font(8f, FontStyle.Bold);
            using var dark = new SolidBrush(Color.FromArgb(190, Theme.Bg));
            using var edge = new Pen(Theme.Bg, 1.5f);
            float r = Theme.Px(6);
            foreach (var m in marks)
            {
                var p = at(m.Lat, m.Lon);
                using var b = new SolidBrush(m.Color);
                if (m.HasHeading)
                {
                    // the heading on screen: towards a point 50 m ahead
                    double h = m.Heading * Math.PI / 180, k = 50 / 111320.0;
                    var q = at(m.Lat + Math.Cos(h) * k, m.Lon + Math.Sin(h) * k / Math.Cos(m.Lat * Math.PI / 180));
                    double a = Math.Atan2(q.Y - p.Y, q.X - p.X);
                    using var pen = new Pen(m.Color, 2.5f);
                    g.DrawLine(pen, p, new PointF(p.X + (float)Math.Cos(a) * r * 2, p.Y + (float)Math.Sin(a) * r * 2));
                }
                g.FillEllipse(b, p.X - r, p.Y - r, 2 * r, 2 * r);
                g.DrawEllipse(edge, p.X - r, p.Y - r, 2 * r, 2 * r);
                var sz = g.MeasureString(m.Short, f);
                var box = new RectangleF(p.X + r + 3, p.Y - sz.Height / 2, sz.Width, sz.Height);
                g.FillRectangle(dark, box);
                g.DrawString(m.Short, f, b, box.Location);
            }
        }
    }
}
