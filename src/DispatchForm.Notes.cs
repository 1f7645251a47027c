/*
 * Draws admin notes (text boxes and arrows) on the dispatch canvas and handles adding, changing
 * and removing them. It also folds the dependency list, shows the menu that changes a traffic
 * controller object's indication, and smooths train positions between updates. Notes in _notes are
 * filtered by NoteView. DrawNotes recomputes each note's Hit rectangle on every paint, and NoteAt
 * uses those rectangles for right-clicks. An arrow takes two clicks: NotesRightClick sets
 * _arrowFrom and _arrowView, then ArrowClick ends it and opens EditNote, which saves through an
 * RPC. The Bt methods read indication states from _pilot and hook its events the first time they
 * are used, while a repaint timer and SmoothWorld interpolate train positions kept in _smooth by
 * train name.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace SelectOR;

public sealed partial class DispatchForm
{
    // ===== Notas del puesto de mando (solo administradores) =====
    // Un texto o una flecha sobre una vista del puesto: la ven todos los que abren esa misma vista.
    void DrawNotes(Graphics g, Rectangle area)
    {
        var vista = NoteView;
        if (vista == null)
            return;
        // When notes are hidden the list is empty and no note is drawn, but an arrow being placed
        // is still drawn further down.
        var ns = _showNotes ? _notes.Where(n => n.View == vista).ToList() : new List<Note>();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var n in ns)
        {
            var col = NoteColor(n.Color);
            // Size 1 gives 8.5, size 3 gives 13, and any other value, including 2 or out-of-range
            // sizes, gives 10.5.
            float emsize = n.Size == 1 ? 8.5f : n.Size == 3 ? 13f : 10.5f;
            var a = NoteScreen(n.X1, n.Y1);
            // Hit is rebuilt on every paint, so a note can only be clicked where it was last
            // drawn; a text note with a blank body keeps an empty Hit and cannot be clicked.
            n.Hit = RectangleF.Empty;
            // An arrow whose end is NaN draws no line, only its label placed above the start
            // point.
            if (n.Kind == "arrow" && !float.IsNaN(n.X2))
            {
                var b = NoteScreen(n.X2, n.Y2);
                float w = n.Size == 1 ? 2f : n.Size == 3 ? 4f : 3f;
                // A darker pen 3 px wider is drawn first, as an outline, so the coloured line
                // stays visible on any background.
                using (var back = new Pen(Color.FromArgb(200, 12, 14, 17), w + 3)) { back.StartCap = LineCap.Round; back.EndCap = LineCap.Round; g.DrawLine(back, a, b); }
                using (var line = new Pen(col, w) { StartCap = LineCap.Round, CustomEndCap = new AdjustableArrowCap(3.5f, 4f) })
                    g.DrawLine(line, a, b);
                // The clickable area is the line's bounding box padded by 6 px on each side: from
                // (10,10) to (50,30) it gives (4,4,52,32).
                n.Hit = new RectangleF(Math.Min(a.X, b.X) - 6, Math.Min(a.Y, b.Y) - 6,
                    Math.Abs(b.X - a.X) + 12, Math.Abs(b.Y - a.Y) + 12);
            }
            if (!string.IsNullOrWhiteSpace(n.Body))
            {
                var f = Theme.Font(emsize, FontStyle.Bold);
                // Text wraps at a scaled width of 320 px, so long bodies grow downward, not
                // sideways.
                var measured = g.MeasureString(n.Body, f, Theme.Px(320));
                // An arrow label is centred above its start point with an 8 px gap; a text note
                // starts 5 px left of its point and is centred on it vertically.
                RectangleF box = n.Kind == "arrow"
                    ? new RectangleF(a.X - measured.Width / 2 - 5, a.Y - measured.Height - 8, measured.Width + 10, measured.Height + 4)
                    : new RectangleF(a.X - 5, a.Y - measured.Height / 2 - 2, measured.Width + 10, measured.Height + 4);
                using (var fond = new SolidBrush(Color.FromArgb(225, 18, 21, 26))) g.FillRectangle(fond, box);
                using (var borde = new Pen(Color.FromArgb(200, col), 1.2f)) g.DrawRectangle(borde, box.X, box.Y, box.Width, box.Height);
                using (var sb = new SolidBrush(col))
                    g.DrawString(n.Body, f, sb, new RectangleF(box.X + 5, box.Y + 2, measured.Width + 2, measured.Height + 2));
                // For an arrow the label is joined to the line's area, so either part can be
                // clicked.
                n.Hit = n.Hit.IsEmpty ? box : RectangleF.Union(n.Hit, box);
                f.Dispose();
            }
        }
        // The arrow being placed follows the cursor from its start point, but only on the view
        // where it was started.
        if (_arrowFrom is { } af && _arrowView == vista)
        {
            var a = NoteScreen(af.X, af.Y);
            // Cursor.Position is in screen coordinates, so it is converted to canvas coordinates;
            // the line moves only when the canvas repaints.
            var mouse = _canvas.PointToClient(Cursor.Position);
            using (var rb = new Pen(Color.FromArgb(220, 255, 213, 79), 2.5f) { DashStyle = DashStyle.Dash, CustomEndCap = new AdjustableArrowCap(3.5f, 4f) })
            {
                g.DrawLine(rb, a, mouse);
                using (var f = Theme.Font(9f, FontStyle.Bold)) using (var sb = new SolidBrush(Color.FromArgb(255, 213, 79)))
                    g.DrawString(Tr("Clic en el final de la flecha (Esc: cancelar)"), f, sb, mouse.X + 12, mouse.Y + 8);
            }
        }
    }

    Note NoteAt(Point p)
    {
        var vista = NoteView;
        // Where Hit rectangles overlap, LastOrDefault picks the note drawn last, the one on top.
        return vista == null || !_showNotes ? null : _notes.Where(n => n.View == vista && n.Hit.Contains(p)).LastOrDefault();
    }

    // Clic derecho en el puesto: añadir, cambiar o quitar notas. Devuelve si atendió.
    bool NotesRightClick(Point p)
    {
        // Returning false leaves the right-click unhandled here, for non-admins or when no view
        // shows notes.
        if (!IsAdmin || NoteView == null)
            return false;
        var menu = MenuStyle.Apply(new ContextMenuStrip());
        var hit = NoteAt(p);
        if (hit != null)
        {
            // PointF.Empty and a null kind are passed because EditNote takes the position and the
            // kind from the existing note.
            menu.Items.Add(Tr("Cambiar la nota…"), null, (s, e) => EditNote(hit, PointF.Empty, null));
            menu.Items.Add(Tr("Quitar la nota"), null, async (s, e) =>
            {
                // The note leaves the local list only after the server delete succeeds; on error
                // the status bar shows it and the note stays.
                var (_, err) = await Supa.RpcAsync("admin_room_note_delete", new { p_id = hit.Id });
                if (err != null) { _status.Text = Tr("Error: ") + err; return; }
                _notes.Remove(hit);
                _canvas.Invalidate();
                NotesTick(true);
            });
        }
        else
        {
            // The world position is taken when the menu opens, so the chosen item uses the clicked
            // point and not where the menu item was.
            var at = NoteWorld(p);
            menu.Items.Add(Tr("Añadir texto aquí…"), null, (s, e) => EditNote(null, at, "text"));
            menu.Items.Add(Tr("Añadir una flecha desde aquí…"), null, (s, e) =>
            {
                // Storing the view lets ArrowClick drop the arrow if the view changes, and stops
                // DrawNotes from showing it on another view.
                _arrowFrom = at;
                _arrowView = NoteView;
                _canvas.Invalidate();
            });
        }
        menu.Show(_canvas, p);
        return true;
    }

    // El segundo clic de la flecha en curso (clic izquierdo): el punto donde termina.
    bool ArrowClick(Point p)
    {
        if (_arrowFrom is not { } a)
            return false;
        // The view changed since the arrow was started: the arrow is dropped and the click is left
        // for other handlers.
        if (_arrowView != NoteView)
        {
            _arrowFrom = null;
            return false;
        }
        var b = NoteWorld(p);
        // Cleared before the dialog opens so the line disappears at once and a later click cannot
        // try to end the same arrow again.
        _arrowFrom = null;
        _canvas.Invalidate();
        EditNote(null, a, "arrow", b);
        return true;
    }

    /// <summary>
    /// Returns whether an arrow was pending, so the caller knows if the key or click was used here.
    /// </summary>
    bool ArrowCancel()
    {
        if (_arrowFrom == null)
            return false;
        _arrowFrom = null;
        _canvas.Invalidate();
        return true;
    }

    /// <summary>
    /// Menu handlers and ArrowClick call this without awaiting it; an existing note keeps its view,
    /// kind and coordinates, so only body, colour and size change for it.
    /// </summary>
    async Task EditNote(Note n, PointF at, string kind, PointF? end = null)
    {
        // La vista se fija al abrir: mientras el diálogo espera, la vista del puesto puede cambiar.
        var view = n?.View ?? NoteView;
        if (view == null) return;
        kind = n?.Kind ?? kind;
        // The "board" view gets a translated title; any other view shows its raw name.
        using (var f = new FormDialog(n == null ? (kind == "arrow" ? Tr("Flecha") : Tr("Nota")) : Tr("Cambiar la nota"),
            Tr("Guardar"), 520, "📝", view == "board" ? Tr("Trazado real") : view))
        {
            f.AddMultiline("body", kind == "arrow" ? Tr("Texto junto a la flecha (opcional)") : Tr("Texto"), n?.Body ?? "", 80);
            f.AddCombo("color", Tr("Color"), NoteColors.Select(c => Tr(c.Nombre)).ToArray(),
                Math.Max(0, Array.FindIndex(NoteColors, c => c.Cod == (n?.Color ?? "y"))));
            // Stored sizes 1–3 map to indexes 0–2; a new note defaults to size 2 (index 1), and
            // out-of-range sizes are clamped.
            f.AddCombo("size", Tr("Tamaño"), new[] { Tr("Pequeño"), Tr("Mediano"), Tr("Grande") }, Math.Max(0, Math.Min(2, (n?.Size ?? 2) - 1)));
            f.AddInfo(Tr("La ven todos los que abren el Puesto de Mando, solo en esta vista."));
            // The save runs inside validation: null means it succeeded, any other string is the
            // message to show.
            f.Validate = async form =>
            {
                var texto = form.Get("body").Trim();
                // Arrows may have no text, but text notes need some; the 200-character limit
                // applies to the trimmed text.
                if (kind == "text" && texto.Length == 0) return Tr("Escribe el texto.");
                if (texto.Length > 200) return Tr("El texto es demasiado largo (200 caracteres como mucho).");
                // p_id is null for a new note; the end point is null for text notes, and NaN ends
                // of an existing note are sent as null.
                var (_, err) = await Supa.RpcAsync("admin_room_note_save", new
                {
                    p_id = n?.Id,
                    p_ruta = ObjectsRoute,
                    p_view = view,
                    p_kind = kind,
                    p_x1 = n?.X1 ?? at.X,
                    p_y1 = n?.Y1 ?? at.Y,
                    p_x2 = n == null ? (float?)end?.X : (float.IsNaN(n.X2) ? null : n.X2),
                    p_y2 = n == null ? (float?)end?.Y : (float.IsNaN(n.Y2) ? null : n.Y2),
                    p_body = texto,
                    p_color = NoteColors[Math.Max(0, form.Index("color"))].Cod,
                    p_size = Math.Max(0, form.Index("size")) + 1
                });
                // Errors containing PGRST202 or "Could not find" get a message saying the server
                // lacks the notes function; other errors are shown with their text.
                return err == null ? null : (err.Contains("PGRST202") || err.Contains("Could not find")
                    ? Tr("El servidor aún no tiene las notas del puesto (falta puesto-notas.sql).") : Tr("Error: ") + err);
            };
            // Notes are refreshed only after the dialog ends with OK.
            if (f.ShowDialog(this) == DialogResult.OK)
                NotesTick(true);
        }
    }

    // ===== Objetos (operarios de vía y otros) =====
    // El botón de la barra de arriba abre la ventana de objetos de la sala.
    void BuildObjectsBtn(Panel top)
    {
        // The button starts hidden; it is shown later only if OpenObjects is set.
        _objBtn = new EmojiLabel
        {
            Text = "🚧  " + Tr("Objetos"), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Font = Theme.Font(9f, FontStyle.Bold), Cursor = Cursors.Hand, Dock = DockStyle.Right, Visible = false,
            Width = Theme.Px(120), Margin = Padding.Empty, ForeColor = Theme.Text, BackColor = Theme.Surface2
        };
        _objBtn.Click += (s, e) => OpenObjects?.Invoke();
        new ToolTip().SetToolTip(_objBtn, Tr("Poner operarios de vía y otros objetos en la ruta: los ven en el 3D todos los que conducen en la sala"));
        var rsep = new Panel { Dock = DockStyle.Right, Width = Theme.Px(6), BackColor = top.BackColor };
        top.Controls.Add(_objBtn);
        top.Controls.Add(rsep);
        // Visibility is decided when the form is first shown, so OpenObjects must be assigned
        // before that.
        Shown += (s, e) => _objBtn.Visible = OpenObjects != null;
    }

    // ===== Lista de dependencias: plegable =====
    Panel _side;
    Label _sideCap;
    Panel _foldStrip;
    Label _foldBtn;
    /// <summary>
    /// The width when BuildFold runs, restored on every unfold.
    /// </summary>
    int _sideW;
    /// <summary>
    /// _foldLoaded makes the saved fold state load only on the first Shown.
    /// </summary>
    bool _folded, _foldLoaded;
    void BuildFold(Panel side, Label cap)
    {
        _side = side;
        _sideCap = cap;
        _sideW = side.Width;
        _foldBtn = new Label
        {
            Text = "«", Dock = DockStyle.Right, Width = Theme.Px(26), TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand, Font = Theme.Font(11f, FontStyle.Bold), ForeColor = Theme.Subtle,
            BackColor = cap.BackColor
        };
        _foldBtn.MouseEnter += (s, e) => _foldBtn.ForeColor = Theme.Text;
        _foldBtn.MouseLeave += (s, e) => _foldBtn.ForeColor = Theme.Subtle;
        _foldBtn.Click += (s, e) => SetFolded(true);
        new ToolTip().SetToolTip(_foldBtn, Tr("Plegar la lista de dependencias"));
        cap.Controls.Add(_foldBtn);
        // The strip fills the side panel and is the only child left visible while the list is
        // folded.
        _foldStrip = new Panel { Dock = DockStyle.Fill, BackColor = side.BackColor, Cursor = Cursors.Hand, Visible = false };
        _foldStrip.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var f = Theme.Font(11f, FontStyle.Bold))
                TextRenderer.DrawText(g, "»", f, new Rectangle(0, 0, _foldStrip.Width, Theme.Px(30)), Theme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using (var f = Theme.Font(8.5f, FontStyle.Bold))
            using (var b = new SolidBrush(Theme.Subtle))
            {
                var st = g.Save();
                // Moves the origin to just right of the strip's centre, 40 px down, then rotates
                // 90° so the label runs downward; Save and Restore keep the transform from
                // reaching later drawing.
                g.TranslateTransform(_foldStrip.Width / 2f + Theme.Px(6), Theme.Px(40));
                g.RotateTransform(90f);
                g.DrawString(Tr("DEPENDENCIAS"), f, b, 0f, 0f);
                g.Restore(st);
            }
        };
        _foldStrip.Click += (s, e) => SetFolded(false);
        new ToolTip().SetToolTip(_foldStrip, Tr("Abrir la lista de dependencias"));
        side.Controls.Add(_foldStrip);
        _foldStrip.BringToFront();
        Shown += (s, e) =>
        {
            if (_foldLoaded) return;
            _foldLoaded = true;
            bool ini = false;
            // If FoldGet fails the list starts unfolded; save is false so restoring the state does
            // not write it back.
            try { ini = FoldGet?.Invoke() ?? false; } catch { }
            if (ini) SetFolded(true, false);
        };
    }

    void SetFolded(bool on, bool save = true)
    {
        // Does nothing if BuildFold has not run or the state is already the one asked for.
        if (_side == null || _folded == on) return;
        _folded = on;
        SuspendLayout();
        // Folding hides every other child of the side panel, and unfolding makes every one of them
        // visible.
        foreach (Control c in _side.Controls)
            if (c != _foldStrip)
                c.Visible = !on;
        if (!on && _mineBtn != null)
            MineRefresh();
        _foldStrip.Visible = on;
        _side.Padding = on ? Padding.Empty : new Padding(Theme.Px(8));
        // Folded, the panel is a 30 px strip; unfolded, it gets back its width from BuildFold.
        _side.Width = on ? Theme.Px(30) : _sideW;
        ResumeLayout(true);
        if (save)
            try { FoldSet?.Invoke(on); } catch { }
        _canvas.Invalidate();
    }

    // ===== Responsables de circulación: reposo, parada, paso =====
    // La indicación la cambian el jefe de circulación de la dependencia del objeto y el administrador.
    void BtHook()
    {
        // Hooks once, and only once _pilot exists; BtState and BtRightClick call it on each use so
        // the hook is added as soon as the pilot is there.
        if (_btHooked || _pilot == null) return;
        _btHooked = true;
        // Work is passed to the UI thread with BeginInvoke; the try/catch covers a form whose
        // handle goes away between the check and the call.
        _pilot.BtChanged += (id, st) => { try { if (!IsDisposed) BeginInvoke(() => _canvas.Invalidate()); } catch { } };
        _pilot.BtSnapshot += () => { try { if (!IsDisposed) BeginInvoke(() => _canvas.Invalidate()); } catch { } };
        _pilot.BtError += e => { try { if (!IsDisposed) BeginInvoke(() => ItinSay(Tr("La indicación de este responsable de circulación la cambian el jefe de circulación de su dependencia y el administrador."), false)); } catch { } };
    }

    string BtState(long id)
    {
        BtHook();
        // With no states or an unknown id the object is treated as "reposo".
        return _pilot?.BtStates != null && _pilot.BtStates.TryGetValue(id, out var s) ? s : "reposo";
    }

    /// <summary>
    /// "paso" and "marche" are both green; "reposo" and any unknown state are grey.
    /// </summary>
    Color BtColor(long id) => BtState(id) switch
    {
        "parada" => Color.FromArgb(232, 60, 50),
        "paso" or "marche" => Color.FromArgb(92, 196, 104),
        _ => Color.FromArgb(170, 172, 178)
    };

    string BtLabel(long id)
    {
        var s = BtState(id);
        // Any state other than "reposo" must be listed in BtOptions, or First throws.
        return Tr("Responsable de circulación") + (s == "reposo" ? "" : " · " + Tr(BtOptions.First(x => x.Item1 == s).Item2));
    }

    // Dependencia en la que está el objeto: primero por las vías del trazado real, luego por los esquemas de cada dependencia.
    string BtZone(ObjetosSalaForm.RoomObj o)
    {
        try
        {
            if (_zones != null)
            {
                // First match by track: the object must be on the same track within 5 units of a
                // span; a span (3, 100, 250) accepts offset 96 on track 3 but not 256.
                if (_board != null && _zoneSpans != null && _board.Locate(o.Lat, o.Lon, out var ti, out var toff))
                    foreach (var kv in _zoneSpans)
                        if (kv.Value.Any(s => s.Item1 == ti && toff >= s.Item2 - 5 && toff <= s.Item3 + 5))
                            return kv.Key;
                // If no span matches, the first zone whose cached schematic finds the object on a
                // drawn element is used.
                foreach (var z in _zones)
                    if (_cache.TryGetValue(z.Name, out var sc) && sc != null && sc.Locate(o.Lat, o.Lon, out var si, out var soff) && sc.Drawn(si))
                        return z.Name;
            }
        }
        catch { }
        // No zone found, or any exception: the object counts as having no zone.
        return null;
    }

    // Clic derecho sobre un responsable de circulación: menú para cambiar su indicación.
    bool BtRightClick(Point p)
    {
        if (!_showObjs)
            return false;
        // The default tuple has a null Item2, which means no object was hit; LastOrDefault takes
        // the object drawn last.
        var h = _btHits.LastOrDefault(t => t.Item1.Contains(p));
        if (h.Item2 == null)
            return false;
        BtHook();
        var o = h.Item2;
        var zone = BtZone(o);
        var cur = BtState(o.Id);
        // Allowed when the pilot is ready and the user is admin or owns the object's zone; with no
        // zone only an admin may change it.
        bool pueden = _pilot is { Ready: true } && (IsAdmin || (Me != null && zone != null && Mine(zone)));
        var menu = MenuStyle.Apply(new ContextMenuStrip());
        menu.Items.Add(new ToolStripMenuItem(Tr("Responsable de circulación") + (zone != null ? " · " + zone : "")) { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());
        foreach (var (st, rot) in BtOptions)
        {
            // The current state is checked and disabled; when changing is not allowed every option
            // is disabled.
            var item = new ToolStripMenuItem(Tr(rot)) { Checked = st == cur, Enabled = pueden && st != cur };
            if (st == "parada")
                item.ForeColor = Color.FromArgb(232, 80, 70);
            else if (st != "reposo")
                item.ForeColor = Color.FromArgb(110, 205, 120);
            item.Click += (s, e) => _pilot?.SetBt(o.Id, st, zone);
            menu.Items.Add(item);
        }
        if (!pueden)
            menu.Items.Add(new ToolStripMenuItem(zone != null
                ? string.Format(Tr("La cambian el jefe de circulación de {0} y el administrador"), zone)
                : Tr("La cambian el jefe de circulación de su dependencia y el administrador")) { Enabled = false });
        menu.Show(_canvas, p);
        return true;
    }

    // Repinta a unos 10 Hz mientras algún tren se mueve o queda una interpolación en curso.
    // Minimizado u oculto no trabaja.
    void InitSmooth()
    {
        _smoothTimer = new System.Windows.Forms.Timer { Interval = 100 };
        _smoothTimer.Tick += (s, e) =>
        {
            // The timer keeps running, but while minimized or hidden each tick returns at once.
            if (IsDisposed || WindowState == FormWindowState.Minimized || !Visible)
                return;
            var pl = _pilot;
            if (pl == null || !pl.Ready)
                return;
            var now = DateTime.UtcNow;
            // Repaints only while a train's sixth value is at least 1.0, an interpolation is still
            // within its duration, or up to 0.2 s past _locateUntil.
            if (!(pl.Trains.Any(tt => tt.Item6 >= 1.0) || _smooth.Values.Any(v => (now - v.Item5).TotalSeconds < v.Item6) || now < _locateUntil.AddSeconds(0.2)))
                return;
            FollowTick(false);
            _canvas.Invalidate();
            // The interval follows paint cost: 2.5 × the average paint time, held between 80 and
            // 400 ms, so 60 ms gives 150 ms and 20 ms gives 80 ms.
            _smoothTimer.Interval = (int)Math.Max(80, Math.Min(400, _paintMs * 2.5));
        };
        _smoothTimer.Start();
        FormClosed += (s, e) => _smoothTimer.Stop();
    }

    void PaintTimed(Graphics g)
    {
        var sw = Stopwatch.StartNew();
        Paint_(g);
        // A moving average with 20% weight on the newest paint: average 50 ms and a new 100 ms
        // give 60 ms.
        _paintMs = _paintMs * 0.8 + sw.Elapsed.TotalMilliseconds * 0.2;
    }

    bool TrainLL(string name, int tx, int tz, double x, double z, out double la, out double lo)
    {
        // Tile numbers become world units at 2048 per tile: tile 3 with x 100 gives 6244.
        var (wx, wz) = SmoothWorld(name, tx * 2048.0 + x, tz * 2048.0 + z);
        return OrGeo.TryLatLon(wx, wz, out la, out lo);
    }

    (double Wx, double Wz) SmoothWorld(string name, double wx, double wz)
    {
        var now = DateTime.UtcNow;
        if (name == null)
            return (wx, wz);
        if (!_smooth.TryGetValue(name, out var v))
        {
            // A train seen for the first time is stored at rest at its reported position, with a
            // duration of 1 s.
            _smooth[name] = (wx, wz, wx, wz, now, 1.0);
            return (wx, wz);
        }
        // Only a new target starts a new interpolation; the same target repeated lets the current
        // one go on.
        if (v.Item3 != wx || v.Item4 != wz)
        {
            // Desde la posición interpolada de ahora hasta el nuevo destino.
            var (fx, fz) = Lerp(v, now);
            // La duración es el tiempo desde el envío anterior, acotada entre 0,4 y 3 segundos.
            var dur = Math.Max(0.4, Math.Min(3.0, (now - v.Item5).TotalSeconds));
            // A jump of more than 400 units from the current drawn position snaps at once, with no
            // interpolation.
            v = Math.Sqrt((wx - fx) * (wx - fx) + (wz - fz) * (wz - fz)) > 400
                ? (wx, wz, wx, wz, now, dur) // ha teletransportado/cambiado de sitio: sin juego
                : (fx, fz, wx, wz, now, dur);
            _smooth[name] = v;
        }
        return Lerp(v, now);
    }
}
