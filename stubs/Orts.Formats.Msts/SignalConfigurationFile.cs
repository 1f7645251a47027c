// Stands for Open Rails' sigcfg.dat reader (Orts.Formats.Msts.SignalConfigurationFile): the signal
// types of a route (function, lights, draw states) and the lights' colours. Read by reflection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Orts.Formats.Msts
{
    public class SignalConfigurationFile
    {
        public Dictionary<string, LightTableEntry> LightsTable = new Dictionary<string, LightTableEntry>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, SignalType> SignalTypes = new Dictionary<string, SignalType>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// orMode is ignored in this stub, while Open Rails uses it to allow its own extensions to
        /// the file.
        /// </summary>
        public SignalConfigurationFile(string path, bool orMode)
        {
            var cfg = new STFReader(path).Root["SignalConfig"] ?? throw new STFException(path, 1, "falta SignalConfig");
            foreach (var e in shape.Of(cfg, "LightsTab", "LightsTabEntry"))
            {
                var c = e["colour"];   // colour ( a r g b )
                LightsTable[e.Str(0)] = new LightTableEntry { Name = e.Str(0), a = c?.Int(0) ?? 255, r = c?.Int(1) ?? 0, g = c?.Int(2) ?? 0, b = c?.Int(3) ?? 0 };
            }
            foreach (var t in shape.Of(cfg, "SignalTypes", "SignalType"))
            {
                var st = new SignalType
                {
                    Name = t.Str(0), Function = t.Value("SignalFnType", "NORMAL").ToUpperInvariant(),
                    Lights = shape.Of(t, "SignalLights", "SignalLight").Select(l =>
                    {
                        var p = l["Position"];
                        return new SignalLight { Index = l.Int(0), Name = l.Str(1), X = p?.Float(0) ?? 0, Y = p?.Float(1) ?? 0, Z = p?.Float(2) ?? 0 };
                    }).ToList(),
                };
                foreach (var d in shape.Of(t, "SignalDrawStates", "SignalDrawState"))
                    st.DrawStates[d.Str(1)] = new SignalDrawState
                    {
                        Index = d.Int(0), Name = d.Str(1),
                        DrawLights = shape.Of(d, "DrawLights", "DrawLight").Select(l => new DrawLight
                        {
                            LightIndex = l.Int(0), Flashing = l["SignalFlags"]?.Values.Any(f => f.Equals("FLASHING", StringComparison.OrdinalIgnoreCase)) == true
                        }).ToList(),
                    };
                SignalTypes[st.Name] = st;
            }
        }
    }

    public class LightTableEntry { public string Name; public int a, r, g, b; }
    /// <summary>Function: the SignalFnType (NORMAL, DISTANCE, REPEATER, …).</summary>
    public class SignalType
    {
        public string Name, Function;
        public List<SignalLight> Lights = new List<SignalLight>();
        public Dictionary<string, SignalDrawState> DrawStates = new Dictionary<string, SignalDrawState>(StringComparer.OrdinalIgnoreCase);
    }
    public class SignalLight { public int Index; public string Name; public float X, Y, Z; }
    public class SignalDrawState { public int Index; public string Name; public List<DrawLight> DrawLights; }
    public class DrawLight { public int LightIndex; public bool Flashing; }
}
