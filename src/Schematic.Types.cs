using System.Drawing;
using System.Runtime.CompilerServices;

namespace SelectOR;

// esquema: tipos anidados, colecciones de salida y estado privado
public sealed partial class Schematic
{
    /// <summary>Zona de la sala: una estación, o un tramo de línea con sus puntos de anclaje.</summary>
    public sealed class Zone
    {
        public string Name;
        public bool Line;
        /// <summary>
        /// Anchors are read only for line zones.
        /// </summary>
        public List<(double X, double Y)> Anchors;
        /// <summary>
        /// Skip is read only for line zones. A non-null Extra sends the zone through BuildWith.
        /// </summary>
        public HashSet<int> Skip, Extra;
        public Dictionary<int, (double A, double B)> ExtraRange;
        /// <summary>
        /// Also lists further stations that are matched together with Name.
        /// </summary>
        public List<string> Also, Members;
    }

    public sealed class Track
    {
        public int Edge;
        public PointF[] Pts;
        public float LenPx;
        public bool Linear, Flat;
        public (double off, double x)[] Map;   // PK → u, para las vías a plano sobre su fila
        public int RowIdx;
        /// <summary>
        /// Both ends start at -1 with kind 'o'.
        /// </summary>
        public int[] EndNode = { -1, -1 };
        public char[] EndKind = { 'o', 'o' };  // e tope, g grupo, j nudo, x corte, o suelta
        public double V;
    }

    public sealed class Switch
    {
        public int Node, Order = -1, Straight = -1;
        public PointF At;
        public PointF[][] Legs = new PointF[2][];
        public int[] LegEdge = { -1, -1 };
        public bool[] LegFromA = new bool[2];
        public double[] LegLen = new double[2];
    }

    public sealed class SlipGroup { public PointF At; public int[] Nodes, Orders; }

    public sealed class ScissorGroup
    {
        /// <summary>
        /// Straight and At are sized for four entries.
        /// </summary>
        public int[] Nodes, Orders, Straight = new int[4];
        public PointF[] At = new PointF[4];
        public PointF Center;
        /// <summary>
        /// These indices stay at -1 until they are assigned.
        /// </summary>
        public int ParTop = -1, ParBot = -1, DiagDown = -1, DiagUp = -1;
    }

    public sealed class Signal { public RoomMapGeo.Sig Sig; public PointF At, Pos; public int Face; }
    public sealed class LevelX { public PasosNivel.Cr Cr; public PointF At; }
    public sealed class Platform { public RectangleF Bar; public string Label, Station; public bool Above; }
    public sealed class SidingLabel { public int Edge; public double Off; public PointF At; public string Name; }
    public sealed class KmPost { public int Edge; public double Off; public PointF At; public double V; }
    /// <summary>
    /// Edge and Node start at -1.
    /// </summary>
    public sealed class Exit { public PointF At; public int Edge = -1, Node = -1; public string Station; public bool Right; }

    /// <summary>Punto de empalme de una pieza: un corte dentro de una arista ("e{arista}:{lado}") o un nudo ("n{nudo}").</summary>
    public sealed class Port { public string Key; public int Node, Edge = -1, Side; public double D0, Off; public PointF At; }

    public sealed class BandDef { public string Label; public List<string> Stations = new(); public List<int> Edges = new(); }

    public sealed class ScissorsInfo
    {
        public Dictionary<int, int> Straight = new();
        public HashSet<int> Diagonals = new(), Parallels = new();
    }

    /// <summary>Ramal de una banda: su polilínea y dónde arranca sobre el eje (u, v, sentido).</summary>
    sealed class SpineBranch
    {
        public List<(double S, double T)> P;
        public double[] Cum;
        public Dictionary<(int, int), List<int>> Grid;
        public double S0, U0, V0, Sign;
    }

    struct LegContext { public int n, trunk; public (double, double) o; public double dx, dy; }
    struct RoleContext { public int n; }
    struct AngleContext { public int n; }
    struct SplitState { public List<List<(double, double)>> chunks; }
    struct RowGapContext { public Dictionary<int, List<int>> byRow; }
    struct EdgePair { public RouteGraph.Edge EA, EB; }

    sealed class NodeContext
    {
        public LayoutContext owner; public int n;
        /// <summary>
        /// Without a band edge set, membership in owner.T decides.
        /// </summary>
        internal bool EdgeInBand(int e) => owner.schematic._bandEdges?.Contains(e) ?? owner.T.ContainsKey(e);
    }

    sealed class ChainContext
    {
        public LayoutContext owner; public List<int> cb;
        /// <summary>
        /// An empty cb never conflicts.
        /// </summary>
        internal bool Conflicts(int x) => cb.Any(y => owner.Overlaps(x, y));
    }

    /// <summary>
    /// A zone is never reported as linked to itself.
    /// </summary>
    sealed class LinkedZoneContext { public RouteLayout layout; public int i; internal bool IsLinked(int j) => j != i && layout.Linked(i, j); }

    public readonly List<Track> Tracks = new();
    public readonly List<Switch> Switches = new();
    public readonly List<PointF> Slips = new(), Crossings = new(), Buffers = new();
    public readonly List<(PointF at, PointF dir, int edgeOrLink)> Bridges = new();   // tercero < 0: enlace -1-i
    public readonly List<int> SlipNodes = new(), Missing = new();
    public readonly List<SlipGroup> SlipGroups = new();
    public readonly List<ScissorGroup> ScissorGroups = new();
    public readonly HashSet<int> HiddenEdges = new();
    public readonly List<Signal> Signals = new();
    public readonly List<LevelX> LevelXs = new();
    public readonly List<Platform> Platforms = new();
    public readonly List<SidingLabel> SidingLabels = new();
    public readonly List<KmPost> KmPosts = new();
    public readonly List<Exit> Exits = new();
    public readonly List<PointF[]> Links = new();

    Dictionary<int, Track> _byEdge = new();
    /// <summary>
    /// f and t are offsets along the edge. Covers treats f within 0.5 of zero and t within 0.5 of
    /// the edge length as a full drawing.
    /// </summary>
    Dictionary<int, (double f, double t)> _offRange = new();
    readonly Dictionary<int, (double f, float px)[]> _arc = new();
    /// <summary>
    /// PathUV walks these samples in order, so each list must be ascending in off.
    /// </summary>
    Dictionary<int, List<(double off, double u, double v)>> _full = new();
    /// <summary>
    /// Each entry adds gap to every X at or after bu.
    /// </summary>
    List<(double bu, double gap)> _breaks = new();
    List<SpineBranch> _branches = new();
    /// <summary>
    /// Stored as a double, but Flip exposes it as an int.
    /// </summary>
    double _flip = 1;
    (double, double, double, double) _spLast = (double.NaN, double.NaN, double.NaN, double.NaN);
    /// <summary>
    /// ConditionalWeakTable holds each graph as a key without keeping it alive, so a cached table
    /// is dropped when its graph is collected.
    /// </summary>
    static readonly ConditionalWeakTable<RouteGraph, Dictionary<string, Dictionary<int, double>>> _stDist = new();
    /// <summary>
    /// Scissors data is cached per graph in the same way.
    /// </summary>
    static readonly ConditionalWeakTable<RouteGraph, ScissorsInfo> _scissors = new();
}
