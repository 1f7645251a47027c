/*
 * Reads the game controllers on each tick, turns a stick or button the user moves into a
 * JoyBinding, and keeps the axis and button rows in step with the live controller state. Tick is
 * the driver: it reads every device into _st, runs Capture while a capture is armed, then
 * refreshes the row values and repaints. StartCapture records baseline axis positions and button
 * masks, and Capture compares each later read against them to find what changed. Each binding
 * change here is followed by Save and Rebuild, and Rebuild ends with UpdateRows. The file also
 * builds the General page for the language and HUD size settings.
 */
using System.Diagnostics;
using System.Globalization;

namespace SelectOR;

public sealed partial class SelectorSettingsDialog : Form
{
    /// <summary>
    /// Returns null for a key with no read state, so UpdateRows can show a binding whose device is
    /// missing without throwing.
    /// </summary>
    public Joy.State? StateOf(string key) => _st.TryGetValue(key, out Joy.State? s) ? s : null;
    void Tick()
    {
        // Calls Enumerate whenever more than three seconds have passed since _enumAt, so the
        // device list is refreshed on a slow cycle rather than on every tick.
        if (DateTime.UtcNow - _enumAt > TimeSpan.FromSeconds(3)) Enumerate();
        // Each device in _devs needs an entry in _st, because the indexer throws for a missing
        // key.
        foreach (var d in _devs!) Joy.Source.Read(d, _st[d.Key]);
        // Capture runs after the fresh read, so it compares this tick's values against the
        // baselines.
        if (_capAxis != null || _capButton) Capture();
        _lblStatus.Text = _status ?? "";
        UpdateRows();
        _devView.Invalidate(); _axes.Invalidate(); _buttons.Invalidate();
    }
    /// <summary>
    /// A non-null axisAction arms an axis capture and button=true arms a button capture; the user
    /// has 12 seconds. The baselines come from a fresh read, so a stick that is already off centre
    /// or a button that is already held does not count as input.
    /// </summary>
    void StartCapture(string? axisAction, bool button)
    {
        _capAxis = axisAction;
        _capButton = button;
        _capUntil = DateTime.UtcNow.AddSeconds(12);
        _capBase.Clear(); _capBtnBase.Clear();
        foreach (var d in _devs!)
        {
            Joy.Source.Read(d, _st[d.Key]);
            // Cloned so the baseline is its own array and later reads into the same state cannot
            // change it.
            _capBase[d.Key] = (float[])_st[d.Key].Axes.Clone();
            _capBtnBase[d.Key] = _st[d.Key].Buttons;
        }
        _status = _devs.Count == 0 ? I18n.T("No hay ningún mando conectado.")
            : button ? I18n.T("Pulsa el botón del mando… (Esc: cancelar)")
            : string.Format(I18n.T("Mueve la palanca del {0}… (Esc: cancelar)"), Joy.Label(axisAction!).ToLowerInvariant());
        // With no device connected the capture is disarmed at once, and only the status message
        // remains.
        if (_devs.Count == 0) { _capAxis = null; _capButton = false; }
    }
    void StopCapture(string msg) { _capAxis = null; _capButton = false; _status = msg; }
    void Capture()
    {
        if (DateTime.UtcNow > _capUntil) { StopCapture(I18n.T("No se ha movido nada: vuelve a intentarlo.")); return; }
        foreach (var d in _devs!)
        {
            var st = _st[d.Key];
            if (_capAxis != null && _capBase.TryGetValue(d.Key, out var b0))
            {
                // Only the first six axes are checked, and an axis counts as moved once it is more
                // than 0.25 from its baseline. For example, a baseline of 0.10 and a reading of
                // 0.40 give 0.30 and trigger; a reading of 0.30 gives 0.20 and does not.
                for (int i = 0; i < d.Axes && i < 6; i++)
                    if (Math.Abs(st.Axes[i] - b0[i]) > 0.25f)
                    {
                        // Una palanca física ya usada con otra función se lleva a la nueva.
                        string act = _capAxis;
                        // Drops any axis binding for this action or for an action that
                        // Joy.Conflicts lists, plus any binding already on this device's axis i.
                        // Afterwards one action has one axis and one axis has one action.
                        Bindings.RemoveAll(x => x.Axis && (x.Action == act || Joy.Conflicts(act).Contains(x.Action)
                            || (x.Device == d.Key && x.Index == i)));
                        Bindings.Add(new JoyBinding { Device = d.Key, DeviceName = d.Name, Axis = true, Index = i, Action = act });
                        Save(); Rebuild();
                        StopCapture(string.Format(I18n.T("{0}: palanca {1} de {2}."), Joy.Label(act), Joy.AxisName(d.Key, i), d.Name)
                            + (Joy.Conflicts(act).Length > 0 ? " " + I18n.T("(no va a la vez que el regulador o el freno dinámico sueltos)") : ""));
                        return;
                    }
            }
            if (_capButton && _capBtnBase.TryGetValue(d.Key, out var bb))
            {
                // Bits that are down now but were not in the baseline. For example, baseline
                // 0b0101 and current 0b0111 give 0b0010, which is button 1.
                ulong nuevos = st.Buttons & ~bb;
                for (int i = 0; i < 64; i++)
                    if ((nuevos & (1UL << i)) != 0) { _capButton = false; PickButtonAction(d, i); return; }
                // ANDing with the current mask removes released buttons from the baseline.
                // Baseline 0b0101 with current 0b0001 becomes 0b0001, so pressing button 2 again
                // now counts.
                _capBtnBase[d.Key] = st.Buttons & bb;             // los que ya se estaban pulsando no cuentan
            }
        }
    }
    /// <summary>
    /// Shows a menu under the add-button button with one item per button action. An item is checked
    /// if this physical button already has that action, and clicking an item goes to AssignButton.
    /// </summary>
    void PickButtonAction(Joy.Device d, int index)
    {
        _status = string.Format(I18n.T("Botón {0} de {1}: elige qué hace."), Joy.ButtonName(d.Key, index), d.Name);
        var cm = MenuStyle.Apply(new ContextMenuStrip { ShowImageMargin = false });
        cm.Items.Add(new ToolStripMenuItem(string.Format(I18n.T("Botón {0} · {1}"), Joy.ButtonName(d.Key, index), d.Name)) { Enabled = false });
        cm.Items.Add(new ToolStripSeparator());
        foreach (var (a, nom) in Joy.ButtonActions)
        {
            string act = a;
            var mi = new ToolStripMenuItem(I18n.T(nom)) { Checked = Bindings.Any(x => !x.Axis && x.Device == d.Key && x.Index == index && x.Action == act) };
            mi.Click += (s, e) => AssignButton(d, index, act);
            cm.Items.Add(mi);
        }
        // Al cerrarse el menú se libera con retardo.
        cm.Closed += (s, e) => { try { BeginInvoke(new Action(cm.Dispose)); } catch { } };
        // Anchors the menu at the button's bottom-left corner in screen coordinates.
        var p = _btnAddButton.PointToScreen(new Point(0, _btnAddButton.Height));
        cm.Show(p);
    }
    /// <summary>
    /// Replaces any binding on this physical button, so a button has at most one action. Different
    /// buttons can still share one action.
    /// </summary>
    public void AssignButton(Joy.Device d, int index, string act)
    {
        Bindings.RemoveAll(x => !x.Axis && x.Device == d.Key && x.Index == index);
        Bindings.Add(new JoyBinding { Device = d.Key, DeviceName = d.Name, Axis = false, Index = index, Action = act });
        Save(); Rebuild();
        _status = string.Format(I18n.T("Botón {0}: {1}."), Joy.ButtonName(d.Key, index), Joy.Label(act));
    }

