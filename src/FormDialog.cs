/*
 * Builds themed dialogs. FormDialog stacks labelled fields top-down in a body panel, and each Add
 * call places a control below the previous one and stores it under a key for Get, Index and Field.
 * OnLoad fits the window height to what was added, so fields must be added before the dialog is
 * shown. Pressing OK runs the async Validate hook, which decides whether the dialog closes or
 * shows an error. TextPromptDialog is a one-field FormDialog, and ThemedBox builds a
 * MessageBox-like form from the same header and footer pieces.
 */
namespace SelectOR
{
    /// <summary>
    /// Diálogo de campos con cabecera, cuerpo en columna y pie Aceptar/Cancelar. Validate corre al
    /// pulsar el botón: null cierra con OK; un texto se enseña en el pie y el diálogo sigue abierto.
    /// </summary>
    public class FormDialog : Form
    {
        /// <summary>
        /// When null, OK closes at once. An exception thrown by the hook is shown like a returned
        /// error text.
        /// </summary>
        public Func<FormDialog, Task<string>> Validate;
        /// <summary>
        /// Adding with a key already used replaces the dictionary entry. The earlier control stays
        /// in the body.
        /// </summary>
        readonly Dictionary<string, Control> _fields = new Dictionary<string, Control>();
        readonly Panel _body = new Panel { Dock = DockStyle.Fill };
        readonly DialogKit.Header _head;
        readonly DialogKit.Footer _foot = new DialogKit.Footer();
        readonly Label _err;
        readonly RoundButton _ok;
        /// <summary>
        /// The top of the next control placed in the body, advanced by Place.
        /// </summary>
        int _y = Theme.Px(14);

        public FormDialog(string title, string okText, int width, string emoji, string subtitle)
        {
            Text = title; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            DialogKit.Dress(this);
            // The height of 200 is provisional; OnLoad recomputes it.
            ClientSize = new Size(Theme.Px(width), Theme.Px(200));
            _body.BackColor = Theme.Bg;
            _ok = DialogKit.Fit(DialogKit.Primary(okText, 120), 120);
            var cancel = DialogKit.Secondary(I18n.T("Cancelar"), 110);
            cancel.DialogResult = DialogResult.Cancel;
            // The error label takes the dialog width minus 300 scaled units; for the 480-wide
            // prompt, that is 180 units.
            _err = new Label { AutoSize = false, Width = Theme.Px(width) - Theme.Px(300), ForeColor = Color.FromArgb(255, 138, 128),
                BackColor = _foot.BackColor, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Font(8.75f) };
            _foot.AddRight(_ok, cancel); _foot.AddLeft(_err);
            // The OK button has no DialogResult of its own, so it only closes the dialog when Ok
            // sets one after validation.
            _ok.Click += async (s, e) => await Ok();
            AcceptButton = _ok; CancelButton = cancel;
            _head = new DialogKit.Header(title, subtitle, emoji);
            Controls.Add(_body); Controls.Add(_foot); Controls.Add(_head);
        }

        async Task Ok()
        {
            // Disabling the button keeps a second click from starting another validation while the
            // first is awaited.
            _ok.Enabled = false; _err.Text = "";
            string err = null;
            try { if (Validate != null) err = await Validate(this); }
            catch (Exception ex) { err = ex.Message; }
            // The form may be closed and disposed while Validate runs, and then its controls must
            // not be touched.
            if (IsDisposed) return;
            _ok.Enabled = true;
            if (err == null) DialogResult = DialogResult.OK; else _err.Text = err;
        }

        Label Caption(string text, Color c)
        {
            var l = new Label { Text = text, AutoSize = false, ForeColor = c, Font = Theme.Font(8.75f, FontStyle.Bold), UseMnemonic = false };
            // Every field gets a 20-unit caption placed just above it.
            Place(l, Theme.Px(20));
            return l;
        }

        void Place(Control c, int h)
        {
            int pad = Theme.Px(20);
            // Full body width minus 20 on each side, anchored to stretch sideways. The next
            // control starts 8 units below this one.
            c.SetBounds(pad, _y, ClientSize.Width - 2 * pad, h);
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            _body.Controls.Add(c);
            _y += h + Theme.Px(8);
        }

        public RoundedInput AddText(string key, string label, string value, string placeholder = null, bool required = true)
        {
            // Los campos optativos llevan el rótulo en gris.
            Caption(label, required ? Theme.Text : Theme.Subtle);
            var t = new RoundedInput(placeholder);
            t.Box.Text = value ?? "";
            Place(t, Theme.Px(34));
            return (RoundedInput)(_fields[key] = t);
        }

        public RoundedInput AddMultiline(string key, string label, string value, int h)
        {
            Caption(label, Theme.Text);
            var t = new RoundedInput(null);
            t.Box.Multiline = true; t.Box.AcceptsReturn = true; t.Box.ScrollBars = ScrollBars.Vertical;
            t.Box.Text = value ?? "";
            Place(t, Theme.Px(h));
            return (RoundedInput)(_fields[key] = t);
        }

        public ThemeCombo AddCombo(string key, string label, IEnumerable<string> items, int sel)
        {
            Caption(label, Theme.Text);
            var cb = DialogKit.Combo();
            foreach (var it in items) cb.Items.Add(it);
            // The requested index is clamped into range: -5 gives 0, and 9 with three items gives
            // 2. An empty list keeps no selection.
            if (cb.Items.Count > 0) cb.SelectedIndex = Math.Max(0, Math.Min(sel, cb.Items.Count - 1));
            Place(cb, cb.PreferredHeight);
            return (ThemeCombo)(_fields[key] = cb);
        }

