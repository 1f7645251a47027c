/*
 * Builds a read-only metric layer over a RouteGraph: switch geometry indexed by junction order and
 * by tile/id key, scissor crossings grouped from four switches, signal posts with their heads, and
 * level crossings. Build is the only entry point and runs switches, then scissors, then signals; a
 * failure in scissors or signals empties only that step's lists. Signal classes and light looks
 * come from sigcfg.dat, read by reflection through Prop. Post positions arrive through a
 * level-crossing callback and are merged by ApplyPosts under a lock on the instance once both
 * posts and signals exist, so whichever arrives second triggers the merge.
 */
using System.Linq;
using System.Reflection;

namespace SelectOR;

/// <summary>
/// Geometría métrica (espacio del grafo) de la ruta: agujas, tijeras, señales y pasos a nivel.
/// Sólo lectura: no toca el simulador.
/// </summary>
public sealed class RoomMapGeo
{
    /// <summary>
    /// Replaced wholesale in Build by SwitchGeometry(30d) rather than filled, which is why it is
    /// not readonly.
    /// </summary>
    public List<RouteGraph.SwitchGeo> Switches = new();
    /// <summary>
    /// Keyed by tile X, tile Z and Id; hidden switches are left out, and when several switches
    /// share a key the one with the lowest Node wins.
    /// </summary>
    public readonly Dictionary<(int Tx, int Tz, int Id), RouteGraph.SwitchGeo> ById = new();
    public readonly List<Head> Heads = new();
    public readonly List<Sig> Signals = new();            // una por poste con cabezas NORMAL
    /// <summary>
    /// A node repeated in JunctionOrder keeps the last index written.
    /// </summary>
    public readonly Dictionary<int, int> OrderOf = new();  // nodo de aguja → orden
    public readonly List<Scissor> ScissorList = new();
    public readonly HashSet<int> ScissorNodes = new();
    /// <summary>
    /// True only when the Open Rails signal map produced heads; heads taken from the .tdb leave it
    /// false.
    /// </summary>
    public bool CanControl;                                // false → mandar a mano
    public RouteGraph Graph;
    public string SignalNote;
    public List<PasosNivel.Cr> LevelCrossings = new();
    /// <summary>
    /// Written by the level-crossing callback and read only inside lock(geo) in ApplyPosts.
    /// </summary>
    internal Dictionary<int, (double Lat, double Lon)> _posts;
    /// <summary>
    /// Set under the same lock once Signals is complete, so ApplyPosts can tell whether signals are
    /// ready for the posts.
    /// </summary>
    internal bool _sigsBuilt;

    /// <summary>
    /// Item indexes the .tdb TrItemTable; Obj stays -1 for heads taken from the .tdb; Normal is
    /// true for every head when no sigcfg types could be read.
    /// </summary>
    public sealed class Head { public int Item; public bool Normal; public int Obj = -1; public HeadLook Look; }
    public sealed class HeadLook
    {
        public string Type;
        public System.Drawing.Color[] Col = Array.Empty<System.Drawing.Color>();   // color ya filtrado
        public float[] X = Array.Empty<float>(), Y = Array.Empty<float>();         // coords crudas del cfg
        /// <summary>
        /// Each pair holds a light index already checked against the length of Col/X/Y and a
        /// flashing flag; state indices with no drawn lights hold empty arrays.
        /// </summary>
        public (int Light, bool Flash)[][] States = Array.Empty<(int, bool)[]>();  // índice de estado → luces encendidas
        public string[] Names = Array.Empty<string>();                             // nombre del estado
        public bool Pap;          // PPREANUNCIO → cuenta como anuncio (rombo)
        /// <summary>
        /// For a type named "pap60" this is 60; it stays 0 when no digits follow "pap".
        /// </summary>
        public int PapSpeed;      // o el sufijo numérico de papNN (anuncio de límite)
    }
    public sealed class Sig
    {
        public int Obj = -1;             // SignalObject: clave del poste
        public double Lat, Lon, Hdg;
        /// <summary>
        /// Edge stays -1, Off 0 and Hdg NaN when the post could not be projected onto its vector
        /// node's edge within 40.
        /// </summary>
        public int Edge = -1;            // arista sobre la que se proyectó el poste
        public double Off = 0;
        public int[] Heads;              // índices de las cabezas de este poste
        internal double Wx, Wz;          // posición en el mundo (.tdb)
        public int[] Paps = Array.Empty<int>(); // cabezas de anunciado de este poste
        /// <summary>
        /// Dir and Node are compared when attaching announcement heads to the nearest post.
        /// </summary>
        internal int Dir;
        internal int Node = -1;
        /// <summary>
        /// NaN means not filled yet; ApplyPosts fills it once and skips it afterwards.
        /// </summary>
        public double PostLat = double.NaN, PostLon = double.NaN;  // del primer poste conocido entre sus cabezas
    }
    public sealed class Scissor
    {
        // [0]/[1] unidos por la vía; [2]/[3] el otro lado;
        // diagonales: [0] con [3], [1] con [2]
        public RouteGraph.SwitchGeo[] S = new RouteGraph.SwitchGeo[4];
        // k del ramal vía en cada nodo (o -1 si no es aguja)
        public int[] StraightK = new int[4];
        // enlace interior por cada par: 0=(S0,S1), 1=(S2,S3), 2=(S0,S3), 3=(S2,S1)
        public int[] Edges = { -1, -1, -1, -1 };
    }

