namespace SelectOR
{
    // Conducir in the main window: the own train that the simulator reports through the link
    // (Drive.Link) while it runs, and its trail.
    public sealed partial class MainMenuForm
    {
        readonly DriveTrail _trail = new DriveTrail();
        /// <summary>The own train's last fix while driving, null when not: place, heading, speed
        /// (from the last two fixes) and when it came.</summary>
        (double Lat, double Lon, double Heading, double Kmh, DateTime At)? _own;
        /// <summary>After each new fix of the own train, on this window's thread.</summary>
        event Action OwnFix;

        async void DriveRoute()
        {
            if (RouteDir == null || Drive.Running) return;
            _drive.Enabled = false;
            _trail.Clear(); _own = null;
            try
            {
                var run = Drive.RunAsync(RouteDir, _prefs);
                var link = Drive.Link;
                Action changed = () => { if (IsHandleCreated) BeginInvoke(new Action(() => OnLink(link))); };
                if (link != null) link.Changed += changed;
                try { await run; _map.Status = ""; }
                finally { if (link != null) link.Changed -= changed; _own = null; _map.Invalidate(); }
            }
            catch (Exception ex) { ThemedBox.Show(this, ex.Message, I18n.T("Conducir"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { _drive.Enabled = true; }
        }

        /// <summary>The link reported: the own train (the first one) in latitude/longitude.</summary>
        void OnLink(LocalMapLink link)
        {
            if (!Drive.Running || link.Trains.Count == 0) { _map.Invalidate(); return; }
            var (_, _, _, x, y, heading, _) = link.Trains[0];
            if (!OrGeo.TryLatLon(x, y, out var lat, out var lon)) return;
            var now = DateTime.UtcNow;
            double kmh = 0;
            if (_own is { } o)
            {
                if (o.Lat == lat && o.Lon == lon) kmh = (now - o.At).TotalSeconds < 10 ? o.Kmh : 0;
                else kmh = LiveMates.Haversine(o.Lat, o.Lon, lat, lon) / Math.Max((now - o.At).TotalSeconds, 0.1) * 3.6;
                if (o.Lat == lat && o.Lon == lon && kmh == o.Kmh) { _map.Invalidate(); return; }
            }
            _own = (lat, lon, heading, kmh, now);
            _trail.Add(lat, lon);
            OwnFix?.Invoke();
            _map.Invalidate();
        }
    }
}
