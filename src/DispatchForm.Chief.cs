using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace SelectOR;

public sealed partial class DispatchForm : Form
{
	/// <summary>The dispatcher's routes drawn on the live view: every switch of a route past the queue
	/// is locked, a set route's switch the game has not thrown yet shows in discord, and each route is
	/// walked into the cancelled, queued or open layer.</summary>
	void AddItins(SchematicLive live, Func<int, int> posNode, HashSet<int> lockedOrders)
	{
		if (_pilot == null || _geo == null || _g == null || _sbe == null) return;
		foreach (var it in _pilot.Itins)
		{
			var sig = _geo.Signals.FirstOrDefault(s => s.Obj == it.Origin);
			if (sig == null || !SchematicCircuits.SignalPlace(_sbe, sig, out int node, out double along, out int dir)) continue;
			// ToDictionary throws if one route lists the same switch node twice.
			var pos = it.Switches.ToDictionary(x => x.Item1, x => x.Item2);
			// Queued routes lock nothing. Only routes past the queue add their switches' orders,
			// and only switches that have an order in _geo.OrderOf.
			if (it.State != "queue") foreach (var sw in it.Switches) { if (_geo.OrderOf.TryGetValue(sw.Item1, out int oi)) lockedOrders.Add(oi); }
			if (it.State == "set" || it.State == "in")
				foreach (var sw in it.Switches) { int n = sw.Item1, want = sw.Item2, now = posNode(n); if (now >= 0 && now != want && _geo.OrderOf.TryGetValue(n, out int o)) live.Discord.Add(o); }
			bool cancel = it.State == "cancel", queue = it.State == "queue";
			// The walk follows the route's own switch positions first and falls back to the live
			// position only for switches the route does not name. A queued or cancelled route
			// therefore draws along its intended path.
			SchematicCircuits.Walk(_g, _sbe, node, along, dir, n => pos.TryGetValue(n, out int rp) ? rp : posNode(n), (ed, a0, b0) =>
			{
				var to = cancel ? live.Cancelling : queue ? live.Queued : null;
				// Cancelled and queued segments go to their own layer and return, so they never
				// reach the Route layer.
				if (to != null) { if (!to.TryGetValue(ed, out var lst)) to[ed] = lst = new(); lst.Add((a0, b0)); return; }
				if (!live.Route.TryGetValue(ed, out var r)) live.Route[ed] = r = new();
				r.Add((a0, b0, false));
			}, 4000);
		}
	}

	/// <summary>
	/// This is true when the button's visibility no longer matches the rule UpdateJefe applies, so
	/// a caller can tell that a refresh is due.
	/// </summary>
	bool JefeBarStale() => _jefeBtn.Visible != (_chiefAllowed && _pilot != null && _pilot.Ready && _sigZone != null && _sel != null && HeaderFree(_sel));

	string Me => _pilot?.JefeMe;
	string OwnerOf(string zone) => zone == null ? null : _pilot?.JefeOfZone(zone);
	bool Mine(string zone) => Me != null && OwnerOf(zone) == Me;
	bool MySig(int sig) => Me != null && _pilot.JefeOfSig(sig) == Me;
	bool MyNode(int node) => Me != null && _pilot.JefeOfNode(node) == Me;
	bool IHaveAny => Me != null && _pilot.JefeZones.Any(z => z.Name == Me);