    /// <summary>
    /// A null graph returns an empty instance with Graph null and CanControl false.
    /// </summary>
    public static RoomMapGeo Build(RouteGraph g, string routeDir)
    {
        var geo = new RoomMapGeo();
        if (g == null) return geo;
        geo.Switches = g.SwitchGeometry(30d);
        geo.Graph = g;

        // Orden de las agujas.
        for (int i = 0; i < g.JunctionOrder.Length; i++)
            geo.OrderOf[g.JunctionOrder[i]] = i;
        // Por clave: gana la de menor nodo.
        foreach (var sw in geo.Switches.OrderBy(s => s.Node))
            if (!sw.Hidden) geo.ById.TryAdd((sw.Tx, sw.Tz, sw.Id), sw);

        // Tijeras (scissors).
        try { BuildScissors(geo, g); }
        catch { geo.ScissorList.Clear(); geo.ScissorNodes.Clear(); }

        // The error message goes to SignalNote and heads and signals are cleared, but
        // LevelCrossings assigned earlier inside BuildSignals is kept.
        try { BuildSignals(geo, g, routeDir); }
        catch (Exception ex) { geo.SignalNote = ex.Message; geo.Heads.Clear(); geo.Signals.Clear(); }
        return geo;
    }

    /// <summary>
    /// Agrupa de a cuatro las agujas unidas por diagonales o paralelas en una tijera.
    /// </summary>
    private static void BuildScissors(RoomMapGeo geo, RouteGraph g)
    {
        // Straight maps each scissor node to its straight edge; Diagonals and Parallels are sets
        // of edge indices.
        var info = Schematic.Scissors(g);
        // Only the first switch per node is kept for lookup.
        var byNode = geo.Switches.GroupBy(s => s.Node).ToDictionary(q => q.Key, q => q.First());
        var seen = new HashSet<int>();

        // Breadth-first search from each unseen straight node across diagonal and parallel edges
        // to other straight nodes; only a group of exactly four nodes, all with switch geometry,
        // becomes a Scissor.
        foreach (var start in info.Straight.Keys)
        {
            if (seen.Contains(start)) continue;
            // Agrupar los nodos de ambos scissors bajo un solo scissor.
            var members = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(start); seen.Add(start);
            while (queue.Count > 0)
            {
                int n = queue.Dequeue(); members.Add(n);
                foreach (int e in g.EdgesAt(n))
                {
                    if (!info.Diagonals.Contains(e) && !info.Parallels.Contains(e)) continue;
                    int far = g.Edges[e].A == n ? g.Edges[e].B : g.Edges[e].A;
                    // seen.Add both marks and tests, so each node is queued once and joins only
                    // one group.
                    if (far >= 0 && info.Straight.ContainsKey(far) && seen.Add(far)) queue.Enqueue(far);
                }
            }
            if (members.Count != 4 || members.Any(n => !byNode.ContainsKey(n))) continue;

            int a0 = members[0];
            // a1 is the far end of a0's straight edge, making (a0, a1) one through track.
            int a1 = g.Edges[info.Straight[a0]].A == a0 ? g.Edges[info.Straight[a0]].B : g.Edges[info.Straight[a0]].A;
            var rest = members.Where(n => n != a0 && n != a1).ToList();
            // If a1 is not among the four members, rest has three entries and the group is
            // dropped.
            if (rest.Count != 2) continue;
            // Cruce: la diagonal de a0 llega a uno de los restantes.
            int b1 = g.EdgesAt(a0).Where(info.Diagonals.Contains)
                .Select(e => g.Edges[e].A == a0 ? g.Edges[e].B : g.Edges[e].A)
                .FirstOrDefault(rest.Contains, -1);
            // b1 is the member a0 reaches by a diagonal and b0 is the last one, so the diagonals
            // are a0–b1 and b0–a1, matching the Scissor layout where [0] pairs with [3] and [1]
            // with [2].
            if (b1 < 0) continue;
            int b0 = rest.First(m => m != b1);

            var sc = new Scissor();
            int[] ordered = { a0, a1, b0, b1 };
            for (int q = 0; q < 4; q++)
            {
                sc.S[q] = byNode[ordered[q]];
                var from = g.JunctionOf(ordered[q], out _, out _, out _, out var exits);
                // -1 when the node is not a junction or its straight edge is not among the exits.
                sc.StraightK[q] = from ? Array.IndexOf(exits, info.Straight[ordered[q]]) : -1;
                geo.ScissorNodes.Add(ordered[q]);
            }
            // Un enlace por cada par de nodos.
            sc.Edges = new[]
            {
                EdgeBetween(g, a0, a1), EdgeBetween(g, b0, b1),
                EdgeBetween(g, a0, b1), EdgeBetween(g, b0, a1),
            };
            geo.ScissorList.Add(sc);
        }
    }