        public Label AddInfo(string text, Color? color = null)
        {
            var l = new Label { Text = text, AutoSize = false, ForeColor = color ?? Theme.Subtle, Font = Theme.Font(8.75f), UseMnemonic = false };
            int w = ClientSize.Width - 2 * Theme.Px(20);
            // Height is the word-wrapped text height at the usable width plus 4, with a minimum of
            // 22.
            Place(l, Math.Max(Theme.Px(22), TextRenderer.MeasureText(text, l.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak).Height + Theme.Px(4)));
            return l;
        }

        public void AddControl(Control c, int h) => Place(c, h);

        /// <summary>Texto del campo: lo escrito, o el elemento elegido de un combo.</summary>
        public string Get(string key) => Field(key) switch
        {
            RoundedInput t => t.Box.Text,
            ComboBox cb => cb.SelectedItem?.ToString() ?? "",
            Control c => c.Text,
            _ => "",
        };

        /// <summary>
        /// Returns -1 both for a key that is missing and for one that is not a combo.
        /// </summary>
        public int Index(string key) => Field(key) is ComboBox cb ? cb.SelectedIndex : -1;

        public Control Field(string key) => _fields.TryGetValue(key, out var c) ? c : null;

        protected override void OnLoad(EventArgs e)
        {
            // Header, stacked fields (_y already includes the top margin and the last gap), a
            // 6-unit margin and the footer.
            ClientSize = new Size(ClientSize.Width, _head.Height + _y + Theme.Px(6) + _foot.Height);
            // Focus goes to the text box of the first enabled RoundedInput found among the fields.
            foreach (var c in _fields.Values) if (c is RoundedInput t && t.Enabled) { ActiveControl = t.Box; break; }
            base.OnLoad(e);
        }
    }

    /// <summary>Pide una línea de texto.</summary>
    public class TextPromptDialog : FormDialog
    {
        public TextPromptDialog(string title, string prompt, string value, string placeholder, string ok, string emoji)
            : base(title, ok, 480, emoji, null)
        {
            // Stored under key "v", which Value reads back.
            AddText("v", prompt, value, placeholder);
        }

        public string Value => Get("v");
    }

    /// <summary>MessageBox con el tema oscuro y los botones en castellano.</summary>
    public static class ThemedBox
    {
        /// <summary>
        /// Each button style maps to localized captions and results. Any style not listed gets a
        /// single Aceptar/OK button.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None, int defBtn = 0)
        {
            (string, DialogResult)[] bs = buttons switch
            {
                MessageBoxButtons.OKCancel => new[] { ("Aceptar", DialogResult.OK), ("Cancelar", DialogResult.Cancel) },
                MessageBoxButtons.YesNo => new[] { ("Sí", DialogResult.Yes), ("No", DialogResult.No) },
                MessageBoxButtons.YesNoCancel => new[] { ("Sí", DialogResult.Yes), ("No", DialogResult.No), ("Cancelar", DialogResult.Cancel) },
                MessageBoxButtons.RetryCancel => new[] { ("Reintentar", DialogResult.Retry), ("Cancelar", DialogResult.Cancel) },
                MessageBoxButtons.AbortRetryIgnore => new[] { ("Anular", DialogResult.Abort), ("Reintentar", DialogResult.Retry), ("Omitir", DialogResult.Ignore) },
                _ => new[] { ("Aceptar", DialogResult.OK) },
            };
            // The icon only picks an emoji for the header; other icons show none.
            string emoji = icon switch
            {
                MessageBoxIcon.Warning => "⚠", MessageBoxIcon.Error => "⛔", MessageBoxIcon.Question => "❓", MessageBoxIcon.Information => "ℹ", _ => null,
            };
            using var f = new Form { Text = caption, ShowInTaskbar = false, StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent };
            DialogKit.Dress(f);
            int w = Theme.Px(460), pad = Theme.Px(24);
            var lbl = new EmojiLabel { Text = text ?? "", Dock = DockStyle.Fill, Padding = new Padding(pad, Theme.Px(16), pad, Theme.Px(12)), ForeColor = Theme.Text, BackColor = Theme.Bg };
            var ft = new DialogKit.Footer();
            // The first button is drawn as primary and the rest as secondary, each returning its
            // mapped DialogResult.
            var btns = bs.Select((b, i) => { var r = i == 0 ? DialogKit.Primary(I18n.T(b.Item1), 100) : DialogKit.Secondary(I18n.T(b.Item1), 100); r.DialogResult = b.Item2; return DialogKit.Fit(r, 100); }).ToArray();
            ft.AddRight(btns.Reverse().ToArray());
            // defBtn is clamped to the buttons there are: 5 with YesNo makes No the Enter button.
            f.AcceptButton = btns[Math.Max(0, Math.Min(defBtn, btns.Length - 1))];
            // Escape presses the last button, which is Cancel or No in those styles, or the only
            // button. AbortRetryIgnore gets no Escape button.
            if (bs.Any(b => b.Item2 == DialogResult.Cancel || b.Item2 == DialogResult.No) || btns.Length == 1) f.CancelButton = btns[btns.Length - 1];
            f.Controls.Add(lbl); f.Controls.Add(ft);
            DialogKit.Crown(f, caption, null, emoji);
            // NoPrefix measures an "&" as a literal character, the way the label shows it.
            int th = TextRenderer.MeasureText(text ?? "", f.Font, new Size(w - 2 * pad, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            // Height is 60 units above the text, 28 below it, and then the footer.
            f.ClientSize = new Size(w, Theme.Px(60) + th + Theme.Px(28) + ft.Height);
            // Modal; the form is disposed by the using once the result is returned.
            return f.ShowDialog(owner);
        }
    }
}
