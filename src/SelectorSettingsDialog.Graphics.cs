/*
 * Builds and drives the graphics settings page and the cloud-texture part of the weather page,
 * plus small event handlers and a row-list control. On the graphics page, preset buttons, seven
 * sliders and an edge-smoothing checkbox write straight into _prefs, call Save, and redraw a
 * preview bitmap made by ReShadeFiles.Preview. The _gfxLoading flag lets code set the controls
 * without that counting as a user edit. For clouds, the list shown comes from the public manifest
 * or, for a superadmin, an editable draft. Picking a cloud saves the choice, downloads the file if
 * it is not cached, then refreshes the picker and the preview group; _cloudsLoading and _climaBusy
 * stop the same download or upload batch from running twice at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelectOR
{
    // Pestañas de ajustes: General, Mandos, Gráficos y Clima.
    public sealed partial class SelectorSettingsDialog : Form
    {
        /// <summary>
        /// Creates the graphics page, starting hidden, and fills its fields (_chkGfx, _chkAA,
        /// _sliders, _presetBtns, _preview, _previewTimer). Docked controls are added bottom-up:
        /// the strip added last docks first and takes the top edge. So the finished page reads,
        /// from the top: enable checkbox, people checkbox, note, optional CyzyRails notice,
        /// warning, presets, then the split with sliders and preview filling the rest.
        /// </summary>
        Panel BuildGfxPage()
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg,
                Padding = new Padding(Theme.Px(20), Theme.Px(12), Theme.Px(20), Theme.Px(8)), Visible = false };

            var top = new Panel { Dock = DockStyle.Top, Height = Theme.Px(40), BackColor = Theme.Bg };
            _chkGfx = new ThemeCheck { Text = I18n.T("Mejorar los gráficos de Open Rails con ReShade"), Checked = _prefs.GfxEnabled,
                AutoSize = false, Location = new Point(0, Theme.Px(6)), Font = Theme.Font(10f, FontStyle.Bold) };
            // AutoSize is off, so the width is the measured caption plus room for the check box
            // and its gap, and the whole caption stays clickable.
            _chkGfx.Size = new Size(TextRenderer.MeasureText(_chkGfx.Text, _chkGfx.Font).Width + Theme.Px(40), Theme.Px(28));
            // Switching the feature on or off also enables or disables every graphics control and
            // dims the preview, through UpdateGfxState.
            _chkGfx.CheckedChanged += delegate { _prefs.GfxEnabled = _chkGfx.Checked; Save(); UpdateGfxState(); RenderPreview(); };
            var ver = new Label { Text = "ReShade 6.8.0 · " + I18n.T("incluido en SelectOR"), AutoSize = true, ForeColor = Theme.Subtle, BackColor = Theme.Bg,
                Font = Theme.Font(8.5f), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            top.Controls.Add(_chkGfx); top.Controls.Add(ver);

            var people = new Panel { Dock = DockStyle.Top, Height = Theme.Px(34), BackColor = Theme.Bg };
            var chkPeople = new ThemeCheck { Text = I18n.T("Gente en los andenes que sube y baja del tren"), Checked = _prefs.GenteAndenes,
                AutoSize = false, Location = new Point(0, Theme.Px(4)), Font = Theme.Font(9.5f) };
            chkPeople.Size = new Size(TextRenderer.MeasureText(chkPeople.Text, chkPeople.Font).Width + Theme.Px(40), Theme.Px(28));
            // This option is only stored. It has no effect on the preview.
            chkPeople.CheckedChanged += delegate { _prefs.GenteAndenes = chkPeople.Checked; Save(); };
            people.Controls.Add(chkPeople);
            // Keeps the version label pinned to the right edge of the strip on every layout pass,
            // so it follows window resizes.
            top.Layout += delegate { ver.Left = top.ClientSize.Width - ver.Width; ver.Top = (40 - ver.Height) / 2 - Theme.Px(4); };

            var note = new Label { Dock = DockStyle.Top, Height = Theme.Px(40), ForeColor = Theme.Subtle, BackColor = Theme.Bg,
                Font = Theme.Font(8.75f),
                Text = I18n.T("Se pone junto a Open Rails solo mientras conduces desde SelectOR y se quita al volver. Vale desde la próxima vez que conduzcas. Dentro del juego: Inicio abre el menú de ReShade y Bloq Despl activa o quita los efectos.") };

            // CYZYRails ya trae su bloom y su tono propios.
            Panel cyzyPanel = null;
            // The notice panel exists only when OrFlavor.IsCyzy reports that flavour for the
            // folder in ReShadeFiles.OrDir. Otherwise cyzyPanel stays null and is skipped when the
            // page is assembled.
            if (OrFlavor.IsCyzy(ReShadeFiles.OrDir))
            {
                cyzyPanel = new Panel { Dock = DockStyle.Top, Height = Theme.Px(30), BackColor = Theme.Bg };
                _lblCyzy = new Label { Text = I18n.T("Este Open Rails es CYZYRails, que ya trae su propio bloom, exposición y color: con él no se pone ReShade."),
                    Dock = DockStyle.Fill, ForeColor = Color.FromArgb(0xFF, 0xB7, 0x4D),
                    BackColor = Theme.Bg, Font = Theme.Font(9f, FontStyle.Bold) };
                cyzyPanel.Controls.Add(_lblCyzy);
            }

            // Starts hidden. UpdateGfxState shows it whenever ReShadeFiles.Foreign is true,
            // whether or not the feature is enabled.
            _lblGfxWarn = new Label { Dock = DockStyle.Top, Height = Theme.Px(24), ForeColor = Color.FromArgb(0xFF, 0xB7, 0x4D),
                BackColor = Theme.Bg, Font = Theme.Font(9f, FontStyle.Bold), Visible = false,
                Text = I18n.T("Ya hay otro dxgi.dll junto a Open Rails (¿tu propio ReShade?): SelectOR no lo toca y no pondrá el suyo.") };

            // Preajustes del perfil ReShade.
            var presets = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Theme.Px(46), BackColor = Theme.Bg,
                WrapContents = false, Padding = new Padding(0, Theme.Px(6), 0, 0) };
            // One button per entry in ReShadeFiles.Presets, in that order, plus a final "custom"
            // button that has no value map of its own.
            foreach (var pr in ReShadeFiles.Presets.Select(x => (Key: x.Item1, Label: x.Item2)).Append((Key: "custom", Label: "Personalizado")))
            {
                // Each click handler reads its own key, and MarkPreset reads it back from Tag to
                // decide which button is highlighted.
                var key = pr.Key;
                var b = DialogKit.Fit(DialogKit.Secondary(I18n.T(pr.Label), 130), 110);
                b.Height = Theme.Px(32); b.Tag = key; b.Margin = new Padding(0, 0, Theme.Px(8), 0);
                // For a real preset, the value map is pushed into the controls while _gfxLoading
                // is set. The sliders' handlers then still store each value in _prefs but do not
                // flip the preset to "custom". The "custom" button changes neither values nor
                // GfxPreset; it only saves and repaints.
                b.Click += delegate
                {
                    if (key != "custom")
                    {
                        _gfxLoading = true;
                        var map = ReShadeFiles.Map(key);
                        // Map entries are percentages. Entry i feeds the i-th slider added by
                        // AddSlider, so a value of 25 becomes 0.25. Entry 7, one past the seven
                        // sliders, decides the edge-smoothing checkbox.
                        for (int i = 0; i < _sliders.Count; i++) _sliders[i].set(map[i] / 100.0);
                        // The checkbox's own handler then runs as usual: it stores GfxEdgeAA,
                        // saves and redraws the preview.
                        _chkAA.Checked = map[7] >= ReShadeFiles.AaThreshold;
                        _prefs.GfxPreset = key;
                        _gfxLoading = false;
                    }
                    Save(); MarkPreset(); RenderPreview();
                };
                _presetBtns.Add(b); presets.Controls.Add(b);
            }

            // The sliders column takes 42% of the width and the preview takes 58%.
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, ColumnCount = 2, RowCount = 1,
                Padding = new Padding(0, Theme.Px(8), 0, 0) };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));

            var left = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = new Padding(0, 0, Theme.Px(12), 0) };
            // Signed sliders run from -0.5 to 0.5 around a neutral middle. Unsigned ones,
            // sharpness and vignette, run from 0 to 1.
            AddSlider("Nitidez", 0, 1, () => _prefs.GfxSharpness, v => _prefs.GfxSharpness = v, false);
            AddSlider("Viveza del color", -0.5, 0.5, () => _prefs.GfxVibrance, v => _prefs.GfxVibrance = v, true);
            AddSlider("Saturación", -0.5, 0.5, () => _prefs.GfxSaturation, v => _prefs.GfxSaturation = v, true);
            AddSlider("Contraste", -0.5, 0.5, () => _prefs.GfxContrast, v => _prefs.GfxContrast = v, true);
            AddSlider("Brillo", -0.5, 0.5, () => _prefs.GfxBrightness, v => _prefs.GfxBrightness = v, true);
            AddSlider("Calidez", -0.5, 0.5, () => _prefs.GfxWarmth, v => _prefs.GfxWarmth = v, true);
            AddSlider("Viñeta", 0, 1, () => _prefs.GfxVignette, v => _prefs.GfxVignette = v, false);
            _chkAA = new ThemeCheck { Text = I18n.T("Suavizado de bordes SMAA (dientes de sierra)"), Dock = DockStyle.Top, Height = Theme.Px(32), Font = Theme.Font(9.5f) };
            _chkAA.CheckedChanged += delegate { _prefs.GfxEdgeAA = _chkAA.Checked; Save(); RenderPreview(); };
            // BringToFront after the sliders places the checkbox below the last slider in the
            // docked stack.
            left.Controls.Add(_chkAA); _chkAA.BringToFront();

            _preview = new PreviewBox { Dock = DockStyle.Fill, Margin = new Padding(Theme.Px(12), 0, 0, 0) };

            split.Controls.Add(left, 0, 0);
            split.Controls.Add(_preview, 1, 0);
            p.Controls.Add(split);
            p.Controls.Add(presets);
            p.Controls.Add(_lblGfxWarn);
            if (cyzyPanel != null) p.Controls.Add(cyzyPanel);
            p.Controls.Add(note);
            p.Controls.Add(people);
            p.Controls.Add(top);

            // Debounce timer. Each slider move restarts it through SchedulePreview, and the tick
            // stops it before rendering, so a quick drag gives one render about 140 ms after the
            // last move.
            _previewTimer = new Timer { Interval = 140 };
            _previewTimer.Tick += delegate { _previewTimer.Stop(); RenderPreview(); };
            // Loading the image and then LoadGfx must come last: both touch _preview, the sliders,
            // the checkboxes and the warning label created above.
            LoadPreviewImage();
            LoadGfx();
            return p;

            // Un deslizador por ajuste: escribe el suyo al moverlo y deja el preajuste en "custom".
            void AddSlider(string label, double min, double max, Func<double> get, Action<double> set, bool signed)
            {
                // Adds one setting bound to _prefs through get and set. It joins _sliders and is
                // stacked under the sliders added before it.
                var s = new GfxSlider { Label = I18n.T(label), Min = min, Max = max, Signed = signed, Dock = DockStyle.Top, Height = Theme.Px(50) };
                // The starting value is set before ValueChanged is subscribed, so building the
                // page neither saves nor marks the preset as custom.
                s.Value = get();
                s.ValueChanged += delegate
                {
                    set(s.Value);
                    // set has already run, so a value pushed in by a preset or by LoadGfx still
                    // reaches _prefs. Only a user move goes on to switch to "custom" and save.
                    if (_gfxLoading) return;
                    _prefs.GfxPreset = "custom"; Save(); MarkPreset(); SchedulePreview();
                };
                // The stored triple is the control, a getter used by LoadGfx, and a setter used by
                // the preset buttons.
                _sliders.Add((s, get, v => s.Set(v)));
                // BringToFront puts the newest slider last in the docking order, so sliders appear
                // top to bottom in the order the calls above make them.
                left.Controls.Add(s); s.BringToFront();
            }
        }

        /// <summary>
        /// Copies the current _prefs into every graphics control, then refreshes highlights and
        /// enabled state. The finally block clears _gfxLoading even if a handler throws, so later
        /// user edits are not silently ignored.
        /// </summary>
        void LoadGfx()
        {
            _gfxLoading = true;
            try
            {
                _chkGfx.Checked = _prefs.GfxEnabled;
                _chkAA.Checked = _prefs.GfxEdgeAA;
                foreach (var s in _sliders) s.s.Value = s.get();
                MarkPreset(); UpdateGfxState();
            }
            finally { _gfxLoading = false; }
        }

        void MarkPreset()
        {
            foreach (var b in _presetBtns)
            {
                // A null preset counts as "selector", so that button is highlighted before any
                // choice has been stored.
                var on = (string)b.Tag == (_prefs.GfxPreset ?? "selector");
                b.BaseColor = on ? Theme.Accent : Theme.Surface2;
                b.HoverColor = on ? Theme.AccentHi : Theme.SurfaceHi;
                b.TextColor = on ? Color.White : Theme.Text;
                // Invalidate is needed because the new colours only show after a repaint.
                b.Invalidate();
            }
        }

        void UpdateGfxState()
        {
            _lblGfxWarn.Visible = ReShadeFiles.Foreign;
            foreach (var s in _sliders) s.s.Enabled = _prefs.GfxEnabled;
            foreach (var b in _presetBtns) b.Enabled = _prefs.GfxEnabled;
            _chkAA.Enabled = _prefs.GfxEnabled;
            _preview.Dim = !_prefs.GfxEnabled;
            _preview.Invalidate();
        }

        /// <summary>
        /// Stop then Start restarts the countdown, so only the last call in a burst leads to a
        /// render.
        /// </summary>
        void SchedulePreview() { _previewTimer.Stop(); _previewTimer.Start(); }

        // Imagen de ejemplo de la vista previa.
        void LoadPreviewImage()
        {
            try
            {
                // Reads the example image embedded in the assembly. If it is missing, the preview
                // stays empty and RenderPreview does nothing.
                using (var s = typeof(SelectorSettingsDialog).Assembly.GetManifestResourceStream("gfx.ejemplo.jpg"))
                {
                    if (s == null) return;
                    using (var img = Image.FromStream(s))
                    {
                        // Scales to a fixed width of 640 and keeps the aspect ratio: a 1920×1080
                        // source becomes 640×360. Math.Max keeps both sizes at least 1 if an image
                        // reports zero.
                        int w = 640, h = Math.Max(1, img.Height * w / Math.Max(1, img.Width));
                        var bmp = new Bitmap(w, h);
                        using (var gg = Graphics.FromImage(bmp))
                        {
                            gg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            gg.DrawImage(img, 0, 0, w, h);
                        }
                        // The scaled copy becomes the source for every render. The decoded stream
                        // image is disposed when the using block ends.
                        _preview.Original = bmp;
                        RenderPreview();
                    }
                }
            }
            catch { }
        }

        // Imagen propia del cuadro.
        public void SetPreviewImage(Bitmap b) { _preview.Original = b; _preview.Hint = null; RenderPreview(); }

        // La imagen con el efecto puesto.
        public Bitmap PreviewAfter { get { return _preview.After; } }

        /// <summary>
        /// Rebuilds the after-image from Original and the current _prefs. It returns early until an
        /// original image exists.
        /// </summary>
        void RenderPreview()
        {
            if (_preview.Original == null) return;
            // The new bitmap is assigned before the old one is disposed, so the control never
            // holds a disposed image. This also means a bitmap taken from PreviewAfter is disposed
            // on the next render.
            var old = _preview.After;
            _preview.After = ReShadeFiles.Preview(_preview.Original, _prefs);
            if (old != null) old.Dispose();
            _preview.Invalidate();
        }

        // Las que se ven en el cuadro: del manifiesto público, o en el
        // borrador mientras un superadministrador edita.
        List<ClimaFiles.Cloud> ClimaCloudsShown()
            => !Supa.IsSuperadmin ? _climaPub?.clouds ?? new List<ClimaFiles.Cloud>() : _climaDraftClouds;

        // Las que mostrará el selector: el resto de la tabla más la
        // textura de nubes elegida si está cacheada.
        List<ClimaFiles.Item> ClimaShownEffective()
        {
            // ToList makes a separate list, so the removal below does not change what ClimaShown
            // returns.
            var items = ClimaShown().ToList();
            // The chosen sha is looked up in the list currently shown. A sha that is no longer
            // listed leaves the stock texture in place.
            var mine = _prefs.ClimaClouds == null ? null :
                ClimaCloudsShown().FirstOrDefault(c => c.sha == _prefs.ClimaClouds);
            // The stock Clouds01.png is swapped for the chosen texture only when that texture is
            // already cached. Until its download finishes, the stock one is kept.
            if (mine != null && ClimaFiles.IsCached(ClimaFiles.AsItem(mine)))
            {
                items.RemoveAll(f => string.Equals(f.name, "Clouds01.png", StringComparison.OrdinalIgnoreCase));
                items.Add(ClimaFiles.AsItem(mine));
            }
            return items;
        }

        bool ClimaCloudsDirty()
        {
            // Compares label:sha pairs in order, so a renamed or reordered cloud counts as a
            // change while size is ignored. A missing public list counts as empty.
            var a = (_climaPub?.clouds ?? new List<ClimaFiles.Cloud>()).Select(c => c.label + ":" + c.sha);
            var b = _climaDraftClouds.Select(c => c.label + ":" + c.sha);
            return !a.SequenceEqual(b);
        }

        Control BuildClimaCloudPicker()
        {
            _climaClouds = new ClimaCloudPicker { Dock = DockStyle.Top, Height = Theme.Px(150), Visible = false };
            // The choice is saved before downloading, so it is kept even if the download fails or
            // the dialog closes during it.
            _climaClouds.Picked += async delegate (string sha)
            {
                _prefs.ClimaClouds = sha;
                Save();
                await ClimaCloudEnsure(sha);
                ClimaCloudRefresh();
                _climaPreview.ShowGroup("clouds", ClimaShownEffective());
            };
            // Starts the download for a tile that has no image yet and does not wait for it.
            // ClimaCloudEnsure refreshes the picker when it ends.
            _climaClouds.NeedImage += delegate (string sha) { ClimaCloudEnsure(sha); };
            return _climaClouds;
        }

        // La descarga en el acto si no está ya.
        async Task ClimaCloudEnsure(string sha)
        {
            // A sha already in _cloudsLoading is skipped, so repeated requests for the same tile
            // start only one download.
            if (sha == null || _cloudsLoading.Contains(sha)) return;
            var it = ClimaCloudsShown().FirstOrDefault(x => x.sha == sha);
            if (it == null) return;
            var item = ClimaFiles.AsItem(it);
            if (ClimaFiles.IsCached(item)) return;
            // Added before the await and removed in finally, so the tile shows as loading for the
            // whole download, even when it fails.
            _cloudsLoading.Add(sha);
            try
            {
                var err = await ClimaFiles.DownloadAsync(item);
                // The dialog may close during the download, and its labels must not be touched
                // after that.
                if (IsDisposed) return;
                if (err != null)
                {
                    _lblClimaStatus.ForeColor = Color.FromArgb(0xE5, 0x73, 0x73);
                    _lblClimaStatus.Text = err;
                }
            }
            finally { _cloudsLoading.Remove(sha); }
            // Refreshing after the finally block makes the tile show as no longer loading. The
            // preview is redrawn only if it is still on the cloud group.
            if (!IsDisposed)
            {
                ClimaCloudRefresh();
                if (_climaPreview.Group == "clouds")
                    _climaPreview.ShowGroup("clouds", ClimaShownEffective());
            }
        }

        void ClimaCloudRefresh()
        {
            if (_climaClouds == null) return;
            var clouds = ClimaCloudsShown();
            var def = ClimaShown().FirstOrDefault(f => string.Equals(f.name, "Clouds01.png", StringComparison.OrdinalIgnoreCase));
            var tiles = new List<ClimaCloudPicker.Tile>();
            // The stock tile has a null Sha, the same value that means "no custom cloud chosen" in
            // _prefs.ClimaClouds.
            if (def != null) tiles.Add(new ClimaCloudPicker.Tile { Sha = null, Label = I18n.T("De serie"), Path = ClimaFiles.CachedPath(def) });
            foreach (var c in clouds)
                tiles.Add(new ClimaCloudPicker.Tile { Sha = c.sha, Label = c.label, Path = ClimaFiles.CachedPath(ClimaFiles.AsItem(c)), Loading = _cloudsLoading.Contains(c.sha) });
            // A saved choice that is not in the shown list is passed on as null instead of a stale
            // sha.
            string eleg = _prefs.ClimaClouds != null && clouds.Any(c => c.sha == _prefs.ClimaClouds) ? _prefs.ClimaClouds : null;
            // The last argument is true only when weather is enabled and its groups include
            // "clouds". A null group list counts as not included.
            _climaClouds.Set(tiles, eleg, _prefs.ClimaEnabled && (_prefs.ClimaGroups?.Contains("clouds") == true));
            // With no custom clouds there is nothing to pick, so the picker is hidden even though
            // it would still hold the stock tile.
            _climaClouds.Visible = clouds.Count > 0;
        }

        async void ClimaAddClouds()
        {
            if (_climaBusy || !Supa.IsSuperadmin) return;
            using (var dlg = new OpenFileDialog { Multiselect = true })
            {
                dlg.Filter = I18n.T("Nubes") + " (*.png)|*.png";
                dlg.Title = I18n.T("Texturas de nubes (el nombre del archivo es el nombre que verán los usuarios)");
                if (dlg.ShowDialog(ClimaOwner) != DialogResult.OK) return;
                await ClimaAddCloudPaths(dlg.FileNames.ToList());
            }
        }

        // Las de los ficheros dichos, sin pasar por el diálogo. Se sube cada
        // una y el cuadro dice cuántas valen y cuáles no.
        public async Task ClimaAddCloudPaths(List<string> paths)
        {
            // The flag is checked and set with no await in between, so a second call on the UI
            // thread during an upload returns at once.
            if (_climaBusy || !Supa.IsSuperadmin) return;
            _climaBusy = true;
            int added = 0;
            var bad = new List<string>();
            try
            {
                foreach (var p in paths)
                {
                    // The label comes from the file name: "dense_storm_01.png" gives "dense storm
                    // 01". It is cut to 40 characters, and "Nubes" is used when nothing is left.
                    var label = Path.GetFileNameWithoutExtension(p).Replace('_', ' ').Trim();
                    if (label.Length > 40) label = label.Substring(0, 40).Trim();
                    if (label.Length == 0) label = I18n.T("Nubes");
                    _lblClimaAdmin.Text = string.Format(I18n.T("Subiendo {0}…"), Path.GetFileName(p));
                    byte[] bytes;
                    // An unreadable file is listed as bad and the loop goes on with the next path.
                    try { bytes = await File.ReadAllBytesAsync(p); }
                    catch { bad.Add(Path.GetFileName(p)); continue; }
                    // Se sube como Clouds01.png. Los nombres con que el
                    // usuario la reconozca viven aparte.
                    var (item, err) = await ClimaFiles.UploadAsync("Clouds01.png", bytes);
                    // An upload error is listed next to the file name, and that file is skipped.
                    if (err != null) { bad.Add(Path.GetFileName(p) + " (" + err + ")"); continue; }
                    // Content already in the draft is matched by sha. Its entry is replaced, so it
                    // moves to the end with the new label, and it still counts as added.
                    _climaDraftClouds.RemoveAll(c => c.sha == item.sha);
                    _climaDraftClouds.Add(new ClimaFiles.Cloud { label = label, sha = item.sha, size = item.size });
                    added++;
                }
            }
            finally { _climaBusy = false; }
            // Runs after the finally block, so the refresh sees _climaBusy cleared.
            ClimaRefresh();
            var msg = string.Format(I18n.T("{0} textura(s) de nubes añadida(s)."), added);
            // At most four bad names are listed. With six failures, the first four are shown
            // followed by "…".
            if (bad.Count > 0) msg += " " + I18n.T("No valen:") + " " + string.Join(", ", bad.Take(4)) + (bad.Count > 4 ? "…" : "");
            _lblClimaAdmin.Text = msg;
        }

        /// <summary>
        /// d is the number of files done and t the total. The text shows the file being fetched, so
        /// d = 2, t = 5 reads "3 de 5". Once d reaches t, the label is left as it is.
        /// </summary>
        void ClimaDownloadProgress(int d, int t)
        {
            try
            {
                // BeginInvoke runs the label update on the UI thread. An exception from it, for
                // example when the window handle is gone, is swallowed.
                BeginInvoke(new Action(() =>
                {
                    if (t > 0 && d < t)
                        _lblClimaStatus.Text = string.Format(I18n.T("Descargando el clima: {0} de {1}…"), d + 1, t);
                }));
            }
            catch { }
        }
        void OnGeneralClick(object s, EventArgs e) { ShowPage("general"); }
        void OnMandosClick(object s, EventArgs e) { ShowPage("mandos"); }
        void OnGraficosClick(object s, EventArgs e) { ShowPage("graficos"); }
        void OnClimaClick(object s, EventArgs e) { ShowPage("clima"); }
        void OnJoyEnabledChanged(object s, EventArgs e) { _prefs.JoyEnabled = _chkOn.Checked; Save(); }
        /// <summary>
        /// Re-enumerates the devices, then sets _status to either the no-controller message or the
        /// connected count.
        /// </summary>
        void OnRefreshDevicesClick(object s, EventArgs e) { Enumerate(); _status = _devs.Count == 0 ? I18n.T("No hay ningún mando conectado.") : string.Format(I18n.T("{0} mando(s) conectado(s)."), _devs.Count); }
        void OnQuickQuadrantClick(object s, EventArgs e) { QuickQuadrant(); }
        void OnCaptureButtonClick(object s, EventArgs e) { StartCapture(null, true); }
        void OnCloseClick(object s, EventArgs e) { Close(); }
        void OnClearBindingsClick(object s, EventArgs e)
        {
            // Every binding is cleared only after a Yes answer, and the result is saved and
            // rebuilt.
            if (ThemedBox.Show(this, I18n.T("¿Quitar todas las asignaciones de palancas y botones?"), "SelectOR", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
                != System.Windows.Forms.DialogResult.Yes) return;
            Bindings.Clear(); Save(); Rebuild();
        }
        /// <summary>
        /// A null RadioKey counts as "RControl".
        /// </summary>
        bool IsRadioKey((string key, string label, int kind) k) => k.key == (_prefs.RadioKey ?? "RControl");
        void OnCaptureTick(object s, EventArgs e) { Tick(); }
        /// <summary>
        /// Escape cancels only while an axis or button capture is running, and marks the key as
        /// handled.
        /// </summary>
        void OnCaptureKeyDown(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape && (_capAxis != null || _capButton)) { StopCapture(I18n.T("Cancelado.")); e.Handled = true; } }

        /// <summary>
        /// Item 0 is the Windows default and stands for an empty cur. A saved device that is not
        /// currently listed is appended so it stays selected: names [A, B] with cur "C" gives
        /// [default, A, B, C] with index 3 selected.
        /// </summary>
        internal static void FillDeviceCombo(ComboBox cb, List<string> names, string cur)
        {
            cb.Items.Clear(); cb.Items.Add(I18n.T("Predeterminado de Windows"));
            foreach (var n in names) cb.Items.Add(n);
            if (!string.IsNullOrEmpty(cur) && !names.Contains(cur)) cb.Items.Add(cur);
            cb.SelectedIndex = string.IsNullOrEmpty(cur) ? 0 : Math.Max(0, cb.Items.IndexOf(cur));
        }

        bool IsChosenCloud(ClimaFiles.Cloud c) => c.sha == _prefs.ClimaClouds;

        // Lista de grupos del clima, una fila por grupo.
        sealed partial class ClimaGroupList : Control
        {
            /// <summary>
            /// Current, Rows and the two events are public, so code that uses the list sets and
            /// reads them directly.
            /// </summary>
            public string Current;
            public event Action<string> Toggled;
            public event Action<string> Picked;
            public List<Row> Rows = new List<Row>();
            public bool Enabled2 = true;
            /// <summary>
            /// -1 means no row is under the mouse.
            /// </summary>
            int _hover = -1;

            public ClimaGroupList()
            {
                // The control paints itself, with double buffering, and repaints fully on every
                // resize.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
                BackColor = Theme.Bg;
            }

            /// <summary>
            /// Rows sit Theme.Px(44) apart and are Theme.Px(40) tall, which leaves a 4-unit gap.
            /// Before scaling, row 2 starts at y = 88.
            /// </summary>
            Rectangle RowRect(int i) => new Rectangle(0, i * Theme.Px(44), Width - 1, Theme.Px(40));

            Rectangle BoxRect(int i)
            {
                var r = RowRect(i);
                // An 18-unit square, 12 units in from the row's left edge and centred vertically.
                // Before scaling it starts (40 - 18) / 2 = 11 below the row's top.
                return new Rectangle(r.X + Theme.Px(12), r.Y + (r.Height - Theme.Px(18)) / 2, Theme.Px(18), Theme.Px(18));
            }
        }
    }
}