    public string? Status => _status;
    public RowsView AxesView => _axes;
    public RowsView ButtonsView => _buttons;
    public void ClickAddButton() => StartCapture(null, true);
    public void ClickQuick() => QuickQuadrant();
    /// <summary>
    /// Binds axes 0, 1 and 2 of the first device with at least three axes to throttle, train brake
    /// and engine brake. It first clears the bindings for those actions, for every combined action,
    /// and for that device's first three axes.
    /// </summary>
    void QuickQuadrant()
    {
        var d = _devs!.FirstOrDefault(x => x.Axes >= 3);
        if (d == null) { _status = I18n.T("No hay ningún mando con 3 palancas conectado."); return; }
        string[] acts = ["THROTTLE", "TRAIN_BRAKE", "ENGINE_BRAKE"];
        Bindings.RemoveAll(x => x.Axis && (acts.Contains(x.Action) || Joy.Combined(x.Action)
            || (x.Device == d.Key && x.Index < 3)));
        for (int i = 0; i < 3; i++)
            Bindings.Add(new JoyBinding { Device = d.Key, DeviceName = d.Name, Axis = true, Index = i, Action = acts[i] });
        Save(); Rebuild();
        _status = string.Format(I18n.T("{0}: palanca 1 regulador, 2 freno de tren, 3 freno de locomotora (muévelas para comprobarlo)."), d.Name);
    }
    void Rebuild()
    {
        // One row per axis action, bound or not, using the first binding found for the action. The
        // chip order is the contract with AxisChip: 0 assign, 1 invert, 2 rest only for combined
        // actions, then remove.
        _axes.Rows = [.. Joy.AxisActions.Select(a =>
        {
            var b = Bindings.FirstOrDefault(x => x.Axis && x.Action == a.Item1);
            return new RowsView.Row
            {
                Tag = a.Item1, Title = I18n.T(a.Item2),
                Sub = b == null ? I18n.T("Sin asignar") : string.Format(I18n.T("Palanca {0} · {1}"), Joy.AxisName(b.Device, b.Index), b.DeviceName),
                HasBar = b != null, Centered = Joy.Centered(a.Item1),
                Chips = b == null ? [I18n.T("Asignar")]
                    : Joy.Combined(a.Item1)
                        ? [I18n.T("Asignar"), b.Invert ? I18n.T("Invertida ✓") : I18n.T("Invertir"), RestChip(b), I18n.T("Quitar")]
                        : [I18n.T("Asignar"), b.Invert ? I18n.T("Invertida ✓") : I18n.T("Invertir"), I18n.T("Quitar")],
            };
        })];
        // Button rows exist only for real bindings and are sorted by device name, then index. Tag
        // holds the binding itself so ButtonChip can change or remove it.
        _buttons.Rows = [.. Bindings.Where(x => !x.Axis).OrderBy(x => x.DeviceName).ThenBy(x => x.Index).Select(b => new RowsView.Row
        {
            Tag = b, Title = Joy.Label(b.Action),
            Sub = string.Format(I18n.T("Botón {0} · {1}"), Joy.ButtonName(b.Device, b.Index), b.DeviceName), Lamp = true,
            Chips = [b.Toggle ? I18n.T("Conmutador ✓") : I18n.T("Pulsador"), I18n.T("Quitar")],
        })];
        // The quick setup button is shown only when a device with at least three axes is present.
        _btnQuick.Visible = _devs!.Any(x => x.Axes >= 3);
        UpdateRows();
    }
    void UpdateRows()
    {
        foreach (var r in _axes.Rows)
        {
            var b = Bindings.FirstOrDefault(x => x.Axis && x.Action == (string)r.Tag!);
            var st = b == null ? null : StateOf(b.Device);
            // Live needs both a read state and a device that Dev still finds.
            r.Live = st != null && Dev(b!.Device) != null;
            // The index is clamped to 0..5, the same six axes Capture watches. An unbound row
            // shows 0.
            r.Value = st == null ? 0f : Joy.Value(b!, st.Axes[Math.Max(0, Math.Min(5, b!.Index))], RestOf(b!));
        }
        foreach (var r in _buttons.Rows)
        {
            var b = (JoyBinding)r.Tag!;
            var st = StateOf(b.Device);
            r.Live = st != null && Dev(b.Device) != null;
            r.On = st != null && Joy.Down(st, b.Index);
        }
    }
    /// <summary>
    /// Chip numbers follow the order set in Rebuild. An unbound row reaches only chip 0, because
    /// the other chips return once b is null.
    /// </summary>
    void AxisChip(RowsView.Row r, int chip)
    {
        string act = (string)r.Tag!;
        var b = Bindings.FirstOrDefault(x => x.Axis && x.Action == act);
        if (chip == 0) { StartCapture(act, false); return; }
        if (b == null) return;
        if (chip == 1) { b.Invert = !b.Invert; Save(); Rebuild(); }
        if (Joy.Combined(act) && chip == 2) { AskRest(b); return; }
        // The remove chip is number 3 for a combined action and number 2 otherwise, since the rest
        // chip comes before it.
        if (chip == (Joy.Combined(act) ? 3 : 2)) { Bindings.Remove(b); Save(); Rebuild(); _status = string.Format(I18n.T("{0}: sin asignar."), Joy.Label(act)); }
    }
    void ButtonChip(RowsView.Row r, int chip)
    {
        if (r.Tag is not JoyBinding b) return;
        if (chip == 0)
        {
            bool nuevo = !b.Toggle;
            // The new mode is applied to every button binding with the same action, so that action
            // behaves the same from any button.
            foreach (var x in Bindings.Where(x => !x.Axis && x.Action == b.Action)) x.Toggle = nuevo;
            Save(); Rebuild();
            _status = string.Format(nuevo ? I18n.T("{0}: conmutador (una pulsación lo activa y la siguiente lo suelta).")
                : I18n.T("{0}: pulsador (activo mientras lo mantienes pulsado)."), Joy.Label(b.Action));
        }
        // Chip 1 is "Quitar", the second chip in the button rows built by Rebuild.
        if (chip == 1) { Bindings.Remove(b); Save(); Rebuild(); }
    }
    // El reposo de una palanca que manejan a la vez el regulador y un freno, en qué punto está (%).
    static string RestChip(JoyBinding b) => b.Rest is { } r ? string.Format(I18n.T("Reposo {0} %"), Math.Round(r * 100)) : I18n.T("Reposo");
    /// <summary>
    /// A non-combined action rests at 0.5. A stored Rest is clamped to 0.05..0.95 and flipped,
    /// because it is measured from full traction: Rest 0.30 gives 0.70. With no stored value the
    /// current cab's rest is used, and an exception or a null result falls back to 0.5.
    /// </summary>
    static double RestOf(JoyBinding b)
    {
        if (!Joy.Combined(b.Action)) return 0.5;
        if (b.Rest is double r) return 1 - Math.Max(0.05, Math.Min(0.95, r));
        JoyCab? c = null;
        try { c = CabNow?.Invoke(); } catch { }
        return c?.Rest ?? 0.5;
    }

