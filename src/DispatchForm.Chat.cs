using System.Drawing.Drawing2D;
using System.Text.Json;

namespace SelectOR;

public sealed partial class DispatchForm : Form
{
    /// <summary>Objetos puestos sobre una zona: cada uno donde cae sobre el plano (los que quedan
    /// fuera de la vista se saltan), con su rótulo si se piden rótulos.</summary>
    private void DrawObjects(Graphics g, RectangleF view, Func<ObjetosSalaForm.RoomObj, PointF?> where, bool labels)
    {
        using var fObj = Theme.Font(9.5f);
        using var fLab = Theme.Font(7.4f, FontStyle.Bold);
        // Hit areas for the bt markers are rebuilt on every draw, so they always match what is on
        // screen now.
        _btHits.Clear();
        float r = Theme.Px(10);
        var taken = new List<RectangleF>();          // rótulos ya puestos (evitar que se pisen)
        foreach (var o in _roomObjs!)
        {
            PointF? pt;
            // A position function that throws is treated as no position, so one bad object is
            // skipped instead of aborting the whole paint.
            try { pt = where(o); } catch { pt = null; }
            if (pt is not { } p || !view.Contains(p))
                continue;
            bool fire = o.Kind is "fuego" or "incendio";
            bool worker = ObjetosSalaForm.IsWorker(o.Kind);
            bool cartel = o.Kind == "cartel_parada";
            bool bt = ObjetosSalaForm.IsBt(o.Kind);
            var border = bt ? BtColor(o.Id)
                      : fire ? Color.FromArgb(255, 110, 40)
                      : worker ? (o.Kind.StartsWith("obra_") ? Color.FromArgb(255, 170, 40) : ObjetosSalaForm.PersonColor(o.Kind))
                      : cartel ? Color.FromArgb(230, 60, 60)
                      : Color.FromArgb(190, 140, 90);
            using (var bg = new SolidBrush(Color.FromArgb(235, 22, 26, 32)))
            { g.FillEllipse(bg, p.X - r, p.Y - r, 2 * r, 2 * r); }
            using (var pen = new Pen(border, 2f))
            { g.DrawEllipse(pen, p.X - r, p.Y - r, 2 * r, 2 * r); }
            // The hit area is 3 px larger than the circle on each side, which makes the small
            // marker easier to click.
            if (bt) _btHits.Add((new RectangleF(p.X - r - 3, p.Y - r - 3, 2 * r + 6, 2 * r + 6), o, p));
            string icon;
            if (bt) icon = "🚩";
            else if (fire) icon = "🔥";
            else if (worker) icon = o.Kind.StartsWith("obra_") ? "👷" : ObjetosSalaForm.PersonIcon(o.Kind).Trim();
            else if (cartel) icon = "🛑";
            else icon = "⛰";
            var cr = Rectangle.Round(new RectangleF(p.X - r, p.Y - r, 2 * r, 2 * r));
            ColorText.Text(g, icon, fObj, cr, Color.White, TextFormatFlags.Top | TextFormatFlags.HorizontalCenter
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (!labels)
                continue;
            // Objects whose kind is not in Kinds fall back to showing the raw kind string.
            string text = bt ? BtLabel(o.Id) : Tr(ObjetosSalaForm.Kinds.FirstOrDefault(k => k.Item1 == o.Kind).Item2 ?? o.Kind);
            var sz = g.MeasureString(text, fLab);
            var box = new RectangleF(p.X - sz.Width / 2 - 3, p.Y + r + 2, sz.Width + 6, sz.Height);
            int tries = 0;                            // si el hueco está ocupado, baja el rótulo
            // The label is pushed down at most three times, one label height plus one pixel each
            // time; if it still overlaps, it is dropped rather than drawn over another.
            while (taken.Any(t => t.IntersectsWith(box)) && tries++ < 3)
                box.Y += box.Height + 1;
            // The loop can end by running out of tries with the box still overlapping, so the
            // check is repeated before placing it.
            if (taken.Any(t => t.IntersectsWith(box)))
                continue;
            taken.Add(box);
            using (var link = new Pen(Color.FromArgb(120, border), 1f))
                if (box.Y > p.Y + r + 3)
                    g.DrawLine(link, p.X, p.Y + r, p.X, box.Y);
            using (var bg = new SolidBrush(Color.FromArgb(225, 22, 26, 32)))
                g.FillRectangle(bg, box);
            using var tb = new SolidBrush(border);
            g.DrawString(text, fLab, tb, box.X + 3, box.Y);
        }
    }

    // ── Columna del chat ────────────────────────────────────────────────────
    private Panel BuildChat()
    {
        _chatPanel = new Panel { Dock = DockStyle.Right, Width = Theme.Px(300), BackColor = Theme.BgSidebar,
                                 Padding = new Padding(Theme.Px(8), Theme.Px(4), Theme.Px(8), Theme.Px(8)) };
        // Cabecera de la columna: una banda, y lo que está dentro vive en _chatBody (lo que
        // se oculta al recoger). El label de arriba NO va ancho completo: deja sitio a la
        // flecha grande a la derecha.
        var head = new Panel { Dock = DockStyle.Top, Height = Theme.Px(26), BackColor = _chatPanel.BackColor };
        _chatHead = new EmojiLabel { Text = Tr("CHAT DE LA SALA"), Dock = DockStyle.Fill,
            Font = Theme.Font(8.5f, FontStyle.Bold), ForeColor = Theme.Subtle,
            BackColor = head.BackColor, TextAlign = ContentAlignment.MiddleLeft };
        _chatToggle = new Label { Text = "›", Dock = DockStyle.Right, Width = Theme.Px(24),
            Font = Theme.Font(12f, FontStyle.Bold), ForeColor = Theme.Subtle,
            BackColor = head.BackColor, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
        _chatToggle.Click += (_, _) => ChatCollapse(!_chatCollapsed);
        // When collapsed, a click anywhere on the header opens the chat; when open, only the arrow
        // collapses it.
        _chatHead.Click += (_, _) => { if (_chatCollapsed) ChatCollapse(false); };   // recogida: toda la tira abre
        new ToolTip().SetToolTip(_chatToggle, Tr("Recoger o abrir el chat"));
        head.Controls.Add(_chatHead);
        head.Controls.Add(_chatToggle);
        _chatBody = new Panel { Dock = DockStyle.Fill, BackColor = _chatPanel.BackColor };

        // Mensajes: un único RichTextBox (así control+c copia lo marcado). Solo lectura: se
        // escribe por abajo con SelectionColor.
        _chatLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(24, 29, 36), ForeColor = Theme.Text, Font = Theme.Font(9f),
            DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical, TabStop = false,
            ShortcutsEnabled = true };
        _chatNote = new Label { Dock = DockStyle.Bottom, Height = Theme.Px(34), Font = Theme.Font(8f),
            ForeColor = Theme.Subtle, BackColor = _chatPanel.BackColor, TextAlign = ContentAlignment.MiddleLeft,
            Text = Tr("Conectando con la sala…") };
        // Enviar, abajo del todo
        var foot = new Panel { Dock = DockStyle.Bottom, Height = Theme.Px(30), BackColor = _chatPanel.BackColor,
                               Padding = new Padding(0, Theme.Px(4), 0, 0) };
        _chatInput = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Surface2, ForeColor = Theme.Text, Font = Theme.Font(9.5f), MaxLength = 300, Enabled = false };
        _chatInput.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Suppressing the key stops the single-line box from beeping or inserting anything on
            // Enter.
            e.SuppressKeyPress = true; e.Handled = true;
            ChatSend();
        };
        foot.Controls.Add(_chatInput);
        // Barra PROPIA en lugar de la del sistema.
        _chatBar = ThinScrollBar.ForRichText(_chatLog);
        _chatLog.SizeChanged += (_, _) => ChatToBottom();          // el panel aparece/desaparece: al día
        _chatLog.VisibleChanged += (_, _) => { if (_chatLog.Visible) ChatToBottom(); };   // ídem al recoger/abrir
        _chatLog.HandleCreated += (_, _) => ChatToBottom();
        // El contenedor lleva el FONDO de la cajita; el hueco entre el texto y la barra es una
        // tira del color de la columna.
        var logFrame = new Panel { Dock = DockStyle.Fill, BackColor = _chatLog.BackColor };
        var barGap = new Panel { Dock = DockStyle.Right, Width = Theme.Px(4), BackColor = _chatPanel.BackColor };
        logFrame.Controls.Add(_chatLog);
        logFrame.Controls.Add(barGap);
        logFrame.Controls.Add(_chatBar);
        // The gap starts hidden and then follows the bar's visibility, so no strip is left over
        // when the bar is hidden.
        barGap.Visible = false;                                    // se va con la barra
        _chatBar.VisibleChanged += (_, _) => barGap.Visible = _chatBar.Visible;
        _chatBody.Controls.Add(logFrame);
        _chatBody.Controls.Add(foot);
        _chatBody.Controls.Add(_chatNote);
        // Radio del chat: Dock Top, con un relleno debajo que la separa de los mensajes.
        _radioPanel = new RadioPanel { Dock = DockStyle.Top, Height = Theme.Px(46), BackColor = _chatPanel.BackColor,
                                       Margin = new Padding(0, 0, 0, Theme.Px(6)) };
        var radioGap = new Panel { Dock = DockStyle.Top, Height = Theme.Px(6), BackColor = _chatPanel.BackColor };
        // The last control added docks first, at the top, so the radio goes above the gap and the
        // gap separates it from the messages.
        _chatBody.Controls.Add(radioGap);   // el dock gana al último añadido: primero el relleno, luego la radio
        _chatBody.Controls.Add(_radioPanel);
        _chatPanel.Controls.Add(_chatBody);
        // Head is added last so it docks first at the top, above the body that fills the rest.
        _chatPanel.Controls.Add(head);
        return _chatPanel;
    }

    /// <summary>Radio del chat y enganche de los avisos de chat del servidor (mensajes, reinicio y
    /// errores), que se pasan al hilo de la ventana.</summary>
    private void PrepareChat()
    {
        // If the radio cannot be built, the chat still gets hooked below; the radio simply stays
        // null.
        try
        {
            _radio = new RoomRadio(_pilot!, this, _me)
            {
                Bands = () => RadioBands(),
                Choices = () => RadioChoices(),
            };
            if (_radioPanel != null) _radioPanel.Radio = _radio;
            // The radio is disposed once the form closes and the field is cleared, so nothing
            // reaches it afterwards.
            FormClosed += (_, _) => { try { _radio?.Dispose(); } catch { } _radio = null; };
        }
        catch { }
        _pilot!.Chat += (at, kind, from, text) =>
        {
            // Server events arrive on another thread, so each handler moves its work to the window
            // thread and ignores a form that is already gone.
            try { if (!IsDisposed) BeginInvoke(new Action(() => ChatAdd(at, kind, from, text))); } catch { }
        };
        _pilot.ChatReset += () =>
        {
            try { if (!IsDisposed) BeginInvoke(new Action(ChatReady)); } catch { }
        };
        _pilot.ChatError += err =>
        {
            try { if (!IsDisposed) BeginInvoke(new Action(() => ChatErr(err))); } catch { }
        };
    }

    /// <summary>La banda de la zona abierta.</summary>
    private int ViewBand() => _curBand > 0 ? _curBand : BandOfZone(_curZone);

    /// <summary>Las bandas de mi radio: la de la zona abierta y las de mis zonas. Null = el día
    /// parado o ninguna banda.</summary>
    private IReadOnlyList<string>? RadioBands()
    {
        // With bands off there is nothing to announce; the caller then sends to "*".
        if (!BandsOn) return null;                     // pausado o sin circulación: nada que pregonar
        var o = new List<string>();
        int v = ViewBand();
        if (v > 0) o.Add("b" + v);
        foreach (var z in MyZones())
        {
            int b = BandOfZone(z);
            // A zone sharing the open zone's band, or another of my zones, is added only once;
            // zones with band 0 or less are left out.
            if (b > 0 && !o.Contains("b" + b)) o.Add("b" + b);
        }
        // An empty list is returned as null, the same as bands being off.
        return o.Count > 0 ? o : null;
    }

    /// <summary>El DESTINO de lo que digo: mis bandas (o «*» si no hay), los jefes si soy uno o
    /// la cuenta 🛡, y además todas las salas con la cuenta 🛡.</summary>
    private IReadOnlyList<string>? RadioChoices()
    {
        var o = new List<string>();
        var rb = RadioBands();
        // With no band, the message goes to "*" instead.
        if (rb != null) o.AddRange(rb); else o.Add("*");
        // Hablarle a los jefes: un jefe de verdad, O la cuenta 🛡
        if ((Me != null && _pilot != null && _pilot.JefeZones.Any(q => q.Name == Me)) || _chiefAdmin)
            o.Add("jefes");
        // "todas" is added on top of the bands and "jefes", never in their place.
        if (_chiefAdmin) o.Add("todas");   // además de bandas y jefes: la sala entera
        return o;
    }

    private void ChatReady()
    {
        // A reset clears the log and the counter; the server then sends the messages again.
        _chatLog!.Clear();
        _chatUnread = 0;
        ChatHeadText();
        _chatInput!.Enabled = true;
        _chatNote!.ForeColor = Theme.Subtle;
        _chatNote.Text = Tr("Escriben los que conducen en la sala y el jefe de circulación.");
    }

    private void ChatErr(string err)
    {
        _chatNote!.ForeColor = Color.FromArgb(255, 183, 77);
        // Only "slow" gets the rate-limit notice; any other code shows the generic not-sent text.
        _chatNote.Text = err == "slow"
            ? Tr("Más despacio: como mucho 5 mensajes cada 10 segundos.")
            : Tr("No se ha enviado: escriben los que conducen en la sala y el jefe de circulación con el mando.");
    }

    private void ChatSend()
    {
        string t = (_chatInput!.Text ?? "").Trim();
        // Input that is empty after trimming sends nothing and leaves the note as it was.
        if (t.Length == 0) return;
        if (_pilot == null || !_pilot.Ready || !_pilot.ChatOk)
        {
            ChatErr("off"); return;
        }
        _pilot.Say(t);
        // The box is cleared only after Say, and only when the pilot is ready and chat is allowed,
        // so rejected text stays for another try.
        _chatInput.Clear();
        _chatNote!.ForeColor = Theme.Subtle;
        _chatNote.Text = Tr("Escriben los que conducen en la sala y el jefe de circulación.");
    }

    /// <summary>El jefe de circulación: uno de los que publica la lista de jefes (que
    /// coincida ese nombre).</summary>
    private bool ChatIsJefe(string name)
        => _pilot != null && _pilot.JefeZones.Any(z => z.Name == name);

    private void ChatAdd(DateTime at, char kind, string from, string text)
    {
        // Cada trozo se añade al final con su color y su letra.
        var box = _chatLog!;
        void colored(string t, Color c, FontStyle st, float size)
        {
            // Each piece goes at the very end with its own colour and font; the caret must be at
            // the end or it would land wherever the user had selected.
            box.SelectionStart = box.TextLength; box.SelectionLength = 0;
            box.SelectionColor = c;
            box.SelectionFont = new Font(Theme.SansFamily, Theme.Px(size), st, GraphicsUnit.Pixel);
            box.SelectedText = t;
        }
        box.SelectionStart = box.TextLength;
        box.SelectionLength = 0;
        // Hora local delante de cada línea
        string hm = at.ToLocalTime().ToString("HH:mm") + "  ";
        // Lines are joined with a newline before the next one, so the log never begins with an
        // empty line.
        if (box.TextLength > 0)
        {
            box.AppendText("\n");
        }
        colored(hm, ChatSys, FontStyle.Regular, 8f);
        if (kind == 'm')
        {
            bool jefe = ChatIsJefe(from);                              // un jefe de circulación, en su color
            bool mia = string.Equals(from, _me, StringComparison.Ordinal);   // tu propio aviso, en tu color
            colored(from + CertBadges.Tag(from), jefe ? ChatJefe : mia ? Theme.Accent : ChatName, FontStyle.Bold, 9f);
            // El cargo detrás del nombre del jefe
            if (jefe) colored("  [" + Tr("Jefe de circulación") + "]", ChatJefe, FontStyle.Bold, 8f);
            colored(":  " + text, Theme.Text, FontStyle.Regular, 9f);
        }
        else
        {
            // Any kind other than 'm' or 'i' is shown as a leave.
            colored(string.Format(Tr(kind == 'i' ? "{0} ha entrado en la sala" : "{0} ha salido de la sala"), from),
                ChatSys, FontStyle.Italic, 9f);
        }
        if (box.Lines.Length > 300)
        {
            // Trim from the start so only the last 300 lines stay; a log with 305 lines loses
            // everything before line index 5.
            int cut = box.GetFirstCharIndexFromLine(box.Lines.Length - 300);
            box.Select(0, cut);
            // The box is read-only and SelectedText would not take the empty string otherwise, so
            // it is opened just for the cut and closed again.
            box.ReadOnly = false;
            box.SelectedText = "";
            box.ReadOnly = true;
        }
        ChatToBottom();
        // Only messages under 20 seconds old count as unread, so the backlog that arrives in one
        // go after a reset does not inflate the counter; joins and leaves never count.
        if (_chatCollapsed && kind == 'm' && (DateTime.UtcNow - at).TotalSeconds < 20)
        {
            _chatUnread++;   // la cabecera recogida cuenta lo nuevo (no la resaca de golpe)
            ChatHeadText();
        }
    }

    /// <summary>Al último mensaje, ahora MISMO y otra vez cuando la ventana acabe lo que tiene
    /// en cola (tras el layout).</summary>
    private void ChatToBottom()
    {
        var box = _chatLog!;
        // Before the handle exists the scroll would do nothing; HandleCreated calls this again
        // later.
        if (box == null || box.IsDisposed || !box.IsHandleCreated) return;
        void down()
        {
            // Cursor al final, sin ocultar la selección, y la barra propia al día.
            box.HideSelection = false;
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            LinkPane.ScrollDown(box);
            _chatBar?.Sync();
        }
        down();
        // The second scroll runs after the queued layout; scrolling only once would leave the view
        // short of the last line when the size is still changing.
        try { BeginInvoke(new Action(down)); } catch { }
    }

    /// <summary>Recoger el chat a una tirita (al abrir vuelve al ancho y a leer); el hueco lo
    /// ocupa el plano.</summary>
    private void ChatCollapse(bool on)
    {
        _chatCollapsed = on;
        _chatBody!.Visible = !on;
        TrainsCollapse(on);   // el panel de los trenes: el mismo gesto
        _chatPanel!.Padding = on
            ? new Padding(Theme.Px(4), Theme.Px(4), Theme.Px(2), 0)
            : new Padding(Theme.Px(8), Theme.Px(4), Theme.Px(8), Theme.Px(8));
        _chatToggle!.Text = on ? "‹" : "›";
        // Opening the chat resets the unread count and jumps to the latest message.
        if (!on) { _chatUnread = 0; ChatToBottom(); }
        ChatHeadText();
    }

    private void ChatHeadText()
    {
        if (_chatCollapsed)
        {
            _chatHead!.Text = "💬" + (_chatUnread > 0 ? _chatUnread.ToString() : "");
            _chatHead.ForeColor = _chatUnread > 0 ? Theme.Accent : Theme.Subtle;
            _chatHead.Cursor = Cursors.Hand;
        }
        else
        {
            _chatHead!.Text = Tr("CHAT DE LA SALA");
            _chatHead.ForeColor = Theme.Subtle;
            _chatHead.Cursor = Cursors.Default;
        }
    }

    /// <summary>«3Y17 · nombre»: la matrícula va delante del nombre cuando el servidor la
    /// conoce; si no, solo el nombre.</summary>
    private static string PlayerLabel(SwitchPilot? p, string name)
        => p?.TrainNos is not null && p.TrainNos.TryGetValue(name, out var nos)
            ? $"{nos.Item1} · {name}" : name;

    /// <summary>Situación de una línea con los números del tren delante (si los hay).</summary>
    private static string PlayerSub(SwitchPilot? p, string name, string sub)
        => p?.TrainNos is not null && p.TrainNos.TryGetValue(name, out var nos) && (nos.Item2.Length > 0 || nos.Item3.Length > 0)
            ? $"{(nos.Item2.Length > 0 ? nos.Item2 : "")}{(nos.Item3.Length > 0 ? $" → {nos.Item3}" : "")} · {sub}" : sub;

    /// <summary>Si el tablero de partidas se pinta encima del plano.</summary>
    private bool Board
    {
        get
        {
            if (_board == null) return false;
            // With a zone open, its schema available and either no band or a cached layout, the
            // board shows only while departures are awaited; in every other case with a board, it
            // always shows.
            if (_curZone != null && _schema && !_noSchema.Contains(_curZone) && (_curBand <= 0 || _cache.ContainsKey(_curZone)))
                return _depWaiting;
            return true;
        }
    }

    /// <summary>Rótulo del plano general.</summary>
    private static string General => "🗺  " + I18n.T("Plano general");
    private bool Overview => _curZone == null;   // todavía sin estación abierta
    private static string Tr(string s) => I18n.T(s);
}
