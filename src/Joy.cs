/*
 * Reads game controllers through two native back ends, WinMM for generic joysticks and XInput for
 * Xbox pads, which the private Both class merges; Source starts as a Both instance. Enumerate
 * builds Device records holding a key, axis and button counts and calibrated axis ranges. Read
 * then fills a State with six axes scaled to 0..1 and a 64-bit button mask, where a WinMM POV hat
 * becomes bits 32-35. Read relies on the Id, Min and Max of a Device that Enumerate returned.
 * JoyBinding links a device axis or button to a simulator action, and Value turns a raw axis
 * reading into the value applied for that action.
 */
using System.Runtime.InteropServices;

namespace SelectOR;

/// <summary>
/// One mapping from a device input to an action. Device uses the same key format that the
/// enumerators write to Device.Key.
/// </summary>
public sealed class JoyBinding
{
    public string Device { get; set; }       // clave estable: VID:PID[#n] o XINPUT:n
    public string DeviceName { get; set; }   // nombre para mostrar (no clave)
    public bool Axis { get; set; }           // eje o botón
    public int Index { get; set; }           // índice en el dispositivo
    public string Action { get; set; }       // acción del simulador
    public bool Invert { get; set; }         // invertir el eje
    /// <summary>
    /// Value clamps this to 0..0.20 before using it, so any larger stored value behaves as 20 %.
    /// </summary>
    public double Dead { get; set; } = 0.03; // banda muerta (fracción)
    public double? Rest { get; set; }        // eje: valor en reposo
    public bool Toggle { get; set; }
}

// Mandos de juego: WinMM (winmm.dll) para los mandos genéricos y XInput para los
// de Xbox; vinculación de ejes y botones a acciones del simulador.
public static class Joy
{
    /// <summary>
    /// WinMM reports at most 32 buttons, in bits 0-31, so the hat bits 32-35 never overlap a real
    /// button.
    /// </summary>
    public const int PovFirst = 32;   // el POV como cruceta de botones 32-35

    /// <summary>
    /// An ordinal, case-sensitive prefix test. A null key counts as not XInput.
    /// </summary>
    public static bool IsXInput(string deviceKey) =>
        deviceKey != null && deviceKey.StartsWith("XINPUT:", StringComparison.Ordinal);

    // Fuente activa de mandos y lecturas: WinMM + XInput.
    public static ISource Source = new Both();

    private static readonly string[] AxisNames = { "X", "Y", "Z", "R", "U", "V" };

    // Acciones disponibles al mapear un eje.
    public static readonly (string Key, string Label)[] AxisActions =
    {
        ("THROTTLE", "Regulador"),
        ("TRAIN_BRAKE", "Freno de tren"),
        ("ENGINE_BRAKE", "Freno de locomotora"),
        ("DYNAMIC_BRAKE", "Freno dinámico"),
        ("THROTTLE_DYNAMIC", "Regulador + freno dinámico"),
        ("THROTTLE_TRAIN", "Regulador + freno de tren"),
        ("COMBINED", "Combinado (por tren)"),
        ("CRUISE_SPEED", "Control de crucero: velocidad"),
        ("DIRECTION", "Inversor"),
    };

    /// <summary>
    /// An index outside 0..5 yields "?" instead of throwing.
    /// </summary>
    public static string AxisName(int i) => i >= 0 && i < 6 ? AxisNames[i] : "?";

