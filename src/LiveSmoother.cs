using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

namespace SelectOR
{
    /// <summary>
    /// Client-side smoothing/interpolation for the live-mates overlay (OR Timetable players).
    /// Positions arrive only every few seconds while the map redraws far more often —
    /// snapping to the raw report makes every mark stair-step.
    ///
    /// Everything is timestamped with a local monotonic clock (the server's `age` field maps each
    /// sample onto it), and each track is drawn <see cref="Delay"/> seconds in the past, so
    /// positions are interpolated between the bracketing samples.
    /// The displayed position then eases toward that target rather than jumping to it.
    /// </summary>
    public sealed class LiveSmoother
    {
        public const double Delay = 7.5;    // display delay, seconds

        sealed class Sample { public double T; public double Lat, Lon, Hdg, Speed; public bool HasHdg; }
        sealed class Track
        {
            public string Id, Name, Train, Company;
            public bool Me;
            public Color Color;
            public double DLat, DLon, DHdg;          // displayed state (head-following ease)
            public double LastFrame;                 // previous Current() call, local seconds
            public bool Shown, HasHdg;
            public DateTime SeenUtc;
            public readonly List<Sample> S = new List<Sample>();
        }

        readonly Dictionary<string, Track> _t = new Dictionary<string, Track>();
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly Stopwatch _clock = Stopwatch.StartNew();

        // Label shown for the local player's own train.
        public string MeName = "Tú";
        /// <summary>
        /// Replaces any palette colour for the local train on every update.
        /// </summary>
        public static readonly Color MeColor = Color.FromArgb(120, 210, 150); // fixed look for own train

        // Extrapolation cap past the newest sample and the head-ease time constant — small:
        // this exists to absorb redraw jitter, not to smear.
        const double MaxExtrap = 3.0;
        const double Ease = 0.18;

        /// <summary>Distinct-id auto-colour rotation. Advances only when a new train is first
        /// seen, so trains that stay visible keep their colour when others come and go instead
        /// of everyone shifting every update.</summary>
        int _next;

        public void Clear() { _t.Clear(); }
        public int Count { get { return _t.Count; } }

        /// <summary>Ingests one snapshot of live rows. A row whose age didn't advance past the
        /// last sample is a duplicate report of data already banked — ignored.</summary>
        public void Update(List<LiveRow> rows)
        {
            double now = _clock.Elapsed.TotalSeconds;
            var seen = new HashSet<string>();
            foreach (var r in rows)
            {
                // Only the first row per id in a snapshot is used; rows without an id are ignored.
                if (string.IsNullOrEmpty(r.Id) || seen.Contains(r.Id)) continue;
                seen.Add(r.Id);
                if (!_t.TryGetValue(r.Id, out var tr))
                {
                    tr = new Track { Id = r.Id };
                    if (!_colors.TryGetValue(r.Id, out tr.Color))
                    {
                        tr.Color = LiveMates.Palette[_next++ % LiveMates.Palette.Length];
                        _colors[r.Id] = tr.Color;
                    }
                    _t[r.Id] = tr;
                }
                tr.Me = r.IsMe;
                if (tr.Me) tr.Color = MeColor;          // own train always green
                tr.Name = tr.Me ? MeName : (string.IsNullOrWhiteSpace(r.Name) ? "?" : r.Name.Trim());
                tr.Train = r.Train ?? "";
                tr.Company = r.Company;
                tr.SeenUtc = DateTime.UtcNow;

                // A missing or negative age counts as 0, meaning the sample is taken as current.
                double age = Math.Max(0, r.AgeS ?? 0);
                double t = now - age;                 // sample time on this client's clock
                var last = tr.S.Count > 0 ? tr.S[tr.S.Count - 1] : null;
                // A sample must be more than 1.5 s newer than the last one; otherwise it is
                // dropped as a repeat of banked data.
                if (last != null && t <= last.T + 1.5) continue;   // duplicate/older report
                var s = new Sample { T = t, Lat = r.Lat, Lon = r.Lon, Speed = r.SpeedKmh,
                                     Hdg = r.Heading ?? 0, HasHdg = r.Heading.HasValue };
                // A jump over 3 km means a new position, not motion; dropping history stops the
                // interpolation from drawing a streak between the two.
                if (last != null && LiveMates.Haversine(last.Lat, last.Lon, s.Lat, s.Lon) > 3000)
                {
                    tr.S.Clear();                     // teleport (new session): no phantom streak
                    tr.Shown = false;
                }
                tr.S.Add(s);
            }
            // Trains that dropped out of the snapshot.
            foreach (var id in new List<string>(_t.Keys))
                if (!seen.Contains(id)) _t.Remove(id);
        }

        /// <summary>Drops trains not refreshed for 30 seconds.</summary>
        public void Expire()
        {
            var cut = DateTime.UtcNow.AddSeconds(-30);
            foreach (var id in new List<string>(_t.Keys))
                if (_t[id].SeenUtc < cut) _t.Remove(id);
        }

        // Smallest signed angle from a to b, degrees.
        static double Turn(double a, double b) => ((b - a) % 360 + 540) % 360 - 180;