	/// <summary>The jefe controls on the top bar: the status line, the take/leave button and the
	/// admin's list of jefes; a right click on the list leaves every zone.</summary>
	void BuildJefeBar(Panel top)
	{
		Label Btn(string text) => new Label
		{
			Text = text, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
			Font = Theme.Font(9f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.White, BackColor = Theme.Accent,
			Cursor = Cursors.Hand, Dock = DockStyle.Right, Visible = false, Width = Theme.Px(170), Margin = Padding.Empty
		};
		_jefeBtn = Btn(Tr("Tomar esta dependencia"));
		_jefeBtn.Click += async (s, e) => await HeaderToggle(_sel, false);
		_jefesBtn = Btn(Tr("Jefes"));
		_jefesBtn.Width = Theme.Px(70);
		_jefesBtn.BackColor = Theme.Surface2;
		_jefesBtn.ForeColor = Theme.Text;
		_jefesBtn.Click += (s, e) => JefesMenu();
		_jefeLbl = new Label
		{
			AutoSize = false, Dock = DockStyle.Right, Width = Theme.Px(330), TextAlign = System.Drawing.ContentAlignment.MiddleRight,
			Font = Theme.Font(9f, System.Drawing.FontStyle.Bold), ForeColor = Theme.Subtle, BackColor = top.BackColor,
			Padding = new Padding(0, 0, Theme.Px(10), 0)
		};
		var gap1 = new Panel { Dock = DockStyle.Right, Width = Theme.Px(6), BackColor = top.BackColor };
		var gap2 = new Panel { Dock = DockStyle.Right, Width = Theme.Px(6), BackColor = top.BackColor };
		top.Controls.Add(_jefeLbl);
		top.Controls.Add(_jefeBtn);
		top.Controls.Add(gap1);
		top.Controls.Add(_jefesBtn);
		top.Controls.Add(gap2);
		_list.MouseUp += (s, e) =>
		{
			if (e.Button != MouseButtons.Right || !IHaveAny) return;
			var m = MenuStyle.Apply(new ContextMenuStrip());
			m.Items.Add(new ToolStripMenuItem(Tr("Dejar todas mis dependencias"), null, (o, a) => _pilot.JefeLeave()));
			m.Show(_list, e.Location);
		};
	}

	/// <summary>Install the pilot's callbacks (WinForms invokes, so they hop back on the UI thread)
	/// and, for a signed-in account, base the mode on the room's verdict.</summary>
	async System.Threading.Tasks.Task PrepareJefe()
	{
		// BeginInvoke can still throw if the handle goes away after the IsDisposed check. The
		// catch drops the callback in that case.
		_pilot.JefeChanged += () => { try { if (!IsDisposed) BeginInvoke((System.Action)OnJefeChanged); } catch { } };
		_pilot.JefeError += e => { try { if (!IsDisposed) BeginInvoke((System.Action)(() => JefeErr(e))); } catch { } };
		try
		{
			if (ChiefMe != null)
			{
				var c = await ChiefMe();
				// If the call throws, _chiefAllowed and _chiefAdmin keep their previous values.
				_chiefAllowed = c.Item1;
				_chiefAdmin = c.Item2;
			}
		}
		catch { /* the room did not answer: play safe as a crew */ }
		UpdateJefe();
	}

	void OnJefeChanged()
	{
		// Zones pressed while a take was pending are sent only once the room has named us. The
		// ToList copy lets the loop run over a snapshot before the queue is cleared.
		if (Me != null && _toAdd.Count > 0)
		{
			foreach (var (z, f) in _toAdd.ToList()) SendAdd(z, f);
			_toAdd.Clear();
		}
		// Any jefe change ends the pending take, even one that is not the answer to ours.
		_taking = false;
		// The last name is kept so that JefeKeepAlive can still find our zones after the room
		// forgets us.
		if (Me != null) _lastMe = Me;
		_list.Invalidate();
		UpdateJefe();
	}


	bool HeaderMine(SchematicHeader h) => h != null && h.Zones.Count > 0 && h.Zones.All(Mine);
	string HeaderOwner(SchematicHeader h) => h == null ? null : h.Zones.Select(OwnerOf).FirstOrDefault(o => o != null && o != Me);
	/// <summary>A block is takeable only when every zone is free or already mine (never another jefe's).</summary>
	bool HeaderFree(SchematicHeader h) => h != null && h.Zones.All(z => OwnerOf(z) == null || Mine(z));
	void UpdateJefe()
	{
		if (_jefeLbl == null) return;
		var h = _sel;
		var owner = HeaderOwner(h);
		bool mine = HeaderMine(h);
		int count = Me == null ? 0 : _pilot.JefeZones.Count(q => q.Name == Me);
		bool band = _curBand > 0 && h != null && h.Name == Bandas.Label(_curBand);
		_jefeLbl.Text = h == null
			? (_chiefAllowed ? (BandsOn ? Tr("Abre una banda o una dependencia para tomarla") : Tr("Abre una dependencia para tomarla")) : "")
			: mine ? (band ? Tr("Esta banda es tuya") : Tr("Esta dependencia es tuya")) : owner != null ? string.Format(Tr("Jefe de circulación: {0}"), owner)
			: (band ? Tr("Sin jefe en esta banda") : Tr("Sin jefe en esta dependencia"));
		// For example, with three zones held the label reads "Esta dependencia es tuya  ·  3
		// tuyos".
		if (count > 0) _jefeLbl.Text += (_jefeLbl.Text.Length > 0 ? "  ·  " : "") + string.Format(count == 1 ? Tr("{0} tuyo") : Tr("{0} tuyos"), count);
		_jefeLbl.ForeColor = h == null || (owner == null && !mine) ? Theme.Subtle : mine ? System.Drawing.Color.FromArgb(0x66, 0xbb, 0x6a) : System.Drawing.Color.FromArgb(0xff, 0xd5, 0x4f);
		bool ok = _pilot != null && _pilot.Ready && _sigZone != null && h != null;
		_jefeBtn.Visible = _chiefAllowed && ok && HeaderFree(h);
		_jefeBtn.Text = mine
			? (band ? Tr("Dejar esta banda") : Tr("Dejar esta dependencia"))
			: _taking ? Tr("Tomando el mando…") : (band ? Tr("Tomar esta banda") : Tr("Tomar esta dependencia"));
		_jefeBtn.BackColor = mine ? System.Drawing.Color.FromArgb(0xb7, 0x1c, 0x1c) : Theme.Accent;
		_jefesBtn.Visible = _chiefAdmin && _pilot != null && _pilot.Ready;
		UpdateManualBtn();
		RefreshHeaders();
		_canvas.Invalidate();
	}
	/// <summary>Take or give up a pushed block whole (every zone it crosses at once).</summary>
	async System.Threading.Tasks.Task HeaderToggle(SchematicHeader h, bool force)
	{
		if (h == null) return;
		// A block is released only when every zone in it is mine. A partly held block is taken,
		// and only its missing zones are requested.
		if (HeaderMine(h)) { foreach (var z in h.Zones) _pilot.JefeDel(z); return; }
		// Zones are awaited one by one. The first asks for the ticket and the take, and the rest
		// land in _toAdd because _taking is already set.
		foreach (var z in h.Zones.Where(z => !Mine(z))) await ZoneToggle(z, force);
	}
	/// <summary>Take a zone or give one up. Taking first asks the room for a ticket; zones pressed
	/// while a take is pending wait until the room answers (or six seconds pass).</summary>
	async System.Threading.Tasks.Task ZoneToggle(string? zone, bool force)
	{
		if (zone == null || _pilot == null || !_pilot.Ready || _sigZone == null) return;
		if (Mine(zone)) { _pilot.JefeDel(zone); return; }
		// Once the room has named us, a zone is added directly without a new take.
		if (Me != null) { SendAdd(zone, force); return; }
		if (_taking) { _toAdd.Add((zone, force)); return; }
		_taking = true;
		UpdateJefe();
		// A missing ticket clears the pending flag so the button returns to its normal text.
		if (!await EnsureTicket()) { _taking = false; UpdateJefe(); return; }
		_toAdd.Add((zone, force));
		_pilot.JefeTake(_ticket!);
		// This is a fallback if no JefeChanged arrives within six seconds. It clears only the
		// flag; zones left in _toAdd are sent on the next change that names us, or dropped by an
		// error.
		_ = System.Threading.Tasks.Task.Delay(6000).ContinueWith(_ =>
		{
			try { BeginInvoke((System.Action)(() => { if (_taking) { _taking = false; UpdateJefe(); } })); } catch { /* closed */ }
		});
	}
	/// <summary>Adds one zone to the jefe's own list (already taken): its signals, its switch nodes and
	/// the durable ids of those switches.</summary>
	void SendAdd(string zone, bool force)
	{
		// Signals and nodes are sorted, so the same zone always produces the same lists.
		var sigs = _sigZone!.Where(kv => kv.Value == zone).Select(kv => kv.Key).OrderBy(k => k).ToList();
		var nodes = (_nodeZone ?? new()).Where(kv => kv.Value == zone).Select(kv => kv.Key).OrderBy(k => k).ToList();
		// Each switch named by its tile and id.
		var uids = new List<string>();
		foreach (int node in nodes)
		{
			// Nodes without a valid switch index are left out of the id list but still sent as
			// nodes.
			if (_geo is { OrderOf: var op } && op.TryGetValue(node, out int o) && o >= 0 && o < _geo.Switches.Count)
			{
				var sw = _geo.Switches[o];
				uids.Add($"{sw.Tx}_{sw.Tz}_{sw.Id}");
			}
		}
		// Distinct drops repeated ids when two nodes map to the same switch.
		_pilot!.JefeAdd(zone, sigs, nodes, uids.Distinct(), force);
	}
	/// <summary>An error on the jefe channel: release the take and tell the player why.</summary>
	void JefeErr(string e)
	{
		_taking = false;
		_toAdd.Clear();
		UpdateJefe();
		// The room refused the issued permission: forget it, so the next take asks for a fresh one.
		if (e.StartsWith("ticket")) _ticket = null;
		string msg;
		// A busy error is read as space-separated parts: the escaped zone second, the holder
		// third. Missing parts show as empty.
		if (e.StartsWith("busy "))
		{
			var parts = e.Split(' ');
			msg = string.Format(Tr("{0} ya tiene un jefe de circulación: {1}. Cada estación, un jefe."),
				parts.Length > 1 ? System.Uri.UnescapeDataString(parts[1]) : "", parts.Length > 2 ? parts[2] : "");
		}
		else if (e.StartsWith("offline"))
			msg = Tr("La sala no puede comprobar tu permiso ahora mismo. Inténtalo dentro de un rato.");
		else
			msg = Tr("La sala no acepta tu permiso de jefe de circulación (puede haber caducado). Vuelve a intentarlo.");
		ThemedBox.Show(this, msg, Tr("Jefe de circulación"));
	}
	/// <summary>Give up every zone held when the window closes.</summary>
	void LeaveOnClose() { try { if (Me != null) _pilot.JefeLeave(); } catch { /* closing anyway */ } }
	/// <summary>The room forgot us while our zones are still listed under our last name: take them
	/// back with the same ticket.</summary>
	void JefeKeepAlive()
	{
		// A retake runs only when the room has dropped our name while we still hold a ticket and
		// no take is pending.
		if (_pilot == null || !_pilot.Ready || Me != null || _ticket == null || _taking) return;
		// Nothing is retaken unless some zone is still listed under the name we last had.
		if (!_pilot.JefeZones.Any(z => z.Name == _lastMe) || DateTime.UtcNow < _retakeAt) return;
		// At most once every ten seconds.
		_retakeAt = DateTime.UtcNow.AddSeconds(10);
		_pilot.JefeTake(_ticket);
	}
	/// <summary>A ticket for taking zones, asked of the room once and kept until it is refused.</summary>
	async System.Threading.Tasks.Task<bool> EnsureTicket()
	{
		if (_ticket != null) return true;
		string ticket = null, why = null;
		if (IssueTicket != null) (ticket, why) = await IssueTicket();
		if (ticket == null)
		{
			ThemedBox.Show(this, why ?? Tr("No disponible."), Tr("Jefe de circulación"));
			return false;
		}
		_ticket = ticket;
		return true;
	}
	/// <summary>A click on the canvas by a jefe: the board view or the zone view handles it.</summary>
	bool JefeClick(System.Drawing.Point p) => Board ? JefeClickBoard(p) : JefeClickZone(p);

	void Throw(int node, int order, int pos)
	{
		// Position 1 is sent as index 0; any other position is sent as index 1.
		int ci = pos == 1 ? 0 : 1;
		_pilot!.JefeThrowNode(node, ci);
		// The thrown index and its time are stored under a lock on _swSet. Nothing is stored for a
		// node without a switch order (order < 0).
		if (order >= 0) lock (_swSet) _swSet[order] = (ci, DateTime.UtcNow);
		_canvas.Invalidate();
	}
}