    // Etiqueta del eje: nombres propios del mando de Xbox; en el resto, X,Y,Z,R,U,V.
    public static string AxisName(string deviceKey, int i) =>
        IsXInput(deviceKey) && i >= 0 && i < 6 ? I18n.T(XAxisNames[i]) : AxisName(i);
    /// <summary>
    /// For example, index 32 on a WinMM device gives the translated "Cruceta ↑" and index 0 gives
    /// "1". XInput indices past the 14 named buttons also fall back to the 1-based number.
    /// </summary>
    public static string ButtonName(string deviceKey, int i)
    {
        if (IsXInput(deviceKey)) return i >= 0 && i < XButtonNames.Length
            ? I18n.T(XButtonNames[i]) : (i + 1).ToString();
        // Las cabeceras POV se leen como botones 32-35 (arriba/derecha/abajo/izquierda).
        if (i >= PovFirst && i < PovFirst + 4) return I18n.T(PovNames[i - PovFirst]);
        return (i + 1).ToString();
    }
    /// <summary>
    /// The order follows the axes XInput.Read fills: 0-1 the left stick, 2-3 the right stick, 4-5
    /// the triggers.
    /// </summary>
    private static readonly string[] XAxisNames =
    {
        "Stick izq. ↔", "Stick izq. ↕", "Stick der. ↔", "Stick der. ↕",
        "Gatillo izq. (LT)", "Gatillo der. (RT)"
    };
    /// <summary>
    /// Index k must match Bits[k] in XInput.Read, because that index becomes bit k of
    /// State.Buttons.
    /// </summary>
    private static readonly string[] XButtonNames =
    {
        "A", "B", "X", "Y", "LB", "RB", "Back", "Start", "Stick izq. (LS)",
        "Stick der. (RS)", "Cruceta ↑", "Cruceta ↓", "Cruceta ←", "Cruceta →"
    };
    /// <summary>
    /// Up, right, down and left, matching the bits 32, 33, 34 and 35 that WinMM.Read sets.
    /// </summary>
    private static readonly string[] PovNames = { "Cruceta ↑", "Cruceta →", "Cruceta ↓", "Cruceta ←" };

    // Bit i = botón i del mando pulsado (hasta 64).
    public static bool Down(State s, int i) => i >= 0 && i < 64 && (s.Buttons & (1UL << i)) != 0;

    /// <summary>
    /// Enumerate lists the devices it can read. Read returns false when a device can't be read, and
    /// the implementations shown then leave State unchanged.
    /// </summary>
    public interface ISource
    {
        List<Device> Enumerate();
        bool Read(Device d, State s);
    }

    public sealed class Device
    {
        public int Id;                 // wJoystick en WinMM; índice de pad en XInput
        public string Key;             // estable: VID:PID[#n]
        public string Name;
        public int Axes;
        /// <summary>
        /// WinMM devices are capped at 32 here and XInput pads report 14.
        /// </summary>
        public int Buttons;            // hasta 32 (bit = índice)
        public bool Pov;               // hat POV exponible como cruceta de botones (WinMM JOYCAPS_HASPOV)
        public bool XInput;            // mando de Xbox/XInput: lo lee Joy.XInput, no WinMM
        /// <summary>
        /// Only WinMM.Read uses these. An axis whose Max does not exceed Min reads as 0.5.
        /// </summary>
        public uint[] Min = new uint[6], Max = new uint[6];   // rango calibrado de cada eje
    }

    public sealed class State
    {
        /// <summary>
        /// Both readers clamp each axis to 0..1. The index order is X, Y, Z, R, U, V.
        /// </summary>
        public readonly float[] Axes = new float[6];   // 0..1
        public ulong Buttons;                          // bit = índice (hasta 64)
    }

    // Centrado -1..1: dirección (inversor) y combinados por tren.
    public static bool Centered(string action) =>
        action == "DIRECTION" || Combined(action);

    // Ejes que mandan a la vez el regulador y un freno.
    public static bool Combined(string action) =>
        action is "THROTTLE_DYNAMIC" or "THROTTLE_TRAIN" or "COMBINED";

    // Acciones incompatibles con esta vinculación de eje: no se pueden vincular
    // a la vez o los envíos se pisan.
    public static string[] Conflicts(string action) => action switch
    {
        "THROTTLE_DYNAMIC" => new[] { "THROTTLE", "DYNAMIC_BRAKE", "THROTTLE_TRAIN", "COMBINED" },
        "THROTTLE_TRAIN" => new[] { "THROTTLE", "TRAIN_BRAKE", "THROTTLE_DYNAMIC", "COMBINED" },
        "COMBINED" => new[] { "THROTTLE", "TRAIN_BRAKE", "DYNAMIC_BRAKE", "THROTTLE_DYNAMIC", "THROTTLE_TRAIN" },
        "THROTTLE" => new[] { "THROTTLE_DYNAMIC", "THROTTLE_TRAIN", "COMBINED" },
        "DYNAMIC_BRAKE" => new[] { "THROTTLE_DYNAMIC", "COMBINED" },
        "TRAIN_BRAKE" => new[] { "THROTTLE_TRAIN", "COMBINED" },
        _ => Array.Empty<string>()
    };