        // Renderable state of one track at sample-time `r`: linear between the bracketing
        // samples; past the newest one, a bounded constant-velocity dead reckon.
        static (double lat, double lon, double hdg, bool hasHdg, double speed) At(List<Sample> S, double r)
        {
            var first = S[0];
            // Before the first sample, or with only one sample, the track is held at that sample.
            if (S.Count == 1 || r <= first.T) return (first.Lat, first.Lon, first.Hdg, first.HasHdg, first.Speed);
            for (int i = 0; i + 1 < S.Count; i++)
            {
                var a = S[i]; var b = S[i + 1];
                if (r > b.T) continue;
                // Clamping the gap at 1 ms avoids dividing by zero when two samples share a
                // timestamp.
                double f = (r - a.T) / Math.Max(0.001, b.T - a.T);
                double h = a.HasHdg && b.HasHdg ? (a.Hdg + Turn(a.Hdg, b.Hdg) * f + 360) % 360
                                                : (b.HasHdg ? b.Hdg : a.Hdg);
                return (a.Lat + (b.Lat - a.Lat) * f, a.Lon + (b.Lon - a.Lon) * f, h,
                        a.HasHdg || b.HasHdg, a.Speed + (b.Speed - a.Speed) * f);
            }
            var last = S[S.Count - 1];
            var prev = S[S.Count - 2];
            double dt = last.T - prev.T;        // a late/stale report would fling the marker
            // Dead reckoning never projects more than 3 s past the newest sample.
            double add = Math.Min(r - last.T, MaxExtrap);
            // Samples closer than 0.5 s give too unstable a velocity, and under 1 km/h counts as
            // stopped, so the position is held.
            if (dt <= 0.5 || last.Speed < 1) return (last.Lat, last.Lon, last.Hdg, last.HasHdg, last.Speed);
            double k = add / dt;
            return (last.Lat + (last.Lat - prev.Lat) * k, last.Lon + (last.Lon - prev.Lon) * k,
                    last.Hdg, last.HasHdg, last.Speed);
        }

        /// <summary>Current display state of every tracked train, snapped onto the route
        /// polyline when it lies within 35 m of one, sorted with the local player first,
        /// then by name.</summary>
        public List<LiveMarker> Current(RouteMapData snapTo)
        {
            var res = new List<LiveMarker>(_t.Count);
            if (_t.Count == 0) return res;
            double now = _clock.Elapsed.TotalSeconds;
            // Rendering 7.5 s in the past normally leaves a newer sample to interpolate toward,
            // given reports arrive every few seconds.
            double rt = now - Delay;
            foreach (var tr in _t.Values)
            {
                if (tr.S.Count == 0) continue;
                var (la, lo, hg, has, sp) = At(tr.S, rt);
                if (snapTo != null && snapTo.Snap(la, lo, 35, out double sla, out double slo))
                { la = sla; lo = slo; }
                // Without a reported heading, derive one from the displayed movement.
                if (!has && tr.Shown && LiveMates.Haversine(tr.DLat, tr.DLon, la, lo) > 0.5)
                {
                    hg = LiveMates.Bearing(tr.DLat, tr.DLon, la, lo); has = true;
                }
                // After a long gap between frames, dtF is large and the ease factor f approaches
                // 1, so the marker jumps to the target.
                double dtF = tr.Shown ? Math.Max(0, now - tr.LastFrame) : 0;
                // The 2 km threshold is independent of the 3 km history reset in Update and
                // applies to the displayed position.
                if (!tr.Shown || LiveMates.Haversine(tr.DLat, tr.DLon, la, lo) > 2000)
                {   // first sight or teleport: snap, no glide across the map
                    tr.DLat = la; tr.DLon = lo; tr.DHdg = hg; tr.Shown = true;
                }
                else
                {
                    // With Ease 0.18 s, a 16 ms frame moves about 8.5% of the way toward the
                    // target, and 0.18 s of frames together cover about 63%.
                    double f = 1 - Math.Exp(-dtF / Ease);      // frame-rate-independent ease
                    tr.DLat += (la - tr.DLat) * f;
                    tr.DLon += (lo - tr.DLon) * f;
                    tr.DHdg = (tr.DHdg + Turn(tr.DHdg, hg) * f + 360) % 360;
                }
                // Once a heading has been known it stays marked as known; it is never cleared.
                if (has) tr.HasHdg = true;
                tr.LastFrame = now;
                // Keep a couple of samples behind the delayed clock (bracketing + dead-reckon
                // refresh), drop the rest.
                while (tr.S.Count > 2 && tr.S[1].T < rt - 2) tr.S.RemoveAt(0);
                res.Add(new LiveMarker
                {
                    Id = tr.Id, Name = tr.Name, Short = tr.Me ? tr.Name : LiveMates.ShortName(tr.Name),
                    Train = tr.Train, Company = tr.Company,
                    Lat = tr.DLat, Lon = tr.DLon, Heading = tr.DHdg, HasHeading = tr.HasHdg,
                    SpeedKmh = sp, Color = tr.Color, Me = tr.Me,
                });
            }
            // The local train comes first; the rest sort by name, ignoring case, using the current
            // culture.
            res.Sort((a, b) => a.Me != b.Me ? (a.Me ? -1 : 1)
                                            : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return res;
        }
    }
}
