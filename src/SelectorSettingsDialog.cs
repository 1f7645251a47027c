/*
 * Builds the climate page of the selector settings and keeps it in step with two lists: the
 * published manifest and an editable draft of image items and selectable clouds. BuildClimaPage
 * wires each control to preference changes, seeds the draft from the cached manifest and starts a
 * server load once the page is first shown. ClimaRefresh recomputes every label, group row,
 * preview and admin row from the current state, so handlers change state first and call it
 * afterwards. Superadmins see the draft and an admin list that compares it with the published
 * files by name and sha; everyone else sees only the published files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using static SelectOR.Joy;

namespace SelectOR
{
    /// <summary>Ajustes personales del selector (riel aparte del lanzador del navegador de rutas)</summary>
    public sealed partial class SelectorSettingsDialog : Form
    {
        ThemeCheck _chkClima;
        Label _lblClimaVer, _lblClimaStatus, _lblClimaAdmin;
        ClimaGroupList _climaGroups;
        ClimaPreview _climaPreview;
        ClimaAdminList _climaAdminList;
        RoundButton _btnClimaPublish;
        Panel _climaAdminBox, _climaAdminStrip;
        Label _lblClimaAdminSum;
        /// <summary>
        /// Last known published manifest, null when nothing was cached or fetched; it is the
        /// baseline for the dirty check, for Revert and for the Ok/Pending/Removed states.
        /// </summary>
        ClimaFiles.Manifest _climaPub;
        /// <summary>
        /// _climaBusy blocks loading, adding files and publishing while a publish runs;
        /// _climaLoaded lets ClimaLoad do its work only once per dialog.
        /// </summary>
        bool _climaBusy, _climaLoaded;
        IWin32Window _climaOwner;
        Panel BuildClimaPage()
        {
            var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(20), Theme.Px(12), Theme.Px(20), Theme.Px(8)), Visible = false };
            var top = new Panel { Dock = DockStyle.Top, Height = Theme.Px(40), BackColor = Theme.Bg };
            _chkClima = new ThemeCheck
            {
                Text = I18n.T("Usar el clima de SelectOR en Open Rails"),
                Checked = _prefs.ClimaEnabled,
                AutoSize = false,
                Location = new Point(0, Theme.Px(6)),
                Font = Theme.Font(10f, FontStyle.Bold),
            };
            // AutoSize is off, so the width is measured from the text plus room for the check box
            // itself.
            _chkClima.Size = new Size(TextRenderer.MeasureText(_chkClima.Text, _chkClima.Font).Width + Theme.Px(40), Theme.Px(28));
            // Saves the preference at once, greys the group list to match and refreshes so the
            // preview and counters follow.
            _chkClima.CheckedChanged += delegate
            {
                _prefs.ClimaEnabled = _chkClima.Checked; Save();
                _climaGroups.Enabled2 = _chkClima.Checked;
                ClimaRefresh();
            };
            _lblClimaVer = new Label
            {
                AutoSize = true,
                ForeColor = Theme.Subtle,
                BackColor = Theme.Bg,
                Font = Theme.Font(8.5f),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            top.Controls.Add(_chkClima);
            top.Controls.Add(_lblClimaVer);
            // The version label is AutoSize, so it is right-aligned by hand on each layout of the
            // top strip; ClimaRefresh forces that layout after changing its text.
            top.Layout += delegate { _lblClimaVer.Location = new Point(top.ClientSize.Width - _lblClimaVer.Width, Theme.Px(13)); };

            var lead = new Label
            {
                Text = I18n.T("Nubes, lluvia, nieve, brillo de las luces y cielo nocturno. Se ponen en la carpeta Content de Open Rails solo mientras conduces desde SelectOR y al volver se devuelven las de Open Rails. Vale desde la próxima vez que conduzcas."),
                Dock = DockStyle.Top,
                Height = Theme.Px(40),
                ForeColor = Theme.Subtle,
                BackColor = Theme.Bg,
                Font = Theme.Font(8.75f),
            };
            _lblClimaStatus = new Label { Dock = DockStyle.Top, Height = Theme.Px(24), ForeColor = Theme.AccentHi, BackColor = Theme.Bg, Font = Theme.Font(9f, FontStyle.Bold) };

            var split = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Bg,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0, Theme.Px(4), 0, 0),
            };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44f));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56f));
            var left = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = new Padding(0, 0, Theme.Px(12), 0) };
            _climaGroups = new ClimaGroupList { Dock = DockStyle.Top, Height = Theme.Px(224), Enabled2 = _prefs.ClimaEnabled };
            // Flips membership of the group id in the saved set (removes it if present, adds it if
            // not), saves and refreshes so the row's On flag follows.
            _climaGroups.Toggled += delegate(string id) { if (_prefs.ClimaGroups.Contains(id)) _prefs.ClimaGroups.Remove(id); else _prefs.ClimaGroups.Add(id); _prefs.Save(); ClimaRefresh(); };
            // Picking a row only changes the preview; it passes ClimaShown, while ClimaRefresh
            // passes ClimaShownEffective.
            _climaGroups.Picked += delegate(string id) { _climaPreview.ShowGroup(id, ClimaShown()); };
            // Hidden until ClimaRefresh finds the user is a superadmin.
            _climaAdminStrip = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false, Padding = new Padding(0, Theme.Px(14), 0, 0) };
            var stripTitle = new Label { Text = I18n.T("ADMINISTRADOR"), Dock = DockStyle.Top, Height = Theme.Px(24), ForeColor = Color.FromArgb(255, 183, 77), BackColor = Theme.Bg, Font = Theme.Font(8.5f, FontStyle.Bold) };
            var openAdmin = DialogKit.Fit(DialogKit.Secondary(I18n.T("Gestionar el clima…"), 130), 200);
            openAdmin.Height = Theme.Px(34);
            openAdmin.Dock = DockStyle.Top;
            // Makes the admin box visible before ClimaAdminDialog runs.
            openAdmin.Click += delegate { _climaAdminBox.Visible = true; ClimaAdminDialog(); };
            _lblClimaAdminSum = new Label { Dock = DockStyle.Top, Height = Theme.Px(40), ForeColor = Theme.Subtle, BackColor = Theme.Bg, Font = Theme.Font(8.5f), Padding = new Padding(0, Theme.Px(6), 0, 0) };
            // WinForms docks the last-added control first, so the title ends up on top, then the
            // button, then the summary.
            _climaAdminStrip.Controls.Add(_lblClimaAdminSum);
            _climaAdminStrip.Controls.Add(openAdmin);
            _climaAdminStrip.Controls.Add(stripTitle);

            _climaAdminBox = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(20), Theme.Px(12), Theme.Px(20), Theme.Px(8)) };
            _climaAdminList = new ClimaAdminList { Dock = DockStyle.Fill };
            var abtns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Theme.Px(130), BackColor = Theme.Bg, WrapContents = true, Padding = new Padding(0, Theme.Px(8), 0, 0) };
            // Local helper: each call creates a button and appends it to abtns, so the flow order
            // matches the order of the calls below.
            RoundButton AdminButton(string text, bool primary = false)
            {
                var b = DialogKit.Fit(primary ? DialogKit.Primary(I18n.T(text), 130) : DialogKit.Secondary(I18n.T(text), 130), 130);
                abtns.Controls.Add(b);
                return b;
            }
            var btnFile = AdminButton("Añadir imágenes…"); btnFile.Click += delegate { ClimaAddFiles(false); };
            var btnFolder = AdminButton("Añadir carpeta…"); btnFolder.Click += delegate { ClimaAddFiles(true); };
            var btnUpdates = AdminButton("Comprobar actualizaciones de Open Rails…"); btnUpdates.Click += delegate { ClimaCheckUpdates(); };
            // Replaces the file draft with a fresh copy of the published list, or an empty list
            // when nothing is published, so later draft edits never touch _climaPub.files.
            var btnRevert = AdminButton("Deshacer cambios"); btnRevert.Click += delegate { _climaDraft = _climaPub == null ? new List<ClimaFiles.Item>() : _climaPub.files.ToList(); ClimaRefresh(); };
            // After confirmation, feeds the bundled default images to ClimaAddPaths; any default
            // whose bundled file is missing on disk is dropped by the File.Exists filter.
            var btnDefaults = AdminButton("Restaurar clima original…"); btnDefaults.Click += async delegate { if (MessageBox.Show(this, I18n.T("Esto deja el clima tal y como lo trae Open Rails (20 nombres, ninguno de más). Si publicas, se quitan todos los añadidos. ¿Seguro?"), "SelectOR", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return; await ClimaAddPaths(ClimaFiles.Defaults.Select(f => Path.Combine(Updater.BundledClimaDir, f.name)).Where(File.Exists).ToList()); };
            _btnClimaPublish = AdminButton("Publicar", primary: true);
            // Busy is set and the page refreshed before awaiting, which disables the publish
            // button through the check in ClimaRefresh; the second refresh re-enables it according
            // to the new dirty state.
            _btnClimaPublish.Click += async delegate { _climaBusy = true; ClimaRefresh(); await ClimaPublish(); _climaBusy = false; ClimaRefresh(); };
            _lblClimaAdmin = new Label { Dock = DockStyle.Bottom, Height = Theme.Px(40), ForeColor = Theme.Subtle, BackColor = Theme.Bg, Font = Theme.Font(8.75f), Padding = new Padding(0, Theme.Px(6), 0, 0) };
            // The list fills what the two bottom-docked controls leave; abtns, added last, sits
            // lowest with the status label above it.
            _climaAdminBox.Controls.Add(_climaAdminList); _climaAdminBox.Controls.Add(_lblClimaAdmin); _climaAdminBox.Controls.Add(abtns);

            // _climaGroups, added last, docks first at the top, followed by the cloud picker and
            // then the admin strip.
            left.Controls.Add(_climaAdminStrip);
            left.Controls.Add(BuildClimaCloudPicker());
            left.Controls.Add(_climaGroups);
            _climaPreview = new ClimaPreview { Dock = DockStyle.Fill, Margin = new Padding(Theme.Px(12), 0, 0, 0) };
            split.Controls.Add(left, 0, 0);
            split.Controls.Add(_climaPreview, 1, 0);
            // Added in reverse visual order for the same docking reason: top is highest, then
            // lead, then status, and split fills the rest.
            page.Controls.Add(split);
            page.Controls.Add(_lblClimaStatus);
            page.Controls.Add(lead);
            page.Controls.Add(top);
            // Seeding from the cache lets the page show something before the network answers; the
            // draft lists are copies, not the manifest's own lists.
            _climaPub = ClimaFiles.LoadCached();
            _climaDraft = _climaPub == null ? new List<ClimaFiles.Item>() : _climaPub.files.ToList();
            _climaDraftClouds = _climaPub?.clouds?.ToList() ?? new List<ClimaFiles.Cloud>();
            ClimaRefresh();
            // Runs on every show, fire-and-forget; the guard inside ClimaLoad makes only the first
            // call after construction do any work.
            page.VisibleChanged += delegate { if (page.Visible) _ = ClimaLoad(); };
            return page;
        }
        /// <summary>Lo que ve el cliente: el publicado. Los cambios a medias (borrador) solo alcanzan al administrador</summary>
        List<ClimaFiles.Item> ClimaShown() => Supa.IsSuperadmin ? _climaDraft : _climaPub?.files ?? new List<ClimaFiles.Item>();
        /// <summary>Carga el clima del servidor; el borrador solo se sustituye si no tiene cambios sin publicar</summary>
        async Task ClimaLoad()
        {
            // The loaded flag is set before any await, so showing the page again during the fetch
            // does nothing; a call made while busy returns without setting it, so a later show
            // retries.
            if (_climaLoaded || _climaBusy) return;
            _climaLoaded = true;
            // With the climate enabled the work goes to ClimaSync and the plain fetch below is
            // skipped.
            if (_prefs.ClimaEnabled) { await ClimaSync(); return; }
            var (json, rawType, _, err) = await ClimaFiles.FetchAsync();
            // The dialog may have been closed while the fetch was awaited.
            if (IsDisposed) return;
            if (err == null)
            {
                // Only a non-null body that parses replaces anything; otherwise the previous
                // manifest and draft stay as they were.
                if (json != null && ClimaFiles.Parse(json, rawType) is var m && m != null)
                {
                    // Dirty must be measured against the old manifest before it is replaced.
                    // Example: an admin added one image, so dirty is true and the draft is kept;
                    // against the new baseline that image still shows as Pending.
                    bool dirty = ClimaDirty();
                    _climaPub = m;
                    if (!dirty) { _climaDraft = m.files.ToList(); _climaDraftClouds = m.clouds?.ToList() ?? new List<ClimaFiles.Cloud>(); }
                }
            }
            // Only an error text containing PGRST202 (case-insensitive) shows the not-yet message;
            // success or any other error clears the label.
            _lblClimaStatus.Text = err != null && err.IndexOf("PGRST202", StringComparison.OrdinalIgnoreCase) >= 0
                ? I18n.T("El servidor aún no tiene el clima.")
                : "";
            ClimaRefresh();
        }
        /// <summary>
        /// Compares published and draft as sorted lists of "name:sha", so order does not matter but
        /// duplicates do. Example: published a:1,b:2 and draft b:2,a:1 is clean; draft a:1,b:3 is
        /// dirty. Cloud changes also count.
        /// </summary>
        bool ClimaDirty() =>
            !(_climaPub?.files ?? new List<ClimaFiles.Item>()).Select(f => f.name + ":" + f.sha).OrderBy(x => x).SequenceEqual(_climaDraft.Select(f => f.name + ":" + f.sha).OrderBy(x => x))
            || ClimaCloudsDirty();
        void ClimaRefresh()
        {
            // Returns when the page has not been built yet.
            if (_climaGroups == null) return;
            var shown = ClimaShown();
            // The date part is left empty when the manifest date does not parse.
            _lblClimaVer.Text = _climaPub == null ? I18n.T("Sin clima publicado")
                : string.Format(I18n.T("Clima n.º {0} · {1}"), _climaPub.ver, DateTime.TryParse(_climaPub.date, out var d) ? d.ToLocalTime().ToString("d MMM yyyy", I18n.Culture) : "");
            _lblClimaVer.Parent?.PerformLayout();
            // One row per defined group, including groups with no files; Changed counts files not
            // matching the original, Bytes sums their sizes.
            _climaGroups.Rows = ClimaFiles.Groups.Select(g =>
            {
                var files = shown.Where(f => ClimaFiles.GroupOf(f.name) == g.id).ToList();
                return new ClimaGroupList.Row
                {
                    Id = g.id, Label = I18n.T(g.label), Count = files.Count,
                    Changed = files.Count(f => !ClimaFiles.SameAsOriginal(f)),
                    Bytes = files.Sum(f => f.size),
                    On = _prefs.ClimaGroups?.Contains(g.id) == true,
                };
            }).ToList();
            _climaGroups.Invalidate();
            // Keeps the group already in the preview; otherwise the first group with files, and
            // "clouds" when every group is empty.
            _climaPreview.ShowGroup(_climaPreview.Group ?? _climaGroups.Rows.FirstOrDefault(r => r.Count > 0)?.Id ?? "clouds", ClimaShownEffective());
            ClimaCloudRefresh();
            _climaAdminStrip.Visible = Supa.IsSuperadmin;
            if (Supa.IsSuperadmin)
            {
                // Draft rows are Ok only on an exact name and sha match and Pending otherwise;
                // published names missing from the draft are appended as Removed. Example:
                // published a:1 with draft a:2 gives a single Pending row for a, not a Removed
                // one. The group lookup uses First, so GroupOf must return an id present in
                // Groups.
                var pub = new HashSet<string>((_climaPub?.files ?? new List<ClimaFiles.Item>()).Select(f => f.name + ":" + f.sha));
                var names = new HashSet<string>(_climaDraft.Select(f => f.name));
                _climaAdminList.Rows = _climaDraft.OrderBy(f => f.name).Select(f => new ClimaAdminList.Row
                {
                    Name = f.name, Group = I18n.T(ClimaFiles.Groups.First(g => g.id == ClimaFiles.GroupOf(f.name)).label), Bytes = f.size,
                    State = pub.Contains(f.name + ":" + f.sha) ? ClimaAdminList.State.Ok : ClimaAdminList.State.Pending,
                    Same = ClimaFiles.SameAsOriginal(f),
                })
                .Concat((_climaPub?.files ?? new List<ClimaFiles.Item>()).Where(f => !names.Contains(f.name)).Select(f => new ClimaAdminList.Row
                {
                    Name = f.name, Group = I18n.T(ClimaFiles.Groups.First(g => g.id == ClimaFiles.GroupOf(f.name)).label), Bytes = f.size,
                    State = ClimaAdminList.State.Removed,
                })).ToList();
                // Clouds are matched by sha alone, so a cloud whose label changed but whose sha
                // did not still shows as Ok.
                var pubC = new HashSet<string>((_climaPub?.clouds ?? new List<ClimaFiles.Cloud>()).Select(c => c.sha));
                var draftC = new HashSet<string>(_climaDraftClouds.Select(c => c.sha));
                // Las nubes a elegir pesan y se ven en su propio bloque: los indicadores de una imagen no les sirven
                _climaAdminList.Rows.AddRange(_climaDraftClouds.Select(c => new ClimaAdminList.Row { Name = "☁ " + c.label, Group = I18n.T("Nubes a elegir"), Bytes = c.size,
                    State = pubC.Contains(c.sha) ? ClimaAdminList.State.Ok : ClimaAdminList.State.Pending, CloudSha = c.sha }));
                _climaAdminList.Rows.AddRange((_climaPub?.clouds ?? new List<ClimaFiles.Cloud>()).Where(c => !draftC.Contains(c.sha)).Select(c => new ClimaAdminList.Row { Name = "☁ " + c.label,
                    Group = I18n.T("Nubes a elegir"), Bytes = c.size, State = ClimaAdminList.State.Removed, CloudSha = c.sha }));
                _climaAdminList.Invalidate();
                bool dirty = ClimaDirty();
                // Publishing is allowed only while there is something to publish and no publish is
                // running.
                _btnClimaPublish.Enabled = dirty && !_climaBusy;
                _lblClimaAdminSum.Text = string.Format(I18n.T("{0} imagen(es) en el clima"), _climaDraft.Count)
                    + (_climaDraftClouds.Count > 0 ? " · " + string.Format(I18n.T("{0} nubes a elegir"), _climaDraftClouds.Count) : "")
                    + (dirty ? " · " + I18n.T("hay cambios sin publicar") : "");
                // The missing signing key message takes precedence over the dirty state.
                _lblClimaAdmin.Text = !Updater.HasSigningKey ? I18n.T("Este equipo no tiene la clave de firma: aquí no se puede publicar el clima.")
                    : dirty ? I18n.T("Hay cambios sin publicar.") : I18n.T("Todo publicado.");
            }
        }
        async void ClimaAddFiles(bool folder)
        {
            // Also reached from the admin buttons, so it repeats the busy and superadmin checks
            // itself.
            if (_climaBusy || !Supa.IsSuperadmin) return;
            var paths = new List<string>();
            if (folder)
            {
                using var fbd = new FolderBrowserDialog { Description = I18n.T("Carpeta con las imágenes del clima (con los nombres de las de Content de Open Rails)") };
                if (fbd.ShowDialog(ClimaOwner) != DialogResult.OK) return;
                // Only top-level files of the folder are taken, and only those whose names
                // CanonicalName accepts (non-null).
                paths.AddRange(Directory.GetFiles(fbd.SelectedPath).Where(p => ClimaFiles.CanonicalName(Path.GetFileName(p)) != null));
            }
            else
            {
                using var ofd = new OpenFileDialog { Multiselect = true, Filter = I18n.T("Imágenes de clima") + " (*.png;*.bmp)|*.png;*.bmp", Title = I18n.T("Imágenes del clima") };
                if (ofd.ShowDialog(ClimaOwner) != DialogResult.OK) return;
                // Picked files pass with no name check here; the filter only limits the dialog to
                // png and bmp.
                paths.AddRange(ofd.FileNames);
            }
            await ClimaAddPaths(paths);
        }
    }
}
