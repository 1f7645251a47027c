/*
 * Builds the SelectOR settings window and runs the weather-file management that hangs off it. The
 * constructor creates all four pages (language and screen, controllers, graphics, weather) and
 * adds them to the form; ShowPage switches between them by toggling visibility. Controller-page
 * controls write to the shared AppPrefs and save on every change. A 30 ms timer is started at
 * construction and must be disposed on close, or explicitly when the form is never shown. The
 * weather methods edit draft lists of files and clouds and then call ClimaRefresh; the admin
 * dialog borrows the shared _climaAdminBox.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace SelectOR
{
    /// <summary>Ajustes: idioma y tamaño del HUD y, en pestañas propias, los mandos / palanca del tren,
    /// los gráficos y el clima.</summary>
    public sealed partial class SelectorSettingsDialog : Form
    {
        /// <summary>
        /// Uploads the given files one at a time into the weather draft and reports the outcome in
        /// _lblClimaAdmin. Each path ends up in one of two places: the rejected list, or the draft
        /// after a successful upload. Files identical to the Open Rails originals are only counted;
        /// they are still uploaded.
        /// </summary>
        public async System.Threading.Tasks.Task ClimaAddPaths(System.Collections.Generic.List<string> paths)
        {
            // Re-entry guard: a second call made while one is awaiting an upload returns at once
            // and does nothing.
            if (_climaBusy || !Supa.IsSuperadmin) return;
            _climaBusy = true;
            int added = 0, same = 0;
            var bad = new System.Collections.Generic.List<string>();
            try
            {
                for (int i = 0; i < paths.Count; i++)
                {
                    string p = paths[i];
                    // A null canonical name means the file name is not an accepted weather file;
                    // it is rejected before any read.
                    string name = ClimaFiles.CanonicalName(System.IO.Path.GetFileName(p));
                    _lblClimaAdmin.Text = string.Format(I18n.T("Subiendo {0} ({1} de {2})…"),
                        System.IO.Path.GetFileName(p), i + 1, paths.Count);
                    // The progress text has already been shown for this file, so a rejected name
                    // still counts in the "{1} de {2}" progress.
                    if (name == null) { bad.Add(System.IO.Path.GetFileName(p)); continue; }
                    byte[] data;
                    try { data = await System.IO.File.ReadAllBytesAsync(p); }
                    catch { bad.Add(name); continue; }              // el formato lo valida el servidor
                    string orig = ClimaFiles.OriginalPath(name);    // ¿byte a byte igual a la de Open Rails?
                    // The original is read synchronously and compared byte by byte. This only
                    // feeds the "same" counter in the final message.
                    if (orig != null && System.MemoryExtensions.SequenceEqual(
                            System.MemoryExtensions.AsSpan(System.IO.File.ReadAllBytes(orig)), data)) same++;
                    // On failure the server's error text is shown in brackets next to the name,
                    // and nothing is added to the draft.
                    var (file, err) = await ClimaFiles.UploadAsync(name, data);
                    if (err != null) { bad.Add(name + " (" + err + ")"); continue; }
                    // Removing the old entry before adding the new one keeps one draft item per
                    // name. A re-uploaded file moves to the end of the list.
                    _climaDraft.RemoveAll(f => f.name == name);
                    _climaDraft.Add(file);
                    added++;
                }
            }
            finally { _climaBusy = false; }
            // Runs after the finally block, so the busy flag is already cleared. If an exception
            // escapes the loop, neither the refresh nor the message happens.
            ClimaRefresh();
            string msg = string.Format(I18n.T("{0} añadida(s)."), added);
            if (same > 0) msg += " " + string.Format(I18n.T("({0} igual(es) que las de Open Rails)"), same);
            // At most four rejects are listed. For example, with six bad files the first four are
            // joined with ", " and "…" is added.
            if (bad.Count > 0)
                msg += " " + I18n.T("No valen:") + " " + string.Join(", ", System.Linq.Enumerable.Take(bad, 4))
                    + (bad.Count > 4 ? "…" : "");
            _lblClimaAdmin.Text = msg;
        }

        /// <summary>
        /// Toggles the selected row of the admin list between kept and removed. State 2 restores
        /// the published entry into the draft; any other state drops it from the draft. Cloud rows,
        /// identified by CloudSha, go through the cloud draft instead of the file draft.
        /// </summary>
        void ClimaRemoveSelected()
        {
            var r = _climaAdminList.Selected;
            if (r == null)
            {
                _lblClimaAdmin.Text = I18n.T("Elige una imagen de la lista."); return;
            }
            // Cloud rows are handled separately and return early, so the file draft below is never
            // touched for them.
            if (r.CloudSha != null)
            {
                if (r.State == 2) // marcada para quitar → se recupera tal cual estaba
                    _climaDraftClouds.Add(System.Linq.Enumerable.First(_climaPub.clouds, c => c.sha == r.CloudSha));
                else // nueva en el borrador → simplemente no se sube
                    _climaDraftClouds.RemoveAll(c => c.sha == r.CloudSha);
                ClimaRefresh();
                return;
            }
            if (r.State == 2)
            {
                // The restored item is the published one, looked up by name in _climaPub. It is
                // appended, so it lands after the other draft items.
                var orig = System.Linq.Enumerable.First(_climaPub.files, x => x.name == r.Name);
                _climaDraft.Add(orig);
            }
            else _climaDraft.RemoveAll(f => f.name == r.Name);
            ClimaRefresh();
        }

        // ── página de administración del clima ───────────────────────
        void ClimaAdminDialog()
        {
            // The dialog is disposed when the method ends. Its content is the long-lived
            // _climaAdminBox, not controls built here.
            using var dlg = new Form
            {
                Text = I18n.T("Gestionar el clima"), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = false, ClientSize = new System.Drawing.Size(Theme.Px(720), Theme.Px(440)),
                BackColor = Theme.Bg,
            };
            DialogKit.Dress(dlg, true);
            var footer = new DialogKit.Footer();
            var close = DialogKit.Primary(I18n.T("Cerrar"), 130);
            close.Click += (s, e) => dlg.Close();
            footer.AddRight(close);
            // The box is taken out again in FormClosing. Disposing a form disposes its child
            // controls, so removing it first keeps the shared box usable for the next opening.
            dlg.Controls.Add(_climaAdminBox); // reparentado al diálogo y quitado al cerrar
            dlg.Controls.Add(footer);
            DialogKit.Crown(dlg, I18n.T("Gestionar el clima"), I18n.T("Lo que reciben los usuarios con el clima activado."), "⛅");
            dlg.FormClosing += (s, e) => dlg.Controls.Remove(_climaAdminBox);
            // Refreshes the list before showing, so it reflects the current draft. ShowDialog then
            // blocks until Close is pressed or the window is closed.
            ClimaRefresh();
            dlg.ShowDialog(ClimaOwner);
        }

        /// <summary>
        /// Owner for the admin dialog: the window passed to OpenClimaAdmin when there is one,
        /// otherwise this settings form.
        /// </summary>
        System.Windows.Forms.IWin32Window ClimaOwner => _climaOwner ?? this;

        /// <summary>Abre solo la gestión del clima, como owner el que se indique.</summary>
        public static async System.Threading.Tasks.Task OpenClimaAdmin(System.Windows.Forms.IWin32Window owner, AppPrefs prefs)
        {
            // Builds a whole settings dialog only to reach the weather state and admin box. The
            // settings form itself is never shown.
            if (!Supa.IsSuperadmin) return;
            using var d = new SelectorSettingsDialog(prefs, "clima") { _climaOwner = owner };
            // Load failures are swallowed, so the admin dialog still opens, with whatever state
            // loading left behind.
            try { await d.ClimaLoad(); } catch { }
            d.ClimaAdminDialog();
            // The constructor started _tick. Because the form is never shown, OnFormClosed never
            // runs, so the timer is released here.
            d._tick.Dispose(); // el formulario no se muestra, así que OnFormClosed no llega a ejecutarse
        }

        /// <summary>Qué hay publicado. En caché (no pregunta a internet).</summary>
        public static string ClimaSummary()
        {
            // Reads only the locally cached manifest; a null result means nothing is cached.
            ClimaFiles.Manifest m = ClimaFiles.LoadCached();
            if (m == null) return I18n.T("Sin clima publicado");
            // If the manifest date does not parse, the date part is left empty and the separators
            // remain.
            string fecha = System.DateTime.TryParse(m.date, out var d)
                ? d.ToLocalTime().ToString("d MMM yyyy", I18n.Culture) : "";
            return string.Format(I18n.T("Clima n.º {0} · {1}"), m.ver, fecha)
                + " · " + string.Format(I18n.T("{0} imagen(es) en el clima"), m.files.Count);
        }

        /// <summary>
        /// Values under 1 MiB are shown as whole KB, with a minimum of 1. For example, 500 bytes
        /// gives "1 KB" and 5000 bytes gives "4 KB". Larger values get one decimal in MB with the
        /// UI culture's separator, so 1572864 bytes gives 1.5.
        /// </summary>
        static string FmtBytes(long b) => b < 1024L * 1024
            ? System.Math.Max(1, b / 1024) + " KB"
            : (b / 1048576.0).ToString("0.0", I18n.Culture) + " MB";

        /// <summary>
        /// The same list object held in the preferences, so Clear or Add here changes the prefs
        /// directly. The constructor guarantees it is not null.
        /// </summary>
        public System.Collections.Generic.List<JoyBinding> Bindings => _prefs.JoyBindings;

        /// <summary>
        /// Working copy of the published weather files; the add and remove methods edit it, and
        /// ClimaRefresh shows it.
        /// </summary>
        System.Collections.Generic.List<ClimaFiles.Item> _climaDraft = new System.Collections.Generic.List<ClimaFiles.Item>(); // publicados primero, añadidos al final
        System.Collections.Generic.List<Joy.Device> _devs = new System.Collections.Generic.List<Joy.Device>();
        /// <summary>
        /// Per-device state keyed by device key. Enumerate adds missing keys and never removes old
        /// ones.
        /// </summary>
        System.Collections.Generic.Dictionary<string, Joy.State> _st = new System.Collections.Generic.Dictionary<string, Joy.State>();
        string _status;
        /// <summary>
        /// UTC time of the last Enumerate call; MinValue until the first one.
        /// </summary>
        DateTime _enumAt = DateTime.MinValue;

        // captura en curso
        readonly System.Collections.Generic.Dictionary<string, float[]> _capBase = new System.Collections.Generic.Dictionary<string, float[]>();
        readonly System.Collections.Generic.Dictionary<string, ulong> _capBtnBase = new System.Collections.Generic.Dictionary<string, ulong>();

        System.Windows.Forms.Timer _previewTimer;
        readonly System.Collections.Generic.List<RoundButton> _presetBtns = new System.Collections.Generic.List<RoundButton>();

        /// <summary>
        /// Each graphics slider is stored with the getter and setter that link it to its value.
        /// </summary>
        readonly System.Collections.Generic.List<(GfxSlider s, Func<double> get, Action<double> set)> _sliders
            = new System.Collections.Generic.List<(GfxSlider, Func<double>, Action<double>)>();

        /// <summary>
        /// Cloud counterpart of _climaDraft; ClimaRemoveSelected adds to it and removes from it by
        /// sha.
        /// </summary>
        System.Collections.Generic.List<ClimaFiles.Cloud> _climaDraftClouds = new System.Collections.Generic.List<ClimaFiles.Cloud>();
        System.Collections.Generic.HashSet<string> _cloudsLoading = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// An optional page key picks the tab shown first; a null key opens "general".
        /// </summary>
        public SelectorSettingsDialog(AppPrefs prefs, string page = null)
        {
            // Guarantees a bindings list before anything reads Bindings.
            _prefs = prefs; if (prefs.JoyBindings == null) prefs.JoyBindings = new System.Collections.Generic.List<JoyBinding>();
            Text = I18n.T("Ajustes de SelectOR"); BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = Theme.Font(9.5f); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            // Height is the screen working area minus 60, clamped between Theme.Px(600) and
            // Theme.Px(800). With no primary screen, 900 − 60 = 840 is used, which the clamp
            // brings down to Theme.Px(800).
            ClientSize = new System.Drawing.Size(Theme.Px(1040),
                Math.Min(Theme.Px(800), Math.Max(Theme.Px(600), (System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea.Height ?? 900) - 60)));
            DialogKit.Dress(this, true); KeyPreview = true;

            var stripe = new LiveryStripe { Dock = DockStyle.Top };
            var header = new DialogKit.Header(I18n.T("Ajustes de SelectOR"), I18n.T("Idioma, tamaño del HUD, tus mandos, los gráficos y el clima de Open Rails"), "🎛");

            // Pestañas: cuatro "hojas" que se alternan mostrando u ocultando.
            var tabs = new System.Windows.Forms.Panel { Dock = DockStyle.Top, Height = Theme.Px(52), BackColor = Theme.Bg, Padding = new System.Windows.Forms.Padding(Theme.Px(20), Theme.Px(12), Theme.Px(20), 0) };
            _tabJoy = DialogKit.Fit(DialogKit.Secondary(I18n.T("Mandos"), 130), 130);
            _tabGfx = DialogKit.Fit(DialogKit.Secondary(I18n.T("Gráficos"), 130), 130);
            _tabClima = DialogKit.Fit(DialogKit.Secondary(I18n.T("Clima"), 130), 130);
            _tabGen = DialogKit.Fit(DialogKit.Secondary(I18n.T("Idioma y pantalla"), 130), 150);
            // Heights are set first, and each tab is then placed right after the previous one's
            // Right edge. Changing a tab's width therefore shifts all the tabs after it.
            _tabGfx.Height = _tabClima.Height = _tabJoy.Height = _tabGen.Height = Theme.Px(36);
            _tabGen.Location = new System.Drawing.Point(Theme.Px(20), Theme.Px(12));
            _tabJoy.Location = new System.Drawing.Point(_tabGen.Right + Theme.Px(8), Theme.Px(12));
            _tabGfx.Location = new System.Drawing.Point(_tabJoy.Right + Theme.Px(8), Theme.Px(12));
            _tabClima.Location = new System.Drawing.Point(_tabGfx.Right + Theme.Px(8), Theme.Px(12));
            // ShowPage treats any key other than graficos, clima or general as the controller
            // page.
            _tabGen.Click += (s, e) => ShowPage("general");
            _tabJoy.Click += (s, e) => ShowPage("mandos");
            _tabGfx.Click += (s, e) => ShowPage("graficos");
            _tabClima.Click += (s, e) => ShowPage("clima");
            tabs.Controls.Add(_tabGen); tabs.Controls.Add(_tabJoy); tabs.Controls.Add(_tabGfx); tabs.Controls.Add(_tabClima);

            // ── página de mandos ───────────────────────────────
            var joyPage = new System.Windows.Forms.Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg,
                Padding = new System.Windows.Forms.Padding(Theme.Px(20), Theme.Px(12), Theme.Px(20), Theme.Px(8)) };
            var top = new System.Windows.Forms.Panel { Dock = DockStyle.Top, Height = Theme.Px(40), BackColor = Theme.Bg };
            _chkOn = new ThemeCheck { Text = I18n.T("Usar mis mandos al conducir"), Checked = _prefs.JoyEnabled, AutoSize = false, Location = new System.Drawing.Point(0, Theme.Px(6)), Font = Theme.Font(10, System.Drawing.FontStyle.Bold) };
            _chkOn.Size = new System.Drawing.Size(System.Windows.Forms.TextRenderer.MeasureText(_chkOn.Text, _chkOn.Font).Width + Theme.Px(40), Theme.Px(28));
            _chkOn.CheckedChanged += (s, e) => { _prefs.JoyEnabled = _chkOn.Checked; Save(); };
            var btnFind = DialogKit.Fit(DialogKit.Secondary(I18n.T("Buscar mandos"), 130), 140); btnFind.Height = Theme.Px(32); btnFind.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            // Re-enumerates devices and puts the count in _status.
            btnFind.Click += (s, e) => { Enumerate(); _status = _devs.Count == 0 ? I18n.T("No hay ningún mando conectado.") : string.Format(I18n.T("{0} mando(s) conectado(s)."), _devs.Count); };
            top.Controls.Add(_chkOn); top.Controls.Add(btnFind);
            // Re-anchors the search button to the right edge whenever the top bar lays out, for
            // example after a resize.
            top.Layout += (s, e) => btnFind.Location = new System.Drawing.Point(top.ClientSize.Width - btnFind.Width, Theme.Px(4));

            _devView = new DevicesView { Dock = DockStyle.Top, Height = Theme.Px(150), Owner2 = this };

            // Dos columnas: a la izquierda las palancas (y el cuadrante de 3)
            // y los botones a la derecha.
            var cols = new System.Windows.Forms.TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, ColumnCount = 2, RowCount = 1, Padding = new System.Windows.Forms.Padding(0, Theme.Px(10), 0, 0) };
            cols.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60));
            cols.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40));
            var axCol = new System.Windows.Forms.Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = new System.Windows.Forms.Padding(0, 0, Theme.Px(10), 0) };
            var btCol = new System.Windows.Forms.Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = new System.Windows.Forms.Padding(Theme.Px(10), 0, 0, 0) };

            var lblAx = SectionLabel(I18n.T("PALANCAS"));
            _btnQuick = DialogKit.Fit(DialogKit.Secondary(I18n.T("Cuadrante de 3 palancas: asignar"), 130), 120); _btnQuick.Height = Theme.Px(30); _btnQuick.Dock = DockStyle.Bottom;
            _btnQuick.Click += (s, e) => QuickQuadrant();
            _axes = new RowsView { Dock = DockStyle.Fill };
            _axes.ChipClick += AxisChip;
            // WinForms docks the last-added control first. So the section label takes the top, the
            // quadrant button the bottom, and _axes fills what is left.
            axCol.Controls.Add(_axes); axCol.Controls.Add(_btnQuick); axCol.Controls.Add(lblAx);

            var lblBt = SectionLabel(I18n.T("BOTONES"));
            _btnAddButton = DialogKit.Fit(DialogKit.Primary(I18n.T("Asignar un botón"), 170), 160); _btnAddButton.Height = Theme.Px(34); _btnAddButton.Dock = DockStyle.Top;
            _btnAddButton.Click += (s, e) => StartCapture(null, true);
            var btnsSep = new System.Windows.Forms.Panel { Dock = DockStyle.Top, Height = Theme.Px(8), BackColor = Theme.Bg };
            // Same ordering as above: label on top, then the add button, then an 8-pixel gap, with
            // the list filling the rest.
            _buttons = new RowsView { Dock = DockStyle.Fill, Empty = I18n.T("Ningún botón asignado. Pulsa «Asignar un botón» y luego el botón del mando.") };
            _buttons.ChipClick += ButtonChip;
            btCol.Controls.Add(_buttons); btCol.Controls.Add(btnsSep); btCol.Controls.Add(_btnAddButton); btCol.Controls.Add(lblBt);

            cols.Controls.Add(axCol, 0, 0); cols.Controls.Add(btCol, 1, 0);

            // Radio de la sala: la tecla «pulsar para hablar» y los dispositivos de audio.
            // Vive en la página de mandos — es la misma idea: algo que se maneja sin agarrar el ratón.
            var radio = new System.Windows.Forms.Panel { Dock = DockStyle.Top, Height = Theme.Px(40), BackColor = Theme.Bg };
            var radioLbl = new EmojiLabel { Text = "📻  " + I18n.T("Radio de la sala · tecla para hablar (mantener):"), AutoSize = true,
                ForeColor = Theme.Text, BackColor = Theme.Bg, Font = Theme.Font(9.5f), Location = new System.Drawing.Point(0, Theme.Px(10)) };
            var radioKey = DialogKit.Combo(); radioKey.Width = Theme.Px(300);
            foreach (var rk in RoomRadio.Keys) radioKey.Items.Add(I18n.T(rk.name));
            // A missing RadioKey defaults to "RControl". An id not found in RoomRadio.Keys gives
            // -1, which is raised to 0.
            radioKey.SelectedIndex = System.Math.Max(0, System.Array.FindIndex(RoomRadio.Keys, k => k.id == (_prefs.RadioKey ?? "RControl")));
            // The index guard skips the -1 that the combo reports when its selection is cleared.
            radioKey.SelectedIndexChanged += (s, e) => { if (radioKey.SelectedIndex >= 0) { _prefs.RadioKey = RoomRadio.Keys[radioKey.SelectedIndex].id; Save(); } };
            radio.Controls.Add(radioLbl); radio.Controls.Add(radioKey);
            radio.Layout += (s, e) => radioKey.Location = new System.Drawing.Point(radioLbl.Right + Theme.Px(10), Theme.Px(6));
            var audio = new System.Windows.Forms.Panel { Dock = DockStyle.Top, Height = Theme.Px(40), BackColor = Theme.Bg };
            var micLbl = new System.Windows.Forms.Label { Text = I18n.T("Micrófono:"), AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Bg, Font = Theme.Font(9.5f) };
            var outLbl = new System.Windows.Forms.Label { Text = I18n.T("Salida:"), AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Bg, Font = Theme.Font(9.5f) };
            var mic = DialogKit.Combo(); mic.Width = Theme.Px(300);
            var spk = DialogKit.Combo(); spk.Width = Theme.Px(300);
            FillDev(mic, RadioAudio.InputNames(), _prefs.RadioMic);
            FillDev(spk, RadioAudio.OutputNames(), _prefs.RadioOut);
            // Index 0 is the Windows default entry, stored as null; any other index stores the
            // device name.
            mic.SelectedIndexChanged += (s, e) => { _prefs.RadioMic = mic.SelectedIndex <= 0 ? null : mic.SelectedItem as string; Save(); };
            spk.SelectedIndexChanged += (s, e) => { _prefs.RadioOut = spk.SelectedIndex <= 0 ? null : spk.SelectedItem as string; Save(); };
            var tip = new ToolTip();
            tip.SetToolTip(mic, I18n.T("Se aplica la próxima vez que entres en la sala o abras el puesto de mando."));
            tip.SetToolTip(spk, I18n.T("Se aplica la próxima vez que entres en la sala o abras el puesto de mando."));
            audio.Controls.Add(micLbl); audio.Controls.Add(mic); audio.Controls.Add(outLbl); audio.Controls.Add(spk);
            audio.Layout += (s, e) =>
            {
                micLbl.Location = new System.Drawing.Point(Theme.Px(22), Theme.Px(10));
                mic.Location = new System.Drawing.Point(micLbl.Right + Theme.Px(10), Theme.Px(6));
                outLbl.Location = new System.Drawing.Point(mic.Right + Theme.Px(18), Theme.Px(10));
                spk.Location = new System.Drawing.Point(outLbl.Right + Theme.Px(10), Theme.Px(6));
            };

            // Added in reverse visual order, so top, radio, audio and the device view stack from
            // the top, with the columns filling below.
            joyPage.Controls.Add(cols); joyPage.Controls.Add(_devView); joyPage.Controls.Add(audio); joyPage.Controls.Add(radio); joyPage.Controls.Add(top);

            var footer = new DialogKit.Footer();
            var close = DialogKit.Primary(I18n.T("Cerrar"), 140);
            close.Click += (s, e) => Close();
            var reset = _reset = DialogKit.Secondary(I18n.T("Quitar todo"), 140);
            // Asks first; only Yes clears every binding, saves and rebuilds the rows.
            reset.Click += (s, e) => { if (ThemedBox.Show(this, I18n.T("¿Quitar todas las asignaciones de palancas y botones?"), "SelectOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 0) != DialogResult.Yes) return; Bindings.Clear(); Save(); Rebuild(); };

            _lblStatus = new System.Windows.Forms.Label { AutoSize = false, Width = Theme.Px(560), ForeColor = Theme.AccentHi, BackColor = Theme.Surface, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = Theme.Font(9.5f, System.Drawing.FontStyle.Bold) };

            footer.AddRight(close, reset); footer.AddLeft(_lblStatus);
            _pageJoy = joyPage;
            _pageGfx = BuildGfxPage();
            _pageClima = BuildClimaPage();
            _pageGen = BuildGeneralPage();
            // All pages sit in the same fill area, and only visibility separates them. The stripe,
            // header and tabs are added last so they dock at the very top, in that order.
            Controls.Add(_pageGen); Controls.Add(_pageClima); Controls.Add(_pageGfx); Controls.Add(joyPage);
            Controls.Add(footer); Controls.Add(tabs); Controls.Add(header); Controls.Add(stripe);
            ShowPage(page ?? "general");

            // Needs _devView, created above, because Enumerate writes its devices and height.
            Enumerate(); Rebuild();
            // Polls every 30 ms for as long as the form lives. OnFormClosed stops and disposes it.
            _tick = new System.Windows.Forms.Timer { Interval = 30 }; _tick.Tick += (s, e) => Tick(); _tick.Start();
            // Escape is caught only during an axis or button capture. KeyPreview, set earlier,
            // lets the form see the key before the focused control does.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && (_capAxis != null || _capButton)) { StopCapture(I18n.T("Cancelado.")); e.Handled = true; } };

            // Fills a device combo with the Windows default first, then the given names. A saved
            // device that is no longer present is appended, so the choice is kept. For example,
            // names [A, B] and saved "C" give [default, A, B, C] with index 3 selected.
            void FillDev(System.Windows.Forms.ComboBox cb, System.Collections.Generic.List<string> names, string cur)
            {
                cb.Items.Clear();
                cb.Items.Add(I18n.T("Predeterminado de Windows"));
                foreach (var name in names) cb.Items.Add(name);
                if (!string.IsNullOrEmpty(cur) && !names.Contains(cur)) cb.Items.Add(cur);
                cb.SelectedIndex = string.IsNullOrEmpty(cur) ? 0 : Math.Max(0, cb.Items.IndexOf(cur));
            }
        }

        /// <summary>Muestra una pestaña y deja las demás bajo ella, ocultas.</summary>
        public void ShowPage(string page)
        {
            // Exactly one page ends up visible; an unknown key selects the controller page.
            bool gfx = page == "graficos", clima = page == "clima", gen = page == "general", joy = !gfx && !clima && !gen;
            _pageGfx.Visible = gfx; _pageClima.Visible = clima;
            _pageJoy.Visible = joy; _pageGen.Visible = gen;
            if (_reset != null) _reset.Visible = joy;
            // Repaints a tab button in the accent colours when active and in the neutral surface
            // colours when not.
            void Paint(RoundButton b, bool on)
            {
                b.BaseColor = on ? Theme.Accent : Theme.Surface2; b.HoverColor = on ? Theme.AccentHi : Theme.SurfaceHi;
                b.TextColor = on ? System.Drawing.Color.White : Theme.Text; b.Invalidate();
            }
            Paint(_tabGen, gen); Paint(_tabJoy, joy); Paint(_tabGfx, gfx); Paint(_tabClima, clima);
            _status = null; // el texto de estado pertenece a la página donde se dijo
        }

        static System.Windows.Forms.Label SectionLabel(string t) => new System.Windows.Forms.Label { Text = t, Dock = DockStyle.Top, Height = Theme.Px(26), ForeColor = Theme.Subtle, BackColor = Theme.Bg, Font = Theme.Font(8.5f, System.Drawing.FontStyle.Bold) };

        /// <summary>
        /// Save errors are ignored, so a failed write never interrupts the UI.
        /// </summary>
        void Save() { try { _prefs.Save(); } catch { } }
        /// <summary>
        /// Stops the timer before saving, so no further Tick runs during or after the final save.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { _tick.Stop(); _tick.Dispose(); try { _previewTimer?.Dispose(); } catch { } Save(); base.OnFormClosed(e); }

        /// <summary>
        /// Refreshes the device list and creates state entries for new keys. The view is sized for
        /// at most three rows: 60 with no devices, otherwise min(3, n) × 62 + 12. For example, two
        /// devices give 136 and five give 198, in Theme.Px units.
        /// </summary>
        void Enumerate() { _devs = Joy.Source.Enumerate(); _enumAt = DateTime.UtcNow; foreach (var d in _devs) if (!_st.ContainsKey(d.Key)) _st[d.Key] = new Joy.State(); _devView.Devices = _devs; _devView.Height = Theme.Px(_devs.Count == 0 ? 60 : Math.Min(3, _devs.Count) * 62 + 12); }
        /// <summary>
        /// Linear search of the last enumerated devices; returns null when the key is not
        /// connected.
        /// </summary>
        Joy.Device Dev(string key) { foreach (var d in _devs) if (d.Key == key) return d; return null; }
    }
}
