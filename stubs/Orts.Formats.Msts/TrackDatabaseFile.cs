// Stands for Open Rails' track database reader (Orts.Formats.Msts.TrackDatabaseFile): the route's
// .tdb file, its track nodes (junction, end and vector nodes) and its item table.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Orts.Formats.Msts
{
    public class TrackDatabaseFile
    {
        public TrackDB TrackDB;
        public TrackDatabaseFile(string path)
        {
            var r = new STFReader(path);
            var db = r.Root["TrackDB"] ?? throw new STFException(path, 1, "falta TrackDB");
            TrackDB = new TrackDB(db);
        }
    }

    public class TrackDB
    {
        public TrackNode[] TrackNodes = new TrackNode[0];   // índice = número del nodo; el 0 queda vacío
        public TrItem[] TrItemTable = new TrItem[0];         // índice = TrItemId

        public TrackDB(STFBlock b)
        {
            var nodes = b["TrackNodes"];
            if (nodes != null)
            {
                var list = nodes.All("TrackNode").Select(n => new TrackNode(n)).ToList();
                TrackNodes = new TrackNode[Math.Max(nodes.Values.Length > 0 ? nodes.Int(0) + 1 : 0, list.Count == 0 ? 0 : list.Max(n => (int)n.Index) + 1)];
                foreach (var n in list) TrackNodes[n.Index] = n;
            }
            var items = b["TrItemTable"];
            if (items != null)
            {
                var list = items.Blocks.Select(TrItem.Read).ToList();
                TrItemTable = new TrItem[Math.Max(items.Values.Length > 0 ? items.Int(0) : 0, list.Count == 0 ? 0 : list.Max(t => (int)t.TrItemId) + 1)];
                foreach (var t in list) TrItemTable[t.TrItemId] = t;
            }
        }
    }

    public class TrackNode
    {
        public uint Index;
        public TrVectorNode TrVectorNode;
        public TrJunctionNode TrJunctionNode;
        public bool TrEndNode;
        public UiD UiD;
        public TrPin[] TrPins = new TrPin[0];
        public uint Inpins, Outpins;

        public TrackNode(STFBlock b)
        {
            Index = b.UInt(0);
            if (b["TrVectorNode"] is STFBlock v) TrVectorNode = new TrVectorNode(v);
            if (b["TrJunctionNode"] is STFBlock j) TrJunctionNode = new TrJunctionNode { Idx = j.Int(0), ShapeIndex = j.UInt(1) };
            TrEndNode = b["TrEndNode"] != null;
            if (b["UiD"] is STFBlock u) UiD = new UiD(u);
            if (b["TrPins"] is STFBlock p)
            {
                Inpins = p.UInt(0); Outpins = p.UInt(1);
                TrPins = p.All("TrPin").Select(q => new TrPin { Link = q.Int(0), Direction = q.Int(1) }).ToArray();
            }
        }
    }

    public class TrPin { public int Link, Direction; }
    public class TrJunctionNode { public int Idx; public uint ShapeIndex; }

    /// <summary>UiD ( WorldTileX WorldTileZ WorldId 0 TileX TileZ X Y Z AX AY AZ ).</summary>
    public class UiD
    {
        public int WorldTileX, WorldTileZ, WorldId, TileX, TileZ;
        public float X, Y, Z, AX, AY, AZ;
        public UiD(STFBlock b)
        {
            WorldTileX = b.Int(0); WorldTileZ = b.Int(1); WorldId = b.Int(2);
            TileX = b.Int(4); TileZ = b.Int(5); X = b.Float(6); Y = b.Float(7); Z = b.Float(8);
            AX = b.Float(9); AY = b.Float(10); AZ = b.Float(11);
        }
    }

    public class TrVectorNode
    {
        public TrVectorSection[] TrVectorSections = new TrVectorSection[0];
        public int[] TrItemRefs = new int[0];
        public int NoItemRefs => TrItemRefs.Length;

        public TrVectorNode(STFBlock b)
        {
            if (b["TrVectorSections"] is STFBlock s)
            {   // número de secciones y luego 16 valores por sección
                var v = s.Values; int n = s.Int(0);
                if (v.Length < 1 + 16 * n) throw new STFException("", s.Line, "TrVectorSections: faltan valores");
                TrVectorSections = Enumerable.Range(0, n).Select(i => new TrVectorSection(s, 1 + 16 * i)).ToArray();
            }
            var refs = (b["TrItemRefs"] ?? b).All("TrItemRef").Select(r => r.Int(0)).ToArray();
            TrItemRefs = refs;
        }
    }

    public class TrVectorSection
    {
        public uint SectionIndex, ShapeIndex, WorldFileUiD;
        public int WFNameX, WFNameZ, Flag1, Flag2, TileX, TileZ;
        public float X, Y, Z, AX, AY, AZ;
        internal TrVectorSection(STFBlock s, int o)
        {
            SectionIndex = s.UInt(o); ShapeIndex = s.UInt(o + 1); WFNameX = s.Int(o + 2); WFNameZ = s.Int(o + 3);
            WorldFileUiD = s.UInt(o + 4); Flag1 = s.Int(o + 5); Flag2 = s.Int(o + 6);
            TileX = s.Int(o + 8); TileZ = s.Int(o + 9);
            X = s.Float(o + 10); Y = s.Float(o + 11); Z = s.Float(o + 12); AX = s.Float(o + 13); AY = s.Float(o + 14); AZ = s.Float(o + 15);
        }
    }

    /// <summary>An item of the TrItemTable: its id, distance along its node and world position.</summary>
    public class TrItem
    {
        public uint TrItemId;
        public string ItemName;
        public float SData1;          // distancia desde el comienzo del nodo vector
        public uint SData2;
        public int TileX, TileZ;
        public float X, Y, Z;
        public bool HasPData; public int TilePX, TilePZ; public float PX, PZ;   // TrItemPData

        internal static TrItem Read(STFBlock b)
        {
            TrItem t;
            switch (b.Name.ToLowerInvariant())
            {
                case "signalitem":
                    var st = b["TrSignalType"];
                    t = new SignalItem { Flags = st?.Hex(0) ?? 0, Direction = st?.UInt(1) ?? 0, SigData1 = st?.Float(2) ?? 0, SignalType = st?.Str(3) };
                    break;
                case "platformitem":
                    var pd = b["PlatformTrItemData"];
                    t = new PlatformItem { Station = b.Value("Station"), Flags1 = pd?.Hex(0) ?? 0, LinkedPlatformItemId = pd?.UInt(1) ?? 0 };
                    t.ItemName = b.Value("PlatformName");
                    break;
                case "sidingitem":
                    var sd = b["SidingTrItemData"];
                    t = new SidingItem { Flags1 = sd?.Hex(0) ?? 0, LinkedSidingId = sd?.UInt(1) ?? 0 };
                    t.ItemName = b.Value("SidingName");
                    break;
                case "speedpostitem": t = new SpeedPostItem(b["SpeedpostTrItemData"]); break;
                case "levelcritem": t = new LevelCrItem(); break;
                // Every other item kind (crossover, sound region, pickup, hazard and the rest)
                // becomes a plain TrItem here, keeping only the common data, whereas Open Rails
                // reads each into its own class.
                default: t = new TrItem(); break;
            }
            t.TrItemId = (b["TrItemId"] ?? throw new STFException("", b.Line, b.Name + " sin TrItemId")).UInt(0);
            if (b["TrItemSData"] is STFBlock s) { t.SData1 = s.Float(0); t.SData2 = s.Values.Length > 1 ? s.Hex(1) : 0; }
            if (b["TrItemRData"] is STFBlock r) { t.X = r.Float(0); t.Y = r.Float(1); t.Z = r.Float(2); t.TileX = r.Int(3); t.TileZ = r.Int(4); }
            if (b["TrItemPData"] is STFBlock p) { t.HasPData = true; t.PX = p.Float(0); t.PZ = p.Float(1); t.TilePX = p.Int(2); t.TilePZ = p.Int(3); }
            return t;
        }
    }

    /// <summary>TrSignalType ( flags direction sigdata type ): Direction 0 mira en el sentido del nodo.</summary>
    public class SignalItem : TrItem { public uint Flags, Direction; public float SigData1; public string SignalType; }
    public class PlatformItem : TrItem { public string Station; public uint Flags1, LinkedPlatformItemId; }
    public class SidingItem : TrItem { public uint Flags1, LinkedSidingId; }
    public class LevelCrItem : TrItem { }

    /// <summary>SpeedpostTrItemData ( flags [valor] [número] ángulo ): bit 0 aviso, bit 1 límite, ninguno
    /// de los dos hito kilométrico; bit 4 lleva número; bit 8 en millas por hora.</summary>
    public class SpeedPostItem : TrItem
    {
        public uint Flags;
        public bool IsWarning, IsLimit, IsMilePost, IsMPH;
        public float SpeedInd, Angle;
        public int DisplayNumber;
        internal SpeedPostItem(STFBlock d)
        {
            if (d == null) return;
            Flags = d.Hex(0);
            IsWarning = (Flags & 1) != 0; IsLimit = (Flags & 2) != 0; IsMilePost = !IsWarning && !IsLimit; IsMPH = (Flags & 0x100) != 0;
            var v = d.Values;
            if (v.Length > 2) SpeedInd = d.Float(1);
            if ((Flags & 0x10) != 0 && v.Length > 3) DisplayNumber = d.Int(2);
            Angle = d.Float(v.Length - 1);
        }
    }
}
