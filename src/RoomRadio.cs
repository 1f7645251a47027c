using System.Runtime.InteropServices;

namespace SelectOR;

/// <summary>Radio de la sala: pulsar para hablar (la tecla de los ajustes o el botón del panel) por el
/// canal elegido, escuchar las bandas de Bands y oír a los demás por la salida de los ajustes.</summary>
public sealed partial class RoomRadio : IDisposable
{
    /// <summary>Teclas para hablar (mantener): id, nombre, tipo (0 teclado, 1 botón del ratón).</summary>
    public static readonly (string id, string name, int kind)[] Keys =
    {
        ("RControl", "Control derecho", 0), ("LControl", "Control izquierdo", 0), ("RShift", "Mayúsculas derecha", 0),
        ("RMenu", "Alt Gr", 0), ("XButton1", "Botón lateral del ratón (atrás)", 1), ("XButton2", "Botón lateral del ratón (adelante)", 1),
    };

    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);

    readonly SwitchPilot _pilot;
    readonly Form _owner;
    readonly string _me;
    readonly AppPrefs _prefs = AppPrefs.Load();
    readonly Timer _timer = new Timer { Interval = 50 };
    IDisposable _mic;
    string _chSent;
    bool _ptt, _keyOk = true;

    /// <summary>Las bandas que escucho (null = toda la sala).</summary>
    public Func<IReadOnlyList<string>> Bands;
    /// <summary>A quién puedo hablar: bandas, «*», «jefes», «todas».</summary>
    public Func<IReadOnlyList<string>> Choices;
    /// <summary>El canal por el que hablo (uno de Choices; si no está, el primero).</summary>
    public string Channel;
    /// <summary>Quién habla ahora por la radio, o null.</summary>
    public string Speaking { get; private set; }
    /// <summary>Lo último que ha ido mal (micrófono, salida o la sala), o null.</summary>
    public string Note { get; private set; }
    /// <summary>Los que escuchan la radio (SELECTOR RADIO WHO).</summary>
    public string[] Listeners { get; private set; } = [];
    public bool Talking => _mic != null;
    /// <summary>Algo que el panel enseña ha cambiado (puede llegar desde otro hilo).</summary>
    public event Action Changed;

    public RoomRadio(SwitchPilot pilot, Form owner, string me)
    {
        _pilot = pilot; _owner = owner; _me = me;
        _pilot.ChatReset += () => _chSent = null;            // conexión nueva: volver a decir qué escucho
        _pilot.RadioStart += (who, jefe, ch) => { Speaking = who; Say(); };
        _pilot.RadioEnd += who => { if (Speaking == who) { Speaking = null; Say(); } };
        _pilot.RadioVoice += (who, pcm) =>
        {
            try { RadioAudio.Device.Play(_prefs.RadioOut, pcm); }
            catch (Exception ex) { Note = ex.Message; Say(); }
        };
        // A cut naming me (or nobody) ends my turn; an error from the room ends it too.
        _pilot.RadioCut += who => { if (who == _me || who == "-") Run(() => Talk(false)); };
        _pilot.RadioError += (code, text) => { Note = SwitchPilot.Lang(Uri.UnescapeDataString(text)); Run(() => Talk(false)); };
        _pilot.RadioWho += names => { Listeners = names; Say(); };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    void Say() { try { Changed?.Invoke(); } catch { } }
    void Run(Action a) { try { if (!_owner.IsDisposed) _owner.BeginInvoke(a); } catch { } }

    void Tick()
    {
        if (!_pilot.Ready || !_pilot.ChatOk) { if (Talking) Talk(false); return; }
        var bands = Bands?.Invoke();
        string key = bands == null ? "*" : string.Join(",", bands);
        if (key != _chSent)
        {
            if (_chSent == null) _pilot.RadioListen();
            _pilot.RadioChannels(bands);
            _chSent = key;
        }
        if (!_keyOk) return;
        try
        {
            string id = _prefs.RadioKey ?? "RControl";
            bool down = (Enum.TryParse(id, out System.Windows.Forms.Keys k) || Enum.TryParse(id + "Key", out k)) && (GetAsyncKeyState((int)k) & 0x8000) != 0;
            if (down != _ptt) { _ptt = down; Talk(down); }
        }
        catch { _keyOk = false; }                                  // sin user32: solo el botón del panel
    }

    /// <summary>Empieza o acaba de hablar: RADIO ON por el canal y el micrófono a la sala, o RADIO OFF.</summary>
    public void Talk(bool on)
    {
        if (on == Talking) return;
        if (!on)
        {
            try { _mic?.Dispose(); } catch { }
            _mic = null;
            _pilot.RadioOff();
            Say();
            return;
        }
        if (!_pilot.Ready || !_pilot.ChatOk) return;
        var ch = Choices?.Invoke();
        string to = ch != null && ch.Contains(Channel) ? Channel : ch?.FirstOrDefault() ?? "*";
        _pilot.RadioOn(to);
        try { _mic = RadioAudio.Device.Capture(_prefs.RadioMic, _pilot.RadioSend); Note = null; }
        catch (Exception ex) { Note = ex.Message; _pilot.RadioOff(); }
        Say();
    }

    public void Dispose()
    {
        _timer.Stop(); _timer.Dispose();
        Talk(false);
    }
}