    // Destinos disponibles al mapear un botón (nombres del simulador)
    public static readonly (string Key, string Label)[] ButtonActions =
    {
        ("SelectorRadio", "Radio de la sala (mantener para hablar)"),
        ("ControlHorn", "Bocina"),
        ("ControlBell", "Campana"),
        ("ControlSander", "Arenero"),
        ("ControlForwards", "Inversor adelante"),
        ("ControlBackwards", "Inversor atrás"),
        ("ControlThrottleIncrease", "Subir regulador"),
        ("ControlThrottleDecrease", "Bajar regulador"),
        ("ControlDynamicBrakeIncrease", "Subir freno dinámico"),
        ("ControlDynamicBrakeDecrease", "Bajar freno dinámico"),
        ("ControlTrainBrakeIncrease", "Apretar freno de tren"),
        ("ControlTrainBrakeDecrease", "Aflojar freno de tren"),
        ("ControlEngineBrakeIncrease", "Apretar freno de locomotora"),
        ("ControlEngineBrakeDecrease", "Aflojar freno de locomotora"),
        ("ControlBailOff", "Afloje (bail-off)"),
        ("ControlEmergencyPushButton", "Seta de emergencia"),
        ("ControlAlerter", "Hombre muerto (alertador)"),
        ("ControlCruiseControlModeIncrease", "Control de crucero: modo +"),
        ("ControlCruiseControlModeDecrease", "Control de crucero: modo −"),
        ("ControlSpeedRegulatorModeIncrease", "Control de crucero: manual / automático +"),
        ("ControlSpeedRegulatorModeDecrease", "Control de crucero: manual / automático −"),
        ("ControlSpeedRegulatorSelectedSpeedIncrease", "Control de crucero: subir velocidad"),
        ("ControlSpeedRegulatorSelectedSpeedDecrease", "Control de crucero: bajar velocidad"),
        ("ControlSpeedRegulatorSelectedSpeedToZero", "Control de crucero: velocidad a cero"),
        ("ControlSpeedRegulatorMaxAccelerationIncrease", "Control de crucero: más aceleración"),
        ("ControlSpeedRegulatorMaxAccelerationDecrease", "Control de crucero: menos aceleración"),
        ("ControlPantograph1", "Pantógrafo 1"),
        ("ControlPantograph2", "Pantógrafo 2"),
        ("ControlCircuitBreakerClosingOrder", "Cerrar disyuntor"),
        ("ControlHeadlightIncrease", "Luces: subir"),
        ("ControlHeadlightDecrease", "Luces: bajar"),
        ("ControlWiper", "Limpiaparabrisas"),
        ("ControlDoorLeft", "Puertas izquierda"),
        ("ControlDoorRight", "Puertas derecha"),
        ("ControlHandbrakeFull", "Freno de mano: apretar"),
        ("ControlHandbrakeNone", "Freno de mano: soltar"),
        ("GameSwitchAhead|GameFacingSwitchAhead", "Aguja de delante"),
        ("GameSwitchBehind|GameFacingSwitchBehind", "Aguja de detrás"),
        ("ControlCabRadio", "Radio de cabina"),
        ("GamePause", "Pausa"),
        ("GameScreenshot", "Captura de pantalla"),
    };

    // Nombre legible de una acción
    public static string Label(string action)
    {
        // Axis actions are searched before button actions. An unknown action is returned unchanged
        // and untranslated.
        foreach (var (k, l) in AxisActions) if (k == action) return I18n.T(l);
        foreach (var (k, l) in ButtonActions) if (k == action) return I18n.T(l);
        return action;
    }

