// Stands for Open Rails' world file reader (Orts.Formats.Msts.WorldFile): the objects placed in one
// WORLD\w±XXXXXX±ZZZZZZ.w tile, with their shape file, position and rotation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Orts.Formats.Msts
{
    public class WorldFile
    {
        public Tr_Worldfile Tr_Worldfile = new Tr_Worldfile();

        public WorldFile(string path)
        {
            var r = new STFReader(path);
            var w = r.Root["Tr_Worldfile"] ?? throw new STFException(path, 1, "falta Tr_Worldfile");
            foreach (var b in w.Blocks)
            {
                WorldObject o;
                switch (b.Name.ToLowerInvariant())
                {
                    case "static": o = new StaticObj(); break;
                    case "signal":
                        o = new SignalObj { SignalUnits = (b["SignalUnits"]?.All("SignalUnit") ?? Enumerable.Empty<STFBlock>())
                            .Select(u => (u.Int(0), u["TrItemId"].UInt(1))).ToList() };
                        break;
                    case "levelcr": o = new LevelCrossingObj { TrItemIds = b.All("TrItemId").Select(t => t.UInt(1)).ToList() }; break;
                    case "trackobj": o = new TrackObj { SectionIdx = b["SectionIdx"]?.UInt(0) ?? 0 }; break;
                    default: o = new WorldObject(); break;
                }
                o.Type = b.Name;
                o.UID = b["UiD"]?.UInt(0) ?? 0;
                o.FileName = b.Value("FileName");
                if (b["Position"] is STFBlock p) o.Position = new TWorldPosition { X = p.Float(0), Y = p.Float(1), Z = p.Float(2) };
                if (b["QDirection"] is STFBlock q) o.QDirection = new TWorldDirection { A = q.Float(0), B = q.Float(1), C = q.Float(2), D = q.Float(3) };
                Tr_Worldfile.Add(o);
            }
        }
    }

    public class Tr_Worldfile : List<WorldObject> { }

    public class WorldObject
    {
        public string Type, FileName;
        public uint UID;
        public STFPositionItem Position, QDirection;
    }
    public class StaticObj : WorldObject { }
    /// <summary>A signal post: its heads (sub-object, track item id).</summary>
    public class SignalObj : WorldObject { public List<(int SubObj, uint TrItem)> SignalUnits; }
    public class LevelCrossingObj : WorldObject { public List<uint> TrItemIds; }
    public class TrackObj : WorldObject { public uint SectionIdx; }

    public abstract class STFPositionItem { }
    /// <summary>Position ( x y z ) within the tile, metres.</summary>
    public class TWorldPosition : STFPositionItem { public float X, Y, Z; }
    /// <summary>QDirection ( a b c d ): the rotation quaternion (x y z w).</summary>
    public class TWorldDirection : STFPositionItem { public float A, B, C, D; }
}