    // Dónde está la muesca de reposo de la palanca: lo normal es la mitad, pero hay palancas con
    // una muesca más abajo o más arriba. Se escribe en tanto por ciento desde la tracción máxima.
    void AskRest(JoyBinding b)
    {
        JoyCab? c = null;
        try { c = CabNow?.Invoke(); } catch { }
        using var dlg = new FormDialog(I18n.T("Reposo de la palanca"), I18n.T("Aceptar"), 500, "🎚", Joy.Label(b.Action));
        dlg.AddInfo(I18n.T("El punto de la palanca donde no hay ni tracción ni freno, medido desde la tracción máxima (50 % = en el centro). Si tu palanca tiene una muesca, ponlo donde está."), null);
        // Pre-fills the stored rest as a whole percent, or leaves the box empty for automatic.
        var box = dlg.AddText("r", I18n.T("Reposo (%)"), b.Rest is double r ? Math.Round(r * 100).ToString(CultureInfo.InvariantCulture) : "", I18n.T("automático"));
        dlg.AddInfo(c == null ? I18n.T("Déjalo vacío para usar el del manipulador de cada tren (si su .eng no tiene, en el centro). Ahora: sin manipulador combinado en el tren elegido.")
            : string.Format(I18n.T("Déjalo vacío para usar el del manipulador de cada tren. Tren elegido ({0}): regulador + {1}, reposo al {2} %."),
                c.Engine, c.Brake == "DYNAMIC_BRAKE" ? I18n.T("freno dinámico") : I18n.T("freno de tren"), Math.Round(c.Split * 100)), null);
        dlg.Validate = d =>
        {
            // Accepts input such as "40", "40 %" or "37,5". The comma becomes a dot for the
            // invariant parse, and the 5..95 range matches the clamp in RestOf.
            string s = d.Get("r").Trim().TrimEnd('%').Trim();
            return Task.FromResult<string?>(s.Length == 0 || (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v >= 5 && v <= 95) ? null : I18n.T("Escribe un número entre 5 y 95, o déjalo vacío."));
        };
        dlg.Shown += (_, _) => { try { box.Box.Focus(); box.Box.SelectAll(); } catch { } };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string s2 = dlg.Get("r").Trim().TrimEnd('%').Trim();
        // The value is rounded to a whole percent and stored as a fraction: "37,5" gives 37.5,
        // which rounds to 38 (to even), so 0.38. An empty box stores null, which means automatic.
        b.Rest = s2.Length > 0 && double.TryParse(s2.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) ? Math.Round(p) / 100 : null;
        Save(); Rebuild();
    }

