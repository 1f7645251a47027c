namespace SelectOR
{
    // «Salidas programadas»: la cartelera (SchedBoard) con las salidas del horario de la sala en la ruta elegida.
    public sealed partial class MainMenuForm
    {
        void OpenSalidas()
        {
            if (RouteDir == null) return;
            string route = RouteIds.IdOf(RouteDir);
            // el programa no tiene dibujo 2D de las composiciones: la cartelera pone el suyo
            var board = new SchedBoard { Dock = DockStyle.Fill, Hint = route, ImageLoader = r => Task.FromResult<string>(null) };
            var f = new Form { Text = I18n.T("Salidas programadas"), StartPosition = FormStartPosition.CenterParent, Size = new Size(Theme.Px(1100), Theme.Px(640)) };
            DialogKit.Dress(f, true);
            f.Controls.Add(board);
            // las filas siguen al reloj: cada medio minuto se vuelve a leer el horario
            var tick = new Timer { Interval = 30000 };
            async void Fill()
            {
                var (rows, err) = await Salidas(route, DateTime.Now);
                if (board.IsDisposed) return;
                board.EmptyText = err ?? I18n.T("No hay salidas en el horario de la sala.");
                board.SetRows(rows);
            }
            tick.Tick += (s, e) => Fill();
            f.Shown += (s, e) => { Fill(); tick.Start(); };
            f.FormClosed += (s, e) => tick.Dispose();
            f.Show(this);
        }

        /// <summary>Las filas de la cartelera con los servicios del horario de la sala (room_ai_services_list).</summary>
        public static async Task<(List<SchedBoard.Row> Rows, string Error)> Salidas(string route, DateTime now)
        {
            var (json, err) = await Supa.RpcAsync("room_ai_services_list", new { p_route = route });
            return (err != null ? new List<SchedBoard.Row>() : SalidasRows(HorarioSalaForm.Parse(json), now), err);
        }

        /// <summary>Cada salida (primera, cada, última) de los servicios activos una vez, en orden: el horario es
        /// el mismo cada día, y cada salida cae ayer, hoy o mañana entre una hora antes de ahora y 23 h después.</summary>
        public static List<SchedBoard.Row> SalidasRows(IEnumerable<HorarioSalaForm.Service> svcs, DateTime now)
        {
            var rows = new List<(DateTime T, SchedBoard.Row R)>();
            foreach (var s in svcs.Where(x => x.Active))
            {
                // como HorarioCheck: sin primera no sale; última antes de la primera, una sola salida
                int first = HorarioCheck.Hms(s.First), last = Math.Max(first, HorarioCheck.Hms(s.Last)), step = Math.Max(0, s.Every) * 60;
                if (first < 0) continue;
                for (int d = first; d <= last; d += step)
                {
                    var t = now.Date.AddSeconds(d);
                    if (t < now.AddHours(-1)) t = t.AddDays(1);
                    else if (t >= now.AddHours(23)) t = t.AddDays(-1);
                    rows.Add((t, SalidaRow(s, t, now)));
                    if (step <= 0) break;
                }
            }
            return rows.OrderBy(x => x.T).Select(x => x.R).ToList();
        }

        static SchedBoard.Row SalidaRow(HorarioSalaForm.Service s, DateTime t, DateTime now)
        {
            // en andén desde 2 min antes (cuando aparece el tren IA) hasta 1 min después de su hora
            var u = t - now;
            bool past = u.TotalMinutes < -1, on = !past && u.TotalMinutes <= 2;
            var stops = HorarioServicioForm.StopsOf(s.Stops);
            return new SchedBoard.Row
            {
                Id = s.Id + "@" + t.ToString("yyyyMMddHHmm"), Time = t.ToString("HH:mm"),
                Day = I18n.T(t.Date == now.Date ? "hoy" : t.Date > now.Date ? "mañana" : "ayer"), NextDay = t.Date > now.Date,
                UntilLabel = I18n.T(u.Ticks >= 0 ? "en" : "hace"), UntilTime = $"{(int)u.Duration().TotalHours}:{u.Duration().Minutes:00}",
                Past = past, Now = on,
                Route = s.Origin + " → " + s.Destination,
                Path = s.Stops == "ninguna" ? I18n.T("Sin paradas intermedias") : stops.Any() ? string.Join(" · ", stops) : I18n.T("En todas las estaciones"),
                Note = I18n.T(SalaServiceName(s.Kind)),
                HasTrain = s.Consist.Length > 0, Train = s.Consist, Kind = s.Kind == "mercancias" ? "freight" : "pax",
                State = past ? "past" : on ? "now" : "coming",
                StateText = I18n.T(past ? "Salido" : on ? "En andén" : "Previsto"),
                StateColor = past ? Color.FromArgb(138, 143, 148) : on ? Color.FromArgb(120, 220, 120) : Color.FromArgb(255, 196, 64),
                Who = s.Name,
            };
        }
    }
}
