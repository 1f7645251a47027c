/*
 * Draws a push-to-talk button plus two text lines for the radio: the channel and a status line.
 * OnPaint records the button and channel rectangles, and the mouse handlers hit-test clicks
 * against that last painted layout. The panel follows its radio through the Changed event and
 * queues repaints with BeginInvoke. Holding the left button on the button talks until release, and
 * clicking the channel line cycles through the radio's Choices.
 */
namespace SelectOR;

/// <summary>La radio en la columna del chat: el botón de hablar (mantener pulsado), el canal (clic: el
/// siguiente de los que se puede elegir) y quién habla o lo último que ha fallado.</summary>
public sealed class RadioPanel : Control
{
    RoomRadio _radio;
    Rectangle _btn, _ch;
    static string Tr(string s) => I18n.T(s);

    public RadioPanel() { DoubleBuffered = true; ForeColor = Theme.Text; Font = Theme.Font(8.5f); }

    public RoomRadio Radio
    {
        get => _radio;
        set
        {
            // Unhooks the previous radio so it stops repainting this panel once replaced.
            if (_radio != null) _radio.Changed -= Repaint;
            _radio = value;
            if (_radio != null) _radio.Changed += Repaint;
            Invalidate();
        }
    }

    /// <summary>
    /// Nothing is queued before the handle exists or after disposal, and exceptions from a closing
    /// control are swallowed.
    /// </summary>
    void Repaint() { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Invalidate)); } catch { } }

    string ChannelOf(RoomRadio r)
    {
        var ch = r.Choices?.Invoke();
        // A channel missing from the choices falls back to the first choice, or to "*" when there
        // are none. For example, "b3" shows Bandas.Label(3) when that label is non-empty, and
        // otherwise the raw "b3".
        string c = ch != null && ch.Contains(r.Channel) ? r.Channel : ch?.FirstOrDefault() ?? "*";
        return c == "*" ? Tr("toda la sala") : c == "jefes" ? Tr("jefes de circulación") : c == "todas" ? Tr("todas las salas")
            : c.StartsWith("b") && int.TryParse(c.Substring(1), out int b) && Bandas.Label(b).Length > 0 ? Bandas.Label(b) : c;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var r = _radio;
        int h = Height - Theme.Px(8);
        _btn = new Rectangle(0, Theme.Px(4), Theme.Px(78), h);
        Theme.FillRound(g, _btn, Theme.Px(6), r == null ? Theme.Surface2 : r.Talking ? Theme.Red : Theme.Accent);
        TextRenderer.DrawText(g, r?.Talking == true ? Tr("Al aire") : Tr("Hablar"), Font, _btn, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        if (r == null) return;
        int x = _btn.Right + Theme.Px(8), w = Width - x;
        // The preferred key id defaults to "RControl"; an unknown id leaves the name null.
        // Preferences are reloaded on every paint.
        string key = RoomRadio.Keys.FirstOrDefault(k => k.id == (AppPrefs.Load().RadioKey ?? "RControl")).name;
        _ch = new Rectangle(x, Theme.Px(3), w, h / 2);
        TextRenderer.DrawText(g, Tr("Canal") + ": " + ChannelOf(r) + " ▾", Font, _ch, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // Shows the current speaker first, then Note (drawn in red), and otherwise the hint with
        // the listener count.
        string line = r.Speaking != null ? "🔊 " + r.Speaking : r.Note ?? string.Format(Tr("Mantén {0} para hablar · {1} escuchan"), Tr(key ?? ""), r.Listeners.Length);
        TextRenderer.DrawText(g, line, Font, new Rectangle(x, _ch.Bottom, w, h / 2), r.Speaking != null ? Theme.AccentHi : r.Note != null ? Theme.Red : Theme.Subtle,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (_radio == null || e.Button != MouseButtons.Left) return;
        // Capturing the mouse keeps mouse-up arriving here even if the button is released outside,
        // so Talk(false) still runs.
        if (_btn.Contains(e.Location)) { Capture = true; _radio.Talk(true); }
        else if (_ch.Contains(e.Location) && _radio.Choices?.Invoke() is { Count: > 0 } ch)
        {   // el siguiente canal de la lista, en rueda
            // A channel not in the list gives -1, so the next index is 0. With 3 choices, index 2
            // wraps back to 0.
            int i = ch.ToList().IndexOf(_radio.Channel);
            _radio.Channel = ch[(i + 1) % ch.Count];
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_radio?.Talking == true && e.Button == MouseButtons.Left) _radio.Talk(false);
    }
}
