using System.Runtime.InteropServices;

namespace SelectOR;

/// <summary>Audio de la radio de la sala: los micrófonos y salidas de Windows (winmm).</summary>
public sealed partial class RadioAudio
{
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