    // 0..1 crudo → valor aplicado, según el modo de la vinculación.
    public static float Value(JoyBinding b, float raw, double vrest = 0.5)
    {
        // Inversion mirrors the reading within 0..1 before any dead band is applied.
        double r = b.Invert ? 1f - raw : raw;
        double dead = Math.Max(0, Math.Min(0.20, b.Dead));
        // Combinado por tren con reposo conocido (vrest distinto de 0,5): cero en la
        // banda del reposo, hasta +1/-1 por encima/debajo de él.
        if (Combined(b.Action) && Math.Abs(vrest - 0.5) > 0.001)
        {
            // Clamping the rest point to 0.05..0.95 keeps both sides of it usable. The band around
            // rest is never narrower than 4 %.
            double V = Math.Max(0.05, Math.Min(0.95, vrest));
            double band = Math.Max(dead, 0.04);
            if (Math.Abs(r - V) < band) return 0f;
            // Worked example with vrest 0.3 and Dead 0.03: V is 0.3 and band 0.04. r = 0.32 gives
            // 0. r = 0.8 gives 0.46 / 0.63 ≈ 0.73. r = 0.1 takes the next line and gives -(0.16 /
            // 0.23) ≈ -0.70. The Math.Max(0.05, …) floors keep each divisor positive.
            if (r > V) return (float)Math.Max(0, Math.Min(1, (r - V - band) / Math.Max(0.05, 1 - V - band - dead)));
            return (float)-Math.Max(0, Math.Min(1, (V - band - r) / Math.Max(0.05, V - band - dead)));
        }
        // centrado: eje bipolar -1..1, cero en reposo (banda mínima del 8 %)
        if (Centered(b.Action))
        {
            // Maps 0..1 onto -1..1, so a reading of 0.5 is the centre.
            double d0 = r * 2 - 1;
            if (Math.Abs(d0) < Math.Max(dead, 0.08)) return 0;
            double s0 = Math.Sign(d0);
            // With Dead 0.03 the zero zone is 0.08 and the divisor is 0.89. r = 0.9 gives d0 = 0.8
            // and a result of 0.72 / 0.89 ≈ 0.81. Full ±1 is reached at |d0| ≥ 0.97, just short of
            // the end of travel.
            double u0 = (Math.Abs(d0) - Math.Max(dead, 0.08)) / (1 - Math.Max(dead, 0.08) - dead);
            return (float)(s0 * Math.Max(0, Math.Min(1, u0)));
        }
        // unipolar (reguladores y ejes continuos): lineal entre las bandas muertas
        if (r <= dead) return 0f;
        // The top dead band saturates at 1, matching the zero band at the bottom.
        if (r >= 1 - dead) return 1f;
        // Linear between the two bands. With Dead 0.03, r = 0.5 gives 0.47 / 0.94 = 0.5.
        return (float)((r - dead) / (1 - 2 * dead));
    }

    // Los de Xbox por XInput, el resto por WinMM; si hay mandos XInput, se quitan de
    // WinMM los de Microsoft (VID 045E) o con nombre Xbox/XInput.
    private sealed class Both : Joy.ISource
    {
        /// <summary>
        /// Both back ends live as long as this instance, so XInput keeps its cached choice of DLL
        /// between calls.
        /// </summary>
        private readonly Joy.WinMM _mm = new ();
        private readonly Joy.XInput _x = new ();

        public List<Joy.Device> Enumerate()
        {
            // XInput pads come first in the combined list.
            var list = _x.Enumerate();
            var mm = _mm.Enumerate();
            // The filter applies only while at least one XInput pad is present, so an Xbox pad
            // also visible to WinMM is not listed twice. With no XInput pads, every WinMM device
            // stays.
            if (list.Count > 0)
                mm.RemoveAll(x => x.Key.StartsWith("045E:", StringComparison.OrdinalIgnoreCase)
                                  || x.Name.IndexOf("xbox", StringComparison.OrdinalIgnoreCase) >= 0
                                  || x.Name.IndexOf("xinput", StringComparison.OrdinalIgnoreCase) >= 0);
            list.AddRange(mm);
            return list;
        }
        /// <summary>
        /// Dispatches on the XInput flag that each enumerator sets on its own devices.
        /// </summary>
        public bool Read(Joy.Device d, Joy.State s) => d.XInput ? _x.Read(d, s) : _mm.Read(d, s);
    }

    // Mando de Xbox (XInput): xinput1_4.dll o, si no carga, xinput9_1_0.dll.
    private sealed class XInput : Joy.ISource
    {
        /// <summary>
        /// 0 means not yet probed, 1 xinput1_4, 2 xinput9_1_0 and -1 neither. The first Get call
        /// sets it and later calls reuse it.
        /// </summary>
        private int _api;
        [DllImport("xinput1_4.dll", EntryPoint="XInputGetState")] private static extern int Get14(int user, out XINPUT_STATE st);
        [DllImport("xinput9_1_0.dll", EntryPoint="XInputGetState")] private static extern int Get910(int user, out XINPUT_STATE st);
        private bool Get(int i, out XINPUT_STATE st)
        {
            st = default;
            try
            {
                // The probe ignores the return code. Only a call that does not throw, such as when
                // the DLL or entry point is missing, selects that library.
                if (_api == 0) { try { Get14(0, out _); _api = 1; } catch { try { Get910(0, out _); _api = 2; } catch { _api = -1; } } }
                // XInputGetState returns ERROR_SUCCESS (0) only for a connected pad, so a result
                // of 0 means a pad is present.
                if (_api == 1) return Get14(i, out st) == 0;
                if (_api == 2) return Get910(i, out st) == 0;
            }
            catch { }
            return false;
        }

