/*
 * Shows a train's destination signs in an owner-drawn list with a preview of the selected one, and
 * lets the user create, edit or delete destinations. Reload rebuilds _dests from
 * Teleindicadores.Destinations and fills the list in the same order, so a list index is also an
 * index into _dests; SelName, DrawItem and ShowSelected all rely on that. A destination counts as
 * made with SelectOR when TeleEditor.SpecOf returns a spec for it, and only those can be edited or
 * deleted. Edit opens a FormDialog with a live preview, saves through its Validate callback, and
 * on OK sets Changed and reloads with Created selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WForms = System.Windows.Forms;
using WinDraw2 = System.Drawing.Drawing2D;

namespace SelectOR
{
    // "Teleindicadores del tren": list the train's destinations (the topper/readouts
    // signs) with a preview of each one, and let the user duplicate/edit/delete theirs.
    public sealed class TeleEditorForm : Form
    {
        /// <summary>
        /// The folder list is kept as passed and handed to every Teleindicadores and TeleEditor
        /// call.
        /// </summary>
        private readonly List<string> _folders;
        private readonly ListBox _list;
        private readonly PictureBox _pic;
        private readonly Label _info;

        // true when something was changed (so the caller refreshes its lists)
        public bool Changed { get; private set; }
        // the folder of the destination that was just created/edited (to select it)
        public string Created { get; private set; }

        private static string Tr(string s) => I18n.T(s);
        /// <summary>
        /// Parallel to _list.Items: row i of the list shows _dests[i]. Reload replaces the whole
        /// list.
        /// </summary>
        private List<(string name, string thumb)> _dests = new List<(string, string)>();

        public TeleEditorForm(List<string> folders, string trainName)
        {
            _folders = folders;
            Text = Tr("Teleindicadores del tren");
            StartPosition = WForms.FormStartPosition.CenterParent;
            FormBorderStyle = WForms.FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(Theme.Px(760), Theme.Px(470));
            BackColor = Theme.Bg;
            DialogKit.Dress(this);

            var split = new Panel { Dock = WForms.DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(20), Theme.Px(12), Theme.Px(20), Theme.Px(8)) };
            _list = new ListBox
            {
                Dock = WForms.DockStyle.Left, Width = Theme.Px(300), BorderStyle = BorderStyle.None,
                BackColor = Theme.Surface, ForeColor = Theme.Text, DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = Theme.Px(46), IntegralHeight = false, Font = Theme.Font(9.5f)
            };
            _list.DrawItem += DrawItem;
            _list.SelectedIndexChanged += (s, e) => ShowSelected();
            _list.DoubleClick += (s, e) => EditSelected();
            // Dark scroll bars are only cosmetic, so any exception is swallowed and the dialog
            // still opens.
            try { Native.UseDarkScrollBars(_list); } catch { }

            var right = new Panel { Dock = WForms.DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(14), 0, 0, 0) };
            _pic = new PictureBox { Dock = WForms.DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(24, 26, 30) };
            _info = new Label { Dock = WForms.DockStyle.Bottom, Height = Theme.Px(56), ForeColor = Theme.Subtle, BackColor = Theme.Bg, Font = Theme.Font(8.75f), Padding = new Padding(0, Theme.Px(6), 0, 0) };
            right.Controls.Add(_pic); right.Controls.Add(_info);
            split.Controls.Add(right); split.Controls.Add(_list);

            var f = new DialogKit.Footer();
            var close = DialogKit.Primary(Tr("Cerrar"), 120);
            close.Click += (s, e) => Close();
            var newb = DialogKit.Fit(DialogKit.Secondary(Tr("Nuevo…"), 130), 110); newb.Click += (s, e) => NewFromSelected();
            var edit = DialogKit.Fit(DialogKit.Secondary(Tr("Modificar…"), 130), 110); edit.Click += (s, e) => EditSelected();
            var del = DialogKit.Fit(DialogKit.Secondary(Tr("Eliminar"), 130), 110); del.Click += (s, e) => DeleteSelected();
            f.AddRight(close);
            // Buttons are added in the order Eliminar, Modificar, Nuevo, and a 14 px spacer panel
            // goes before each one except Eliminar.
            foreach (var b in new Control[] { del, edit, newb }) { if (!ReferenceEquals(b, del)) f.AddLeft(new Panel { Width = Theme.Px(14), BackColor = Theme.Surface }); f.AddLeft(b); }
            Controls.Add(split); Controls.Add(f);
            DialogKit.Crown(this, Tr("Teleindicadores del tren"), trainName + " · " + Tr("haz destinos nuevos a partir de los del tren"), "🚉");
            // A null selection selects the first destination, if there is one.
            Reload(null);
        }

        private void Reload(string select)
        {
            _dests = Teleindicadores.Destinations(_folders);
            _list.Items.Clear();
            foreach (var d in _dests) _list.Items.Add(d.name);
            // A null selection gives index 0, and a name that is not found also gives 0, because
            // FindIndex returns -1 and Math.Max lifts it to 0. The match ignores case, so
            // "valladolid" selects "VALLADOLID".
            int idx = select == null ? 0 : Math.Max(0, _dests.FindIndex(d => string.Equals(d.name, select, StringComparison.OrdinalIgnoreCase)));
            // With no destinations SelectedIndex stays at -1, and ShowSelected then shows the "no
            // destinations" text.
            if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(idx, _list.Items.Count - 1);
            ShowSelected();
        }

        /// <summary>
        /// Null when nothing is selected or when the index falls outside _dests.
        /// </summary>
        private string SelName => _list.SelectedIndex < 0 || _list.SelectedIndex >= _dests.Count ? null : _dests[_list.SelectedIndex].name;
        /// <summary>
        /// Destinations from the train's author have no spec, so this is false for them. It is
        /// evaluated for every row on every repaint.
        /// </summary>
        private bool Mine(string name) => name != null && TeleEditor.SpecOf(_folders, name) != null;

        private void DrawItem(object s, DrawItemEventArgs e)
        {
            // Skips the -1 index that owner-drawn list boxes can pass, and any index beyond
            // _dests.
            if (e.Index < 0 || e.Index >= _dests.Count) return;
            var (name, thumb) = _dests[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            var g = e.Graphics;
            using (var br = new SolidBrush(sel ? Color.FromArgb(40, 60, 46) : Theme.Surface)) g.FillRectangle(br, e.Bounds);
            var th = Teleindicadores.LedThumb(thumb, Theme.Px(22));
            int x = e.Bounds.X + Theme.Px(8);
            if (th != null)
            {
                // A wide thumbnail is clamped to 120 px and keeps its height, so it is squeezed
                // horizontally.
                int w = Math.Min(th.Width, Theme.Px(120));
                g.InterpolationMode = WinDraw2.InterpolationMode.HighQualityBicubic;
                g.DrawImage(th, new Rectangle(x, e.Bounds.Y + (e.Bounds.Height - th.Height) / 2, w, th.Height));
                // The text column starts 128 px in whether or not a thumbnail was drawn, so the
                // names line up.
                x += Theme.Px(128);
            }
            else x += Theme.Px(128);
            bool mine = Mine(name);
            // The name fills the top half of the row, aligned to the bottom, and the origin label
            // fills the bottom half.
            ColorText.Text(g, Teleindicadores.Nice(name), _list.Font, new Rectangle(x, e.Bounds.Y + Theme.Px(4), e.Bounds.Right - x - 4, e.Bounds.Height / 2), sel ? Theme.Text : Theme.Text, TextFormatFlags.Bottom | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            using (var small = Theme.Font(8f))
                ColorText.Text(g, mine ? Tr("hecho con SelectOR") : Tr("del autor"), small, new Rectangle(x, e.Bounds.Y + e.Bounds.Height / 2, e.Bounds.Right - x - 4, e.Bounds.Height / 2 - Theme.Px(4)), mine ? Theme.AccentHi : Theme.Subtle, TextFormatFlags.NoPrefix);
        }

        private void ShowSelected()
        {
            var n = SelName;
            // The old image is detached before it is disposed, so the PictureBox never paints a
            // disposed bitmap.
            var old = _pic.Image; _pic.Image = null; old?.Dispose();
            if (n == null) { _info.Text = Tr("Este tren no tiene destinos."); return; }
            var thumb = _dests[_list.SelectedIndex].thumb;
            try
            {
                // .dds files go through LoadDds and other files through Load. Any failure leaves
                // the preview empty, but the info text below is still set.
                Bitmap bmp = thumb.EndsWith(".dds", StringComparison.OrdinalIgnoreCase) ? AceImage.LoadDds(thumb, out _) : AceImage.Load(thumb);
                // The loaded bitmap is disposed in finally, whether Readable succeeds or throws.
                try { _pic.Image = Teleindicadores.Readable(bmp, Theme.Px(90)); }
                finally { bmp.Dispose(); }
            }
            catch { /* vista previa no disponible */ }

            var spec = TeleEditor.SpecOf(_folders, n);
            // For SelectOR destinations this shows the model and the text lines joined with " / ".
            _info.Text = spec != null ? string.Format(Tr("Hecho con SelectOR a partir de «{0}»: «{1}». Se puede modificar o eliminar."), Teleindicadores.Nice(spec.model), string.Join(" / ", spec.lines)) : Tr("Destino del autor: no se toca, pero sirve de modelo para hacer otros («Nuevo…»).");
        }

        // ---- actions ----
        private void NewFromSelected()
        {
            var n = SelName; if (n == null) return;
            var spec = TeleEditor.SpecOf(_folders, n);
            // If the selected destination was made with SelectOR, its model is reused instead of
            // the destination itself. A new destination starts with no text lines.
            Edit(model: spec?.model ?? n, existing: null, lines: new List<string>());
        }
        private void EditSelected()
        {
            var n = SelName; if (n == null) return;
            var spec = TeleEditor.SpecOf(_folders, n);
            // Author destinations are refused with an explanation that points to «Nuevo…».
            if (spec == null) { ThemedBox.Show(this, Tr("Ese destino es del autor del tren: no se modifica. Usa «Nuevo…» para hacer uno a partir de él."), "SelectOR", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Edit(model: spec.model, existing: n, lines: spec.lines ?? new List<string>());
        }
        private void DeleteSelected()
        {
            var n = SelName; if (n == null) return;
            if (!Mine(n)) { ThemedBox.Show(this, Tr("Solo se pueden eliminar los destinos hechos con SelectOR."), "SelectOR", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (ThemedBox.Show(this, string.Format(Tr("¿Eliminar el destino «{0}»?"), Teleindicadores.Nice(n)), "SelectOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Delete returns null on success or an error message to show.
            var err = TeleEditor.Delete(_folders, n);
            if (err != null) { ThemedBox.Show(this, err, "SelectOR", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The deleted entry is gone, so the reload selects the first destination.
            Changed = true; Reload(null);
        }

        private void Edit(string model, string existing, List<string> lines)
        {
            // The model choices are the author destinations plus the current model; other SelectOR
            // destinations are left out.
            var models = _dests.Select(d => d.name).Where(d => !Mine(d) || d == model).ToList();
            // If the model is not among the listed destinations it is put first, so it can still
            // be picked.
            if (!models.Contains(model)) models.Insert(0, model);

            using (var dlg = new FormDialog(existing == null ? Tr("Nuevo teleindicador") : Tr("Modificar el teleindicador"), Tr("Guardar"), 560, "🚉", Tr("El texto se dibuja como en el cartel del modelo (mismos puntos y colores).")))
            {
                // The combo shows Nice names in the same order as models, so dlg.Index("model")
                // maps straight back into models.
                dlg.AddCombo("model", Tr("Modelo (un destino del tren)"), models.Select(Teleindicadores.Nice), Math.Max(0, models.IndexOf(model)));
                var name = dlg.AddText("name", Tr("Nombre del destino"), existing == null ? "" : Teleindicadores.Nice(existing), Tr("p. ej. Valladolid"));
                // When editing, the name fixes the folder, so it cannot be changed.
                if (existing != null) name.Enabled = false;  // la carpeta (y la ruta) no se cambia
                var l1 = dlg.AddText("l1", Tr("Texto (línea 1)"), lines.ElementAtOrDefault(0) ?? "", Tr("p. ej. VALLADOLID"));
                var l2 = dlg.AddText("l2", Tr("Línea 2 (si el cartel tiene más de una)"), lines.ElementAtOrDefault(1) ?? "");
                var l3 = dlg.AddText("l3", Tr("Línea 3"), lines.ElementAtOrDefault(2) ?? "");

                var pv = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(24, 26, 30) };
                dlg.AddControl(pv, Theme.Px(150));
                var warn = dlg.AddInfo(" ");  // aviso de si cabe en el cartel

                void RefreshPreview()
                {
                    // A -1 combo index falls back to the first model.
                    string m = models[Math.Max(0, dlg.Index("model"))];
                    var ls = new List<string> { l1.Box.Text, l2.Box.Text, l3.Box.Text };
                    // The same detach-then-dispose order as in ShowSelected.
                    var old = pv.Image; pv.Image = null; old?.Dispose();
                    try { using (var bmp = TeleEditor.Preview(_folders, m, ls)) pv.Image = Teleindicadores.Readable(bmp, Theme.Px(90)); }
                    catch { /* previsualización no disponible */ }
                    // LastFits is read right after the Preview call and decides both the colour
                    // and the text of the warning.
                    warn.ForeColor = TeleEditor.LastFits ? Theme.Subtle : Color.FromArgb(255, 183, 77);
                    warn.Text = TeleEditor.LastFits ? Tr("Vista previa del cartel (como se verá en el tren).") : Tr("No cabe todo en el cartel: se corta. Abrévialo o usa menos letras.");
                }
                l1.Box.TextChanged += (s, e) => RefreshPreview();
                l2.Box.TextChanged += (s, e) => RefreshPreview();
                l3.Box.TextChanged += (s, e) => RefreshPreview();
                (dlg.Field("model") as ComboBox).SelectedIndexChanged += (s, e) => RefreshPreview();
                // The first preview is drawn once the dialog is shown with its fields filled.
                dlg.Shown += (s, e) => RefreshPreview();

                // guardar: cede el turno a la interfaz antes de escribir el destino
                dlg.Validate = async d =>
                {
                    // Yielding lets the interface process pending messages before the synchronous
                    // save runs.
                    await Task.Yield();
                    string m = models[Math.Max(0, d.Index("model"))];
                    string n = existing ?? d.Get("name");
                    // Only new destinations are checked: the folder name derived from the typed
                    // name is compared with the existing names, ignoring case.
                    if (existing == null && _dests.Any(x => string.Equals(x.name, TeleEditor.FolderName(n), StringComparison.OrdinalIgnoreCase))) return string.Format(Tr("Ya hay un destino que se llama «{0}»."), n);
                    // The last argument tells Save whether an existing destination is being
                    // rewritten.
                    var err = TeleEditor.Save(_folders, m, n, new List<string> { d.Get("l1"), d.Get("l2"), d.Get("l3") }, existing != null);
                    // Created is set only when Save returns no error. The returned string is the
                    // error message, or null on success.
                    if (err == null) Created = existing ?? TeleEditor.FolderName(n);
                    return err;
                };
                // Reloading with Created selects the destination that was just created or edited.
                if (dlg.ShowDialog(this) == DialogResult.OK) { Changed = true; Reload(Created); }
            }
        }

        /// <summary>
        /// Disposes the last preview bitmap still held by the PictureBox.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { _pic.Image?.Dispose(); base.OnFormClosed(e); }
    }
}
