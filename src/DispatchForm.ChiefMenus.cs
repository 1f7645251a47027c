namespace SelectOR;

/// <summary>Dependencias, estado de la sala, teclas, notas, bloqueos, jefes y clics del jefe sobre el esquema.</summary>
public sealed partial class DispatchForm
{
    string _statusShown;

    // ---- dependencias: cada zona de línea va con la estación que la lleva (BuildDeps)
    /// <summary>La dependencia (cabeza) de una zona: la estación que la lleva, o la propia zona.</summary>
    string DepOf(string zone) => zone != null && _depOf != null && _depOf.TryGetValue(zone, out var h) ? h : zone;

    /// <summary>La cabeza y las zonas que van con ella.</summary>
    List<string> DepZones(string head) =>
        new[] { head }.Concat(_depOf?.Where(kv => kv.Value == head).Select(kv => kv.Key) ?? Enumerable.Empty<string>()).ToList();

    /// <summary>Una zona que no va con ninguna estación encabeza su propia dependencia.</summary>
    bool IsDepHead(string zone) => _depOf == null || !_depOf.ContainsKey(zone);

    /// <summary>La estación puede llevar la zona de línea: con bandas, solo si es de su banda.</summary>
    bool CanCarry(string station, string lineZone) => new StationBandContext { form = this }.SameBand(station, lineZone);

    /// <summary>Orden de la lista: estaciones y cabezas de línea, cada grupo alfabético.</summary>
    IEnumerable<string> Ours(IEnumerable<Schematic.Zone> l) => new ZoneListContext { form = this }.OrderedNames(l.ToList());

    static float Sq(float v) => v * v;

    bool MySw(RouteBoard.Sw w) => new BoardHitContext { form = this }.IsMyPlainSwitch(w);

    // ---- estado de la sala en la barra de arriba; sin conexión, se vuelve a intentar
    void UpdateStatus()
    {
        var p = _pilot;
        string s;
        if (p == null) s = Tr("Sin conexión con la sala.");
        else if (p.Unsupported) s = Tr("La sala no contesta al puesto de mando: servidor sin SelectOR o sin conexión.");
        else if (!p.Ready) { p.EnsureStarted(); s = Tr("Conectando con la sala…"); }
        else
        {
            s = p.Presence != null ? string.Format(Tr("En la sala como {0}"), p.Presence) : Tr("En la sala");
            if (p.RoomPlayers >= 0) s += " · " + string.Format(Tr("{0} conectados"), p.RoomPlayers);
            if (ClockText?.Invoke() is { Length: > 0 } c) s += " · " + c;
        }
        // Solo cuando cambia: un aviso puesto en la barra por otro sitio dura hasta entonces.
        if (s != _statusShown) _status.Text = _statusShown = s;
    }