        public List<Joy.Device> Enumerate()
        {
            var list = new List<Joy.Device>();
            // Probes the four XInput user slots. The key uses the 1-based slot number, so it
            // identifies a slot, not a specific pad.
            for (int i = 0; i < 4; i++) if (Get(i, out _))
                list.Add(new Joy.Device { Id = i, Key = "XINPUT:" + (i + 1), Name = string.Format(I18n.T("Mando de Xbox {0}"), i+1),
                                          Axes = 6, Buttons = 14, XInput = true });
            return list;
        }

        // Máscaras XINPUT_GAMEPAD_* de wButtons, en el orden de XButtonNames.
        private static readonly ushort[] Bits = { 0x1000,0x2000,0x4000,0x8000,0x0100,0x0200, 0x0020,0x0010,0x0040,0x0080, 0x0001,0x0002,0x0004,0x0008 };
        private struct XINPUT_STATE { public uint dwPacketNumber; public ushort wButtons; public byte bLeftTrigger, bRightTrigger;
                                      public short sThumbLX, sThumbLY, sThumbRX, sThumbRY; }

        public bool Read(Joy.Device d, Joy.State s)
        {
            // Maps the signed stick range -32768..32767 onto 0..1, so -32768 gives 0 and 32767
            // gives 1.
            float Stick(short v) => (float)Math.Max(0, Math.Min(1, (v + 32768.0) / 65535));
            if (!Get(d.Id, out var st)) return false;
            s.Axes[0] = Stick(st.sThumbLX);
            // XInput reports up as positive, so the Y value is flipped and pushing a stick up
            // reads near 0.
            s.Axes[1] = 1 - Stick(st.sThumbLY);
            s.Axes[2] = Stick(st.sThumbRX);
            s.Axes[3] = 1 - Stick(st.sThumbRY);
            // Trigger bytes 0..255 are scaled to 0..1.
            s.Axes[4] = st.bLeftTrigger / 255f;
            s.Axes[5] = st.bRightTrigger / 255f;
            ulong b = 0;
            // Button k of State is set from mask Bits[k], so wButtons bits not listed in Bits are
            // never set.
            for (int k = 0; k < Bits.Length; k++)
                if ((st.wButtons & Bits[k]) != 0) b |= 1UL << k;
            s.Buttons = b;
            return true;
        }
    }

    // Interfaz nativa WinMM (winmm.dll). Ejes: valor bruto escalado con el rango
    // calibrado del driver (joyGetDevCaps Min/Max) a 0..1.
    private sealed class WinMM : Joy.ISource
    {
        /// <summary>
        /// The field order and the fixed string sizes of 32, 32 and 260 characters follow the
        /// native structure, because the struct is passed by reference with its size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JOYCAPSW
        {
            public ushort wMid, wPid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public uint wXmin, wXmax, wYmin, wYmax, wZmin, wZmax;
            public uint wNumButtons, wPeriodMin, wPeriodMax;
            public uint wRmin, wRmax, wUmin, wUmax, wVmin, wVmax, wCaps;
            public uint wMaxAxes, wNumAxes, wMaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szRegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szOEMVxD;
        }
        /// <summary>
        /// dwSize must hold the struct size before each joyGetPosEx call, as both callers do.
        /// </summary>
        private struct JOYINFOEX
        {
            public uint dwSize, dwFlags;
            public uint dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
            public uint dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2;
        }

        /// <summary>
        /// JOY_RETURNPOVCTS asks for a continuous POV angle in hundredths of a degree, which the
        /// hat handling in Read needs.
        /// </summary>
        const uint JOY_RETURNALL = 0xFF; const uint JOY_RETURNPOVCTS = 0x200;
        const uint JOYCAPS_HASPOV = 0x10;

        [DllImport("winmm.dll")] private static extern uint joyGetNumDevs();
        [DllImport("winmm.dll")] private static extern int joyGetPosEx(int id, ref JOYINFOEX info);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int joyGetDevCapsW(nint id, ref JOYCAPSW caps, int size);

