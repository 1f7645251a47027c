using System.Runtime.InteropServices;

namespace SelectOR;

/// <summary>Micrófono y altavoz de la radio: el de Windows (RadioAudio) u otro que se ponga en RadioAudio.Device.</summary>
public interface IRadioDevice
{
    /// <summary>Abre el micrófono (por nombre; null = el de Windows) y da cada bloque de PCM hasta Dispose.</summary>
    IDisposable Capture(string mic, Action<byte[]> block);
    /// <summary>Pone a sonar un bloque de PCM por la salida (por nombre; null = la de Windows).</summary>
    void Play(string output, byte[] pcm);
}

/// <summary>Audio de la radio de la sala: los micrófonos y salidas de Windows (winmm).</summary>
public sealed partial class RadioAudio : IRadioDevice
{
    /// <summary>PCM de la radio: 16 bits, mono, 8000 Hz, en bloques de 100 ms.</summary>
    public const int Rate = 8000, Block = Rate / 10 * 2;
    /// <summary>El dispositivo con el que habla y oye la radio: winmm salvo que se ponga otro.</summary>
    public static IRadioDevice Device = new RadioAudio();

    [StructLayout(LayoutKind.Sequential)]
    struct WAVEFORMATEX { public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec; public ushort nBlockAlign, wBitsPerSample, cbSize; }
    [StructLayout(LayoutKind.Sequential)]
    struct WAVEHDR { public nint lpData; public uint dwBufferLength, dwBytesRecorded; public nint dwUser; public uint dwFlags, dwLoops; public nint lpNext, reserved; }
    const int CALLBACK_EVENT = 0x50000, WHDR_DONE = 1;
    static readonly int HdrSize = Marshal.SizeOf<WAVEHDR>();
    [DllImport("winmm.dll")] static extern int waveInOpen(out nint h, int id, ref WAVEFORMATEX f, nint cb, nint inst, int flags);
    [DllImport("winmm.dll")] static extern int waveInPrepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveInAddBuffer(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveInStart(nint h);
    [DllImport("winmm.dll")] static extern int waveInReset(nint h);
    [DllImport("winmm.dll")] static extern int waveInClose(nint h);
    [DllImport("winmm.dll")] static extern int waveOutOpen(out nint h, int id, ref WAVEFORMATEX f, nint cb, nint inst, int flags);
    [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveOutWrite(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveOutClose(nint h);

    static WAVEFORMATEX Format() => new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = Rate, nAvgBytesPerSec = Rate * 2, nBlockAlign = 2, wBitsPerSample = 16 };
    static void Ok(int r, string what) { if (r != 0) throw new InvalidOperationException(string.Format(I18n.T("El audio de Windows no deja {0} (error {1})."), what, r)); }
    /// <summary>Número winmm del dispositivo por su nombre; -1 (WAVE_MAPPER) si no está o no se pide.</summary>
    static int IdOf(bool input, string name) => string.IsNullOrEmpty(name) ? -1 : Names(input).IndexOf(name);
    /// <summary>Una cabecera con su memoria de datos, fuera del montón de .NET (winmm escribe en ella).</summary>
    static nint NewHeader(byte[] data, int size)
    {
        var w = new WAVEHDR { lpData = Marshal.AllocHGlobal(size), dwBufferLength = (uint)size };
        if (data != null) Marshal.Copy(data, 0, w.lpData, size);
        nint h = Marshal.AllocHGlobal(HdrSize);
        Marshal.StructureToPtr(w, h, false);
        return h;
    }
    static WAVEHDR Hdr(nint h) => Marshal.PtrToStructure<WAVEHDR>(h);
    static void Free(nint h) { Marshal.FreeHGlobal(Hdr(h).lpData); Marshal.FreeHGlobal(h); }

    public IDisposable Capture(string mic, Action<byte[]> block) => new Mic(IdOf(true, mic), block);

    /// <summary>El micrófono abierto: cuatro bloques en rueda; un hilo espera el aviso de winmm y entrega los llenos.</summary>
    sealed class Mic : IDisposable
    {
        readonly nint _h;
        readonly nint[] _hdr = new nint[4];
        readonly AutoResetEvent _ev = new AutoResetEvent(false);
        readonly Thread _t;
        volatile bool _stop;
        public Mic(int id, Action<byte[]> block)
        {
            var f = Format();
            Ok(waveInOpen(out _h, id, ref f, _ev.SafeWaitHandle.DangerousGetHandle(), 0, CALLBACK_EVENT), I18n.T("abrir el micrófono"));
            for (int i = 0; i < _hdr.Length; i++) { _hdr[i] = NewHeader(null, Block); Queue(_hdr[i]); }
            Ok(waveInStart(_h), I18n.T("grabar"));
            _t = new Thread(() =>
            {
                while (!_stop)
                {
                    _ev.WaitOne(200);
                    foreach (var h in _hdr)
                    {
                        var w = Hdr(h);
                        if (_stop || (w.dwFlags & WHDR_DONE) == 0) continue;
                        var b = new byte[w.dwBytesRecorded];
                        Marshal.Copy(w.lpData, b, 0, b.Length);
                        waveInUnprepareHeader(_h, h, HdrSize);
                        if (b.Length > 0) try { block(b); } catch { }
                        Queue(h);
                    }
                }
            }) { IsBackground = true, Name = "radio-mic" };
            _t.Start();
        }
        void Queue(nint h)
        {
            var w = Hdr(h); w.dwFlags = 0; w.dwBytesRecorded = 0;
            Marshal.StructureToPtr(w, h, false);
            waveInPrepareHeader(_h, h, HdrSize);
            waveInAddBuffer(_h, h, HdrSize);
        }
        public void Dispose()
        {
            _stop = true; _ev.Set(); _t.Join();
            waveInReset(_h);
            foreach (var h in _hdr) { waveInUnprepareHeader(_h, h, HdrSize); Free(h); }
            waveInClose(_h);
        }
    }

    nint _out;
    string _outName;
    readonly List<nint> _playing = new List<nint>();

    /// <summary>Escribe el bloque en la salida (abierta una vez por nombre) y suelta los que ya han sonado.</summary>
    public void Play(string output, byte[] pcm)
    {
        lock (_playing)
        {
            if (_out == 0 || _outName != output)
            {
                if (_out != 0) { waveOutClose(_out); _out = 0; }
                var f = Format();
                Ok(waveOutOpen(out _out, IdOf(false, output), ref f, 0, 0, 0), I18n.T("abrir la salida de audio"));
                _outName = output;
            }
            foreach (var h in _playing.Where(h => (Hdr(h).dwFlags & WHDR_DONE) != 0).ToList()) { waveOutUnprepareHeader(_out, h, HdrSize); Free(h); _playing.Remove(h); }
            var hd = NewHeader(pcm, pcm.Length);
            Ok(waveOutPrepareHeader(_out, hd, HdrSize), I18n.T("preparar el sonido"));
            Ok(waveOutWrite(_out, hd, HdrSize), I18n.T("sonar"));
            _playing.Add(hd);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WAVECAPS
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint dwFormats;
        public ushort wChannels, wReserved1;
        public uint dwSupport;   // solo en las salidas (WAVEOUTCAPS)
    }
    [DllImport("winmm.dll")] static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll")] static extern uint waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern int waveInGetDevCapsW(nint id, ref WAVECAPS caps, int size);
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern int waveOutGetDevCapsW(nint id, ref WAVECAPS caps, int size);

    /// <summary>Nombres de los micrófonos; vacía si no se pueden leer (sin winmm).</summary>
    public static List<string> InputNames() => Names(true);
    /// <summary>Nombres de las salidas de audio; vacía si no se pueden leer.</summary>
    public static List<string> OutputNames() => Names(false);

    static List<string> Names(bool input)
    {
        var list = new List<string>();
        try
        {
            uint n = input ? waveInGetNumDevs() : waveOutGetNumDevs();
            int size = Marshal.SizeOf<WAVECAPS>() - (input ? 4 : 0);
            for (uint i = 0; i < n; i++)
            {
                var c = new WAVECAPS();
                if ((input ? waveInGetDevCapsW((nint)i, ref c, size) : waveOutGetDevCapsW((nint)i, ref c, size)) == 0 && !string.IsNullOrWhiteSpace(c.szPname))
                    list.Add(c.szPname.Trim());
            }
        }
        catch { }   // winmm no disponible
        return list;
    }
}