    /// <summary>Cabeza de la señal en el estado de señales (2 bytes por cabeza): la primera NORMAL de su poste.</summary>
    public int SignalEntryOf(Sig s)
    {
        // Returns an index into Heads: 0 for a null or headless signal, otherwise the first
        // in-range NORMAL head, else the post's first head.
        if (s?.Heads == null || s.Heads.Length == 0) return 0;
        foreach (int h in s.Heads) if (h >= 0 && h < Heads.Count && Heads[h].Normal) return h;
        return s.Heads[0];
    }

    /// <summary>
    /// Returns the first edge at a that joins a and b in either direction, or -1 when there is
    /// none.
    /// </summary>
    static int EdgeBetween(RouteGraph g, int a, int b)
    {
        foreach (int e in g.EdgesAt(a))
        {
            var ed = g.Edges[e];
            if (ed.A == a && ed.B == b || ed.B == a && ed.A == b) return e;
        }
        return -1;
    }

    /// <summary>
    /// Called both from the posts callback and at the end of BuildSignals; the lock keeps the two
    /// calls from interleaving, and it does nothing until posts and signals are both present.
    /// </summary>
    static void ApplyPosts(RoomMapGeo geo)
    {
        lock (geo)
        {
            var posts = geo._posts;
            if (posts == null || !geo._sigsBuilt) return;
            foreach (var sg in geo.Signals)
            {
                if (!double.IsNaN(sg.PostLat) || sg.Heads == null) continue;
                // The first head whose Item has a post entry that converts to lat/lon sets the
                // position; the remaining heads are not checked.
                foreach (int hi in sg.Heads)
                    if (hi >= 0 && hi < geo.Heads.Count
                        && posts.TryGetValue(geo.Heads[hi].Item, out var la)
                        && OrGeo.TryLatLon(la.Lat, la.Lon, out double plat, out double plon))
                    { sg.PostLon = plon; sg.PostLat = plat; break; }
            }
        }
    }