        public List<Joy.Device> Enumerate()
        {
            var list = new List<Joy.Device>();
            try
            {
                // Probes at most 16 joystick ids, however many the driver reports.
                var n = Math.Min(16, joyGetNumDevs());
                var names = new Dictionary<string, int>();  // para los idénticos
                for (int i = 0; i < (int)n; i++)
                {
                    var info = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNALL };
                    // Any id whose position query fails is skipped, so the list holds only devices
                    // that answered.
                    if (joyGetPosEx(i, ref info) != 0) continue;     // desconectado
                    var caps = new JOYCAPSW();
                    if (joyGetDevCapsW(i, ref caps, Marshal.SizeOf<JOYCAPSW>()) != 0) continue;
                    // The key is the hex VID:PID. A second identical device becomes, for example,
                    // "1234:5678#2", so the suffix depends on the id order.
                    var key = $"{caps.wMid:X4}:{caps.wPid:X4}";
                    names[key] = names.TryGetValue(key, out var k) ? k + 1 : 1;
                    if (names[key] > 1) key += $"#{names[key]}";
                    var pov = (caps.wCaps & JOYCAPS_HASPOV) != 0;
                    list.Add(new Joy.Device
                    {
                        Id = i, Key = key,
                        Name = OemName(caps.wMid, caps.wPid) ?? (string.IsNullOrWhiteSpace(caps.szPname) ? "Mando " + (i + 1) : caps.szPname.Trim()),
                        Axes = (int)Math.Min(6, caps.wNumAxes), Buttons = (int)Math.Min(32, caps.wNumButtons), Pov = pov,
                        Min = new[] { caps.wXmin, caps.wYmin, caps.wZmin, caps.wRmin, caps.wUmin, caps.wVmin },
                        Max = new[] { caps.wXmax, caps.wYmax, caps.wZmax, caps.wRmax, caps.wUmax, caps.wVmax },
                    });
                }
            }
            catch { }  // WinMM no disponible
            return list;
        }

        public bool Read(Joy.Device d, Joy.State s)
        {
            var info = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNALL | JOY_RETURNPOVCTS };
            // A failed or throwing query returns false and leaves State unchanged.
            try { if (joyGetPosEx(d.Id, ref info) != 0) return false; }
            catch { return false; }
            uint[] raw = { info.dwXpos, info.dwYpos, info.dwZpos, info.dwRpos, info.dwUpos, info.dwVpos };
            for (int i = 0; i < 6; i++)
            {
                double range = (double)d.Max[i] - d.Min[i];
                // For example, with Min 0 and Max 65535 a raw value of 32768 gives about 0.5. An
                // empty or reversed range gives 0.5.
                s.Axes[i] = range > 0 ? (float)Math.Max(0, Math.Min(1, (raw[i] - (double)d.Min[i]) / range)) : 0.5f;
            }
            // WinMM buttons 0-31 are copied bit for bit into the low half of the mask.
            ulong buttons = info.dwButtons;
            // POV (centésimas de grado, 0 = arriba, sentido horario) como botones 32-35;
            // las diagonales activan los dos vecinos.
            if (d.Pov && info.dwPOV <= 36000)
            {
                double a = info.dwPOV / 100.0;
                // Wraps the angle difference to -180..180 and accepts it under 67.5°. For example,
                // a = 350 against up gives 10, so up is set. At 45° both up and right are within
                // 45°, so both bits are set. At exactly 90° only right is set.
                bool In(double c) => Math.Abs(((a - c) % 360 + 540) % 360 - 180) < 67.5;
                if (In(0))   buttons |= 1UL << 32;
                if (In(90))  buttons |= 1UL << 33;
                if (In(180)) buttons |= 1UL << 34;
                if (In(270)) buttons |= 1UL << 35;
            }
            s.Buttons = buttons;
            return true;
        }

        // Nombre OEM del mando en el registro (Joystick\OEM\VID_xxxx&PID_xxxx).
        private static string OemName(ushort vid, ushort pid)
        {
            // The current-user hive is tried before the local-machine hive, and the first
            // non-blank name found wins.
            foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                try
                {
                    using var key = root.OpenSubKey(@"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM\VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4"));
                    // Read errors are ignored and the next hive is tried. The method returns null
                    // when neither hive has a name.
                    var oem = key?.GetValue("OEMName") as string; if (!string.IsNullOrWhiteSpace(oem)) return oem.Trim();
                }
                catch { }
            }
            return null;
        }
    }
}