    /// <summary>
    /// Builds a two-column table with captions on the left and controls on the right. The page is
    /// created hidden.
    /// </summary>
    Panel BuildGeneralPage()
    {
        Label Caption(string t) => new()
        {
            Text = t, AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Bg,
            Font = Theme.Font(10f, FontStyle.Bold),
            Margin = new Padding(0, Theme.Px(14), Theme.Px(16), 0),
        };
        Label Note(string t) => new()
        {
            Text = t, AutoSize = true, MaximumSize = new Size(Theme.Px(560), 0),
            ForeColor = Theme.Subtle, BackColor = Theme.Bg, Font = Theme.Font(8.75f),
            Margin = new Padding(0, Theme.Px(4), 0, Theme.Px(6)),
        };
        var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(20), Theme.Px(16), Theme.Px(20), Theme.Px(8)), Visible = false };
        var tbl = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Theme.Bg,
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // Idioma.
        var langCb = DialogKit.Combo();
        langCb.Width = Theme.Px(300);
        langCb.Margin = new Padding(0, Theme.Px(8), 0, 0);
        // Parallel to the combo items: index 0 is "auto" and the rest follow I18n.Languages in
        // order.
        string[] codes = ["auto", .. I18n.Languages.Select(l => l.Item1)];
        langCb.Items.Add(I18n.T("Automático (el de Open Rails o Windows)"));
        foreach (var (_, name) in I18n.Languages) langCb.Items.Add(name);
        // A saved code that is not in the list selects index 0.
        int li = Array.IndexOf(codes, string.IsNullOrEmpty(_prefs.UiLanguage) ? "auto" : _prefs.UiLanguage);
        langCb.SelectedIndex = li >= 0 ? li : 0;
        var restart = DialogKit.Fit(DialogKit.Secondary(I18n.T("Volver a abrir SelectOR"), 130), 180);
        restart.Height = Theme.Px(32);
        restart.Margin = new Padding(0, Theme.Px(4), 0, 0);
        restart.Visible = false;
        var note = Note(I18n.T("Se aplica al volver a abrir SelectOR."));
        langCb.SelectedIndexChanged += (_, _) =>
        {
            if (langCb.SelectedIndex < 0) return;
            string code = codes[langCb.SelectedIndex];
            // Skips saving when the choice is unchanged; a null preference counts as "auto".
            if (code == (_prefs.UiLanguage ?? "auto")) return;
            _prefs.UiLanguage = code;
            Save();
            // The restart button appears when the chosen code resolves to a language other than
            // the current one, or when any explicit code is chosen.
            restart.Visible = I18n.Resolve(code) != I18n.Lang || code != "auto";
        };
        restart.Click += (_, _) =>
        {
            Save();
            try
            {
                // Starts a new instance before exiting. If the start throws, the handler returns
                // and the current instance stays open.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                });
            }
            catch { return; }
            Application.Exit();
        };
        var row = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Theme.Bg, Margin = new Padding(0),
        };
        row.Controls.Add(langCb);
        row.Controls.Add(note);
        row.Controls.Add(restart);
        tbl.Controls.Add(Caption(I18n.T("Idioma de SelectOR")), 0, 0);
        tbl.Controls.Add(row, 1, 0);

        // Tamaño del HUD.
        var hudCb = DialogKit.Combo();
        hudCb.Width = Theme.Px(120);
        hudCb.Margin = new Padding(0, Theme.Px(8), 0, 0);
        foreach (int pct in HudScale.Choices) hudCb.Items.Add(pct + " %");
        int si = Array.IndexOf(HudScale.Choices, _prefs.HudScalePct);
        // A saved scale that is not among the choices selects the first one.
        hudCb.SelectedIndex = si >= 0 ? si : 0;
        hudCb.SelectedIndexChanged += (_, _) =>
        {
            if (hudCb.SelectedIndex < 0) return;
            _prefs.HudScalePct = HudScale.Choices[hudCb.SelectedIndex];
            Save();
            // Applied immediately, without a restart, unlike the language.
            HudScale.Set(_prefs.HudScalePct);
        };
        var hudRow = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Theme.Bg, Margin = new Padding(0),
        };
        hudRow.Controls.Add(hudCb);
        hudRow.Controls.Add(Note(I18n.T("Para pantallas grandes: el HUD, la hoja de ruta y el chat, más grandes y nítidos. Se aplica al momento.")));
        tbl.Controls.Add(Caption(I18n.T("Tamaño del HUD, la hoja de ruta y el chat:").TrimEnd(':')), 0, 1);
        tbl.Controls.Add(hudRow, 1, 1);
        page.Controls.Add(tbl);
        return page;
    }
}