    private static void BuildSignals(RoomMapGeo geo, RouteGraph g, string routeDir)
    {
        // Uses the first .tdb that Directory.GetFiles returns.
        var tdbPath = Directory.GetFiles(routeDir, "*.tdb").FirstOrDefault();
        if (tdbPath == null) { geo.SignalNote = "sin .tdb"; return; }
        var tdb = new Orts.Formats.Msts.TrackDatabaseFile(tdbPath);

        // Pasos a nivel — independiente de señales: si éstas fallan, los pasos siguen.
        // Las posiciones de los postes llegan después por la devolución de llamada.
        try { geo.LevelCrossings = PasosNivel.Load(g, routeDir, tdb, posts => { geo._posts = posts; ApplyPosts(geo); }); } catch { }
        var secDat = TrackGeometry.Sections(routeDir);
        var trItems = tdb.TrackDB.TrItemTable;
        var nodes = tdb.TrackDB.TrackNodes;
        // Returning here leaves Heads empty and does not set _sigsBuilt; level crossings already
        // loaded stay.
        if (trItems == null || nodes == null) return;

        // alámbrico: TrItem → (nodo, índice en lista)
        var wireOf = new Dictionary<int, (int Node, int Idx)>();
        // Starts at 1 and skips end nodes; for a signal item listed more than once, the first
        // vector node and its position in that node's item list are kept.
        for (int n = 1; n < nodes.Length; n++)
        {
            var refs = nodes[n]?.TrVectorNode?.TrItemRefs;
            if (refs == null || nodes[n].TrEndNode) continue;
            for (int k = 0; k < refs.Length; k++)
                if (refs[k] >= 0 && refs[k] < trItems.Length && trItems[refs[k]] is Orts.Formats.Msts.SignalItem && !wireOf.ContainsKey(refs[k]))
                    wireOf[refs[k]] = (n, k);
        }

        // The folder of the assembly holding TrackDatabaseFile is passed to OrSignalMap.Build.
        string exeDir = Path.GetDirectoryName(typeof(Orts.Formats.Msts.TrackDatabaseFile).Assembly.Location);
        OrSignalMap.Result map;
        string mapNote;
        if (secDat != null)
            (map, mapNote) = OrSignalMap.Build(exeDir, routeDir, tdbPath, tdb, secDat);
        else { map = null; mapNote = "sin tsection.dat"; }

        // Cabezas del mapa de OR; si no hay, las del .tdb sin control.
        if (map != null && map.Heads.Count > 0)
        {
            geo.CanControl = true;
            foreach (var (item, obj) in map.Heads) geo.Heads.Add(new Head { Item = item, Obj = obj });
        }
        else
        {
            geo.SignalNote = mapNote ?? "sin señales";
            // Sort key is item times 100000 plus list position; item 12 at position 3 gives
            // 1200003, so heads end up in item order.
            foreach (var kv in wireOf.OrderBy(kv => kv.Key * 100000L + kv.Value.Idx))
                geo.Heads.Add(new Head { Item = kv.Key });
        }

        // Tipos del sigcfg: NORMAL vs anuncio + aspecto de cada estado.
        (Dictionary<string, string> types, Dictionary<string, HeadLook> looks) = LoadSignalTypes(routeDir);
        foreach (var h in geo.Heads)
        {
            string type = (trItems[h.Item] as Orts.Formats.Msts.SignalItem)?.SignalType;
            // The class comparison is case-sensitive against "NORMAL", while the type lookup
            // itself ignores case.
            h.Normal = types == null || (type != null && types.TryGetValue(type, out var cls) && cls == "NORMAL");
            if (type != null && looks != null && looks.TryGetValue(type, out var look)) h.Look = look;
        }

        var edgeOf = new Dictionary<int, int>();
        // Maps a vector node to its graph edge; if two edges share a Vec, the later one wins.
        for (int e = 0; e < g.Edges.Length; e++) edgeOf[g.Edges[e].Vec] = e;

        var poleKeys = new Dictionary<string, List<int>>();
        for (int i = 0; i < geo.Heads.Count; i++)
        {
            var h = geo.Heads[i];
            var sig = (Orts.Formats.Msts.SignalItem)trItems[h.Item];
            // Heads group by Open Rails object when known, otherwise by rounded world position and
            // direction; world X is tile*2048 + local, so TileX 3 and X 100.4 give 6244.4, rounded
            // to 6244.
            string key = h.Obj >= 0 ? "o" + h.Obj : $"p{Math.Round(sig.TileX*2048.0 + sig.X)}_{Math.Round(sig.TileZ*2048.0 + sig.Z)}_{sig.Direction}";
            if (!poleKeys.TryGetValue(key, out var lst)) poleKeys[key] = lst = new List<int>();
            lst.Add(i);
        }
        foreach (var gr in poleKeys.Values)
        {
            // Posts with no NORMAL head produce no Sig; the first head of the group stands for the
            // post.
            if (!gr.Any(k => geo.Heads[k].Normal)) continue;
            var rep = geo.Heads[gr[0]];
            var sig = (Orts.Formats.Msts.SignalItem)trItems[rep.Item];
            if (!OrGeo.TryLatLon(sig.TileX * 2048.0 + sig.X, sig.TileZ * 2048.0 + sig.Z, out double lat, out double lon)) continue;
            double hdg = double.NaN; int e = -1; double off = 0;
            // Projects the post onto its own vector node's edge within 40; the heading uses points
            // 3 before and after, clamped to the edge ends.
            if (wireOf.TryGetValue(rep.Item, out var wire) && edgeOf.TryGetValue(wire.Node, out int we)
                && g.NearestOn(new[] { we }, lat, lon, 40, out _, out double t))
            {
                var (ax, az) = g.PointAt(we, Math.Max(0, t - 3));
                var (bx, bz) = g.PointAt(we, Math.Min(g.Edges[we].Len, t + 3));
                hdg = Math.Atan2(bz - az, bx - ax);
                if (sig.Direction != 0) hdg += Math.PI;   // OR: Direction != 0 ⇒ invierte
                // proyectar al punto métrico exacto sobre la polilínea
                var (wx2, wz2) = g.PointAt(we, t);
                var (slat, slon) = g.Unproj(wx2, wz2);
                lat = slat; lon = slon; e = we; off = t;
            }
            // Node falls back to -1 when the representative head has no vector node.
            geo.Signals.Add(new Sig { Obj = rep.Obj, Lat = lat, Lon = lon, Hdg = hdg, Heads = gr.ToArray(), Edge = e, Off = off, Wx = sig.TileX*2048.0+sig.X, Wz = sig.TileZ*2048.0+sig.Z, Node = wireOf.TryGetValue(rep.Item, out var w)?w.Node:-1, Dir = (int)sig.Direction });
        }

        // Cabezas de anunciado (PAP): se unen al NORMAL de su mástil, no son señal propia.
        for (int hi = 0; hi < geo.Heads.Count; hi++)
        {
            var h = geo.Heads[hi];
            if (h.Look == null || !h.Look.Pap) continue;
            var sig = trItems[h.Item] as Orts.Formats.Msts.SignalItem;
            if (sig == null) continue;
            double X = sig.TileX * 2048.0 + sig.X, Z = sig.TileZ * 2048.0 + sig.Z;
            int hNode = wireOf.TryGetValue(h.Item, out var hw) ? hw.Node : -1;
            // Picks the nearest post with the same direction within 25; a post on another vector
            // node must be within 12 and is penalised by 10, so a same-node post at 8 beats
            // another-node post at 5, which scores 15.
            Sig best = null; double bd = double.MaxValue;
            foreach (var sg in geo.Signals)
            {
                if (sg.Dir != (int)sig.Direction) continue;
                double d = Math.Sqrt((sg.Wx - X) * (sg.Wx - X) + (sg.Wz - Z) * (sg.Wz - Z));
                if (d > 25) continue;
                if (sg.Node != hNode && d > 12) continue;
                if (sg.Node != hNode) d += 10;
                if (d < bd) { bd = d; best = sg; }
            }
            // The announcement head stays in Heads and is only referenced by index from the chosen
            // post.
            if (best != null) best.Paps = best.Paps.Append(hi).ToArray();
        }
        // Marking signals built before calling ApplyPosts applies any posts that arrived earlier
        // through the callback.
        lock (geo) geo._sigsBuilt = true;
        ApplyPosts(geo);
    }