    /// <summary>Esc deja a medias el itinerario o la flecha; la tecla C (fuera del chat) vuelve al plano general.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) e.Handled = PickCancel() | ArrowCancel();
        else if (e.KeyCode == Keys.C && e.Modifiers == Keys.None && !_chatInput.Focused) { Select(General); e.Handled = true; }
        base.OnKeyDown(e);
    }

    /// <summary>Lee las notas del puesto de la sala (room_notes_get) para la vista en que se pintan.</summary>
    async void LeerAvisos()
    {
        try
        {
            var (j, err) = await Supa.RpcAsync("room_notes_get", new { p_ruta = ObjectsRoute });
            if (err != null || j == null || IsDisposed) return;
            using var doc = System.Text.Json.JsonDocument.Parse(j);
            _notes = doc.RootElement.EnumerateArray().Select(e => new Note
            {
                Id = e.TryGetProperty("id", out var id) && id.TryGetInt64(out var n) ? n : 0, View = StringOf("view", e), Kind = StringOf("kind", e), Body = StringOf("body", e), Color = StringOf("color", e),
                X1 = NumberOf("x1", e), Y1 = NumberOf("y1", e), X2 = NumberOf("x2", e), Y2 = NumberOf("y2", e), Size = float.IsNaN(NumberOf("size", e)) ? 2 : (int)NumberOf("size", e),
            }).ToList();
            _canvas.Invalidate();
        }
        catch { }
        finally { _notesBusy = false; }
    }

    /// <summary>Pide el sentido de bloqueo de una vía: la sala numera las vías como _bvias.</summary>
    void PostBlock(Trayectos.Trayecto t, Trayectos.Via v, char dir)
    {
        int i = _bvias?.FindIndex(x => x.Item1 == t && x.Item2 == v) ?? -1;
        if (i >= 0) _pilot?.SetBlock(i, dir);
    }

    /// <summary>Cierra la señal (1), da rebase autorizado (4) o la devuelve a automática (0); parpadea mientras.</summary>
    void ForzarSalida(RoomMapGeo.Sig sg, int code)
    {
        _pilot.JefeSignal(sg.Obj, code);
        _flash[sg.Obj] = DateTime.Now;
        _timer.Interval = 250;
    }

    /// <summary>Los jefes de circulación (administrador): apuntar uno por su ID, quitar a los apuntados,
    /// quitar el mando a quien lo tiene y tomar la dependencia abierta aunque tenga jefe.</summary>
    async void JefesMenu()
    {
        var c = new ChiefMenuContext { form = this, h0 = _sel };
        var m = MenuStyle.Apply(new ContextMenuStrip());
        m.Items.Add(new ToolStripMenuItem(Tr("Apuntar un jefe de circulación…"), null, c.OnAddChief));
        var (chiefs, err) = ChiefsList != null ? await ChiefsList() : (null, null);
        if (err != null) m.Items.Add(new ToolStripMenuItem(err) { Enabled = false });
        foreach (var (id, name) in chiefs ?? new List<(string, string)>())
        {
            var r = new ChiefRemoveContext { id = id, nn = name ?? ShortId(id), menu = c };
            m.Items.Add(new ToolStripMenuItem(string.Format(Tr("Quitar a {0} de jefe de circulación…"), r.nn), null, r.OnRemoveChief));
        }
        var now = (_pilot?.JefeZones.Select(z => z.Name).Distinct().Where(c.IsNotMe) ?? Enumerable.Empty<string>()).ToList();
        if (now.Count > 0) m.Items.Add(new ToolStripSeparator());
        foreach (var n in now)
            m.Items.Add(new ToolStripMenuItem(string.Format(Tr("Quitar el mando a {0}"), n), null, new ChiefDropContext { nn = n, menu = c }.OnDropChief));
        if (c.h0 != null && !HeaderMine(c.h0))
            m.Items.Add(new ToolStripMenuItem(Tr("Tomar esta dependencia aunque tenga jefe"), null, c.OnToggleHeader));
        m.Show(_jefesBtn, new Point(0, _jefesBtn.Height));
    }

    /// <summary>Clic del jefe sobre el esquema de la zona: señal mía → itinerarios; tijera o aguja mía → cambiarla.</summary>
    bool JefeClickZone(Point p)
    {
        if (Me == null || _cur == null || Overview) return false;
        var c = new SchematicHitContext { form = this, p = p, R = Theme.Px(11), live = LiveZone() };
        var s = SchematicDraw.SignalAt(_cur, p, Theme.Px(4));
        var sig = s != null && c.IsMySignal(s) ? s
            : _cur.Signals.Where(c.IsMySignal).Select(c.SignalDistance).Where(c.IsSignalNear).OrderBy(x => x.Item2).Select(x => x.Item1).FirstOrDefault();
        if (sig != null) { SignalLeft(sig.Sig, p); return true; }
        c.sws = SchematicDraw.SwitchesAt(_cur, _origin, _zoom, p, c.R).Where(c.IsMySwitch).ToList();
        if (c.sws.Count == 0) return false;
        var m = MenuStyle.Apply(new ContextMenuStrip());
        var grp = _cur.ScissorGroups.FirstOrDefault(c.IsFullScissor);
        if (grp != null && grp.Straight.All(k => k >= 0))
            ScissorItems(m, grp.Nodes, grp.Orders, grp.Straight, grp.Nodes.Select(c.SwitchLabel).ToArray(), "T" + SchematicDraw.ScissorNumber(_cur, grp), true, c.SwitchPosition, c.IsLocked);
        else if (c.sws.Count == 1) { Throw(c.sws[0].Node, c.sws[0].Order, c.SwitchPosition(c.sws[0].Order)); return true; }
        else
        {
            m.Items.Add(new ToolStripMenuItem(string.Format(Tr("{0} agujas aquí"), c.sws.Count)) { Enabled = false });
            foreach (var w in c.sws)
            {
                var it = new SchematicSwitchItem { ss = w, pos = c.SwitchPosition(w.Order), hit = c };
                m.Items.Add(new ToolStripMenuItem(string.Format(Tr("Aguja {0}: {1} → cambiar"), w.Label, it.pos == 0 ? Tr("normal") : it.pos == 1 ? Tr("desviada") : Tr("sin dato")), null, it.OnThrow));
            }
        }
        m.Show(_canvas, p);
        return true;
    }

    /// <summary>El menú de una tijera: sus dos vías directas o una de sus dos diagonales, las cuatro agujas a la vez.</summary>
    void ScissorItems(ContextMenuStrip m, int[] nodes, int[] orders, int[] straightK, string[] labels, string name, bool schematic,
        Func<int, int> pos, Func<int, bool> locked)
    {
        var c = new ScissorContext { form = this, nodes = nodes, orders = orders, straight = straightK, Pos = pos, Locked = locked };
        m.Items.Add(new ToolStripMenuItem(string.Format(Tr("Tijera {0}"), name)) { Enabled = false });
        // 0-1 y 2-3 son las paralelas, 0-3 y 2-1 las diagonales (la de bajada y la de subida en el esquema)
        foreach (var (text, dv) in new[] { (Tr("Vías directas"), new int[0]),
            (schematic ? Tr("Diagonal de bajada") : string.Format(Tr("Diagonal {0} – {1}"), labels[0], labels[3]), new[] { 0, 3 }),
            (schematic ? Tr("Diagonal de subida") : string.Format(Tr("Diagonal {0} – {1}"), labels[2], labels[1]), new[] { 1, 2 }) })
        {
            var it = new ScissorItem { scissor = c, tt = c.Targets(dv) };
            bool set = Enumerable.Range(0, 4).All(it.IsAtTarget);
            m.Items.Add(new ToolStripMenuItem(text, null, it.OnSetScissor) { Checked = set, Enabled = !set });
        }
    }
}