    /// <summary>
    /// Prefers the OpenRails copy of sigcfg.dat and passes that choice to the two-argument
    /// constructor; it returns (null, null) when no file exists or reading fails.
    /// </summary>
    private static (Dictionary<string, string>, Dictionary<string, HeadLook>) LoadSignalTypes(string routeDir)
    {
        // Carga el sigcfg.dat por reflexión; prioriza la copia de la carpeta OpenRails.
        try
        {
            string path = Path.Combine(routeDir, "OpenRails", "sigcfg.dat");
            bool isOR = File.Exists(path);
            if (!isOR) path = Path.Combine(routeDir, "sigcfg.dat");
            if (!File.Exists(path)) return (null, null);
            var cfgType = typeof(Orts.Formats.Msts.SignalConfigurationFile);
            // If the two-argument constructor is missing, it falls back to a constructor taking
            // only the path.
            var ctor = cfgType.GetConstructor(new[] { typeof(string), typeof(bool) })
                      ?.Invoke(new object[] { path, isOR })
                     ?? Activator.CreateInstance(cfgType, path);
            var cfg = ctor;
            // Sólo FUNCIÓN, para detectar anunciado por nombre.
            var types = Prop(cfg, "SignalTypes") as System.Collections.IDictionary;
            if (types == null) return (null, null);
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.DictionaryEntry e in types)
            {
                // Uses Function or else FnType, and records MstsFunction when present, otherwise
                // the function itself, as text, or "" when none.
                object t = Prop(e.Value, "Function") ?? Prop(e.Value, "FnType");
                // MstsFunction si existe; si no, la función tal cual
                dict[e.Key.ToString()] = (Prop(t, "MstsFunction") ?? t)?.ToString() ?? "";
            }
            Dictionary<string, HeadLook> looks = null;
            // A failure while building looks leaves them null but keeps the type classes.
            try { looks = LoadLooks(cfg, types); } catch { }
            return (dict, looks);
        }
        catch { return (null, null); }
    }

    private static Dictionary<string, HeadLook> LoadLooks(object cfg, System.Collections.IDictionary types)
    {
        var colors = new Dictionary<string, System.Drawing.Color>(StringComparer.OrdinalIgnoreCase);
        // Colours are keyed by light name from each entry's r, g and b; entries that fail to
        // convert are skipped.
        if (Prop(cfg, "LightsTable") is System.Collections.IDictionary lt)
            foreach (System.Collections.DictionaryEntry e in lt)
            {
                try { colors[e.Key.ToString()] = System.Drawing.Color.FromArgb(Convert.ToInt32(Prop(e.Value, "r")), Convert.ToInt32(Prop(e.Value, "g")), Convert.ToInt32(Prop(e.Value, "b"))); }
                catch { }
            }
        var looks = new Dictionary<string, HeadLook>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry e in types)
        {
            try
            {
                string name = e.Key.ToString();
                object st = e.Value;
                var look = new HeadLook { Type = name };
                var lights = Prop(st, "Lights") as System.Collections.IList ?? new List<object>();
                // Lights whose name has no colour entry are drawn gray (200, 200, 200).
                look.Col = lights.Cast<object>().Select(l => colors.TryGetValue(Prop(l, "Name")?.ToString() ?? "", out var c) ? c : System.Drawing.Color.FromArgb(200, 200, 200)).ToArray();
                look.X = lights.Cast<object>().Select(l => Convert.ToSingle(Prop(l, "X") ?? 0f)).ToArray();
                look.Y = lights.Cast<object>().Select(l => Convert.ToSingle(Prop(l, "Y") ?? 0f)).ToArray();
                if (Prop(st, "DrawStates") is System.Collections.IDictionary states)
                {
                    int maxIdx = 0;
                    // The array size is the highest Index plus one: indices 0, 1 and 3 give four
                    // slots, with slot 2 filled with empty lights below.
                    foreach (System.Collections.DictionaryEntry ds in states) maxIdx = Math.Max(maxIdx, Convert.ToInt32(Prop(ds.Value, "Index")) + 1);
                    look.States = new (int, bool)[maxIdx][];
                    look.Names = new string[maxIdx];
                    foreach (System.Collections.DictionaryEntry ds in states)
                    {
                        int idx = Convert.ToInt32(Prop(ds.Value, "Index"));
                        // Negative indices are skipped, and drawn lights outside the light list
                        // are dropped by the Where.
                        if (idx < 0) continue;
                        look.Names[idx] = (Prop(ds.Value, "Name") ?? ds.Key)?.ToString() ?? "";
                        look.States[idx] = ((Prop(ds.Value, "DrawLights") as System.Collections.IList)?.Cast<object>() ?? Enumerable.Empty<object>())
                            .Select(x => (LightIndex: Convert.ToInt32(Prop(x, "LightIndex")), Flash: Prop(x, "Flashing") is bool f && f))
                            .Where(x => x.LightIndex >= 0 && x.LightIndex < lights.Count).ToArray();
                    }
                    // índices sin estado dibujado → todo apagado
                    for (int i = 0; i < maxIdx; i++) if (look.States[i] == null) look.States[i] = Array.Empty<(int, bool)>();
                }
                string fn = (Prop(Prop(st, "Function") ?? Prop(st, "FnType"), "Name")?.ToString()) ?? "";
                var pm = System.Text.RegularExpressions.Regex.Match(name, @"^pap(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                look.Pap = fn.Equals("PPREANUNCIO", StringComparison.OrdinalIgnoreCase) || name.StartsWith("pap", StringComparison.OrdinalIgnoreCase);
                // Digits too long for int make int.Parse throw, and the catch below then drops
                // this type's look.
                if (pm.Success) look.PapSpeed = int.Parse(pm.Groups[1].Value);
                looks[name] = look;
            }
            catch { }
        }
        return looks;
    }

    /// <summary>
    /// Reads an instance property, public or not, then falls back to a field of the same name when
    /// the property is missing or returns null; a null object yields null.
    /// </summary>
    private static object Prop(object o, string n)
    {
        if (o == null) return null;
        var t = o.GetType();
        var p = t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        var v = p?.GetValue(o);
        if (v == null) { var f = t.GetField(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic); if (f == null) return null; v = f.GetValue(o); }
        return v;
    }
}
