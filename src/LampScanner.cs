using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Orts.Formats.Msts;

namespace SelectOR
{
    /// <summary>
    /// Builds the route's LAMPS RECORD for the lamp-post shapes: finds the objects that are
    /// lamp posts (by the file name) and says, for each one, where the light comes out, and
    /// its strength and colour.
    /// The method: for each shape, read its .s with ORTS's own reader, keep the parts whose
    /// name or texture says they glow, and put the light where they are; a shape with nothing
    /// glowing gets one light inside it if it is small, or at the heads of its pole if it is
    /// tall and thin. Lights that, in most of the shape's placements, stand over a track are
    /// thrown out.
    /// </summary>
    public static class LampScanner
    {
        /// <summary>
        /// Recognises a lamp-post shape by its file name. It has to sound like a lamp AND not
        /// be a signal, a board or transformer, or a light rail vehicle.
        /// </summary>
        static readonly Regex LampName = new Regex(
            @"farol|lamp|l[aá]mpara|luminari|alumbrado|foco|proyector|reflector|light|licht|leuchte|laterne|lantern|kandelaber|lampa|lampy|svetl|swiatl|flood|piezaluz",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        static readonly Regex NotLamp = new Regex(
            @"se[nñ]al|signal|semaf|sig_|lightrail|light_rail|lighthouse|highlight|lightning|lightweight|flight|faro_?tren|headlight|tail_?light|"
          + @"lightbox|light_?box|panel|pulse|flash|destell|lampister|posteca|torre\d|caseta|subestaci|transfo|hilos|cono_luz|off\.s$|_off|apagad",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>What makes a model's part be a glowing one, by its name.</summary>
        static readonly Regex Glow = new Regex(
            @"night|noche|glow|bombilla|bulb|fluoresc|neon|luz|light|lumin|lente|lens|cristal|glass|lamp|emis|halo",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Warm and cold lamps, by name, for the colour.</summary>
        static readonly Regex Warm = new Regex(
            @"naranja|orange|sodio|sodium|amarill|yellow|vsap|hps",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Cool = new Regex(
            @"fluoresc|neon|led|blanc|white|azul|blue|cool|fri[oa]|tubo",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>A part that is a bulb (a lamp up top), by its name.</summary>
        static readonly Regex Bulb = new Regex(
            @"bombilla|bulb|globo|globe|esfera|sphere",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Bumps whenever the reading changes.
        /// </summary>
        public const string Version = "2";

        /// <summary>
        /// The shapes placed in the route whose file name says they are lamp posts: each
        /// distinct file name with the path it is placed by and how many times it is placed.
        /// </summary>
        public static Dictionary<string, (string File, int Places)> LampShapes(
            string routeDir) => LampShapes(routeDir, null);

        /// <summary>
        /// <see cref="LampShapes(string)"/>, remembering where each shape is, if a bag for it
        /// is given (see <see cref="LampScanner.Scan"/>).
        /// </summary>
        static Dictionary<string, (string File, int Places)> LampShapes(string routeDir,
            Dictionary<string, List<(double X, double Z, Microsoft.Xna.Framework.Quaternion Q)>> places)
        {
            var out_ = new Dictionary<string, (string File, int Places)>(StringComparer.OrdinalIgnoreCase);
            string world = Path.Combine(routeDir, "WORLD");
            if (!Directory.Exists(world)) return out_;
            foreach (string w in Directory.GetFiles(world, "*.w"))
            {
                WorldFile wf;
                try { wf = new WorldFile(w); } catch { continue; }
                foreach (var o in wf.Tr_Worldfile)
                {
                    // Only static objects are taken; the match is on the bare file name, after
                    // turning forward slashes into backslashes.
                    if (!(o is StaticObj) || string.IsNullOrEmpty(o.FileName)) continue;
                    string fn = Path.GetFileName(o.FileName.Replace('/', '\\'));
                    if (!LampName.IsMatch(fn) || NotLamp.IsMatch(fn)) continue;
                    // The first placement's path is kept for the shape; later ones only add to the
                    // count. Names are compared case-blind.
                    out_[fn] = out_.TryGetValue(fn, out var was) ? (was.File, was.Places + 1) : (o.FileName, 1);
                    // Placements of a world file whose name gives no tile are counted but not
                    // recorded, so they never take part in the track test.
                    if (places != null && o.Position != null && TileOf(w, out int tx, out int tz))
                    {
                        if (!places.TryGetValue(fn, out var spots)) places[fn] = spots = new List<(double, double, Microsoft.Xna.Framework.Quaternion)>();
                        // where it stands and which way it looks (a lamp's light is on the side it
                        // points), as XNA's, which is what the track checks work in.
                        var q = o.QDirection == null ? Microsoft.Xna.Framework.Quaternion.Identity
                            : new Microsoft.Xna.Framework.Quaternion(
                                ((TWorldDirection)o.QDirection).A, ((TWorldDirection)o.QDirection).B, ((TWorldDirection)o.QDirection).C, ((TWorldDirection)o.QDirection).D);
                        // World x and z are the tile number times 2048 m plus the position within
                        // the tile.
                        spots.Add((tx * Tile + ((TWorldPosition)o.Position).X,
                            tz * Tile + ((TWorldPosition)o.Position).Z, q));
                    }
                }
            }
            return out_;
        }

        public sealed class Result
        {
            public int Shapes, Lamps, Placed, Skipped;          // shapes refined / lamps / placements covered / not refinable
            public string Text = "";
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Refines the lamp-post shapes and returns their text, in the format of the game's
        /// LAMPS RECORD. Shapes it cannot (no file, no geometry) are counted, not skipped
        /// silently: the report says how many and why.
        /// </summary>
        public static Result Scan(string routeDir, System.Collections.Generic.ISet<string> skip = null)
        {
            var r = new Result();
            var sb = new StringBuilder();
            // Two levels up from the route folder is where GLOBAL\SHAPES is searched when the
            // route has no copy of the shape.
            string root = Path.GetDirectoryName(Path.GetDirectoryName(routeDir.TrimEnd('\\')));
            var places = new Dictionary<string, List<(double, double, Microsoft.Xna.Framework.Quaternion)>>(StringComparer.OrdinalIgnoreCase);
            Tracks tracks = null;
            // Without a track database, or if it fails to load, no lights are dropped for standing
            // over a track.
            try { tracks = Tracks.Load(routeDir); } catch { }
            foreach (var name in LampShapes(routeDir, places).OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The skip set is looked up by the lower-cased name, so callers must give
                // lower-cased names.
                string key = name.Key.ToLowerInvariant();
                if (skip != null && skip.Contains(key)) continue;      // left out by the caller
                string path = Path.Combine(routeDir, "SHAPES", name.Value.File.Replace('/', '\\'));
                if (!File.Exists(path)) path = Path.Combine(root ?? "", "GLOBAL", "SHAPES", name.Value.File.Replace('/', '\\'));
                if (!File.Exists(path)) { r.Skipped++; r.Notes.Add(name.Key + ": no se encuentra el .s"); continue; }
                List<string> lines;
                try
                {
                    lines = Measure(path, key, out string whynot);
                    if (lines.Count == 0) { r.Skipped++; r.Notes.Add(name.Key + ": " + whynot); continue; }
                }
                catch (Exception ex) { r.Skipped++; r.Notes.Add(name.Key + ": " + ex.GetType().Name); continue; }
                if (tracks != null && places.TryGetValue(name.Key, out var spots) && spots.Count > 0)
                {
                    int was = lines.Count;
                    lines = lines.Where(l => !OverTrack(l, spots, tracks)).ToList();
                    if (lines.Count < was) r.Notes.Add($"{name.Key}: {was - lines.Count} de {was} luces fuera (encima de una vía)");
                    // A shape that loses all its lights this way counts as skipped, with the note
                    // above as its reason.
                    if (lines.Count == 0) { r.Skipped++; continue; }        // none of them outside the rails: not a street lamp
                }
                sb.AppendLine($"# {name.Key} ({name.Value.Places} en la ruta)");
                foreach (var l in lines) sb.AppendLine(l);
                r.Shapes++;
                r.Lamps += lines.Count;
                r.Placed += name.Value.Places;
            }
            r.Text = sb.ToString();
            return r;
        }

        const double Tile = 2048;

        /// <summary>The tile out of a world file's name (w-6074+14993.w), or none.</summary>
        static bool TileOf(string w, out int tx, out int tz)
        {
            tx = tz = 0;
            var m = Regex.Match(Path.GetFileName(w), @"^w([+-]\d+)([+-]\d+)\.w$", RegexOptions.IgnoreCase);
            return m.Success && int.TryParse(m.Groups[1].Value, out tx) && int.TryParse(m.Groups[2].Value, out tz);
        }

        /// <summary>
        /// Whether a lamp line's light stands within 1.5 m of a track's centreline in more
        /// than half of the shape's placements. Each placement takes the light's point,
        /// turned the way it is placed and brought to world coordinates (z inverted, as in
        /// the scenery), and compares it with the track centrelines.
        /// </summary>
        static bool OverTrack(string line, List<(double X, double Z, Microsoft.Xna.Framework.Quaternion Q)> places, Tracks t)
        {
            var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Fields 1 and 3 are x and z as written by Measure's format; a line that does not
            // parse is kept, never treated as over a track.
            if (f.Length < 4 || !float.TryParse(f[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float bx)
                || !float.TryParse(f[3], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float bz)) return false;
            int over = 0;
            foreach (var (tx, tz, q) in places)
            {
                // The light's point has its z negated before turning and the quaternion's z
                // flipped, then z is negated again on the way out, so the turn happens in the
                // scenery's left-handed frame while XNA works right-handed. Dropping either
                // negation mirrors lamps across the placement's axis.
                var r = Microsoft.Xna.Framework.Vector3.Transform(new Microsoft.Xna.Framework.Vector3(bx, 0, -bz),
                    new Microsoft.Xna.Framework.Quaternion(q.X, q.Y, -q.Z, q.W));
                if (t.Near(tx + r.X, tz - r.Z) < 1.5) over++;
            }
            // Only when the shape is used over the rails in most of its placements: a lamp
            // that happens to be near a track in some of them stays.
            return over * 2 > places.Count;
        }

        /// <summary>The centrelines of the route's tracks, for telling a lamp over the rails from a streetlamp.</summary>
        sealed class Tracks
        {
            const double G = 50;
            readonly Dictionary<(int, int), List<(double, double, double, double)>> _grid = new Dictionary<(int, int), List<(double, double, double, double)>>();

            /// <summary>The distance (metres) from a point to the nearest track.</summary>
            public double Near(double x, double z)
            {
                double d = 1e9;
                int cx = (int)Math.Floor(x / G), cz = (int)Math.Floor(z / G);
                // Searching the 3x3 squares around the point finds any segment within at least one
                // square (50 m) of it, which is far more than the 1.5 m test needs. With nothing
                // nearby the result stays 1e9, never "near".
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                    if (_grid.TryGetValue((cx + dx, cz + dz), out var l))
                        foreach (var (x1, z1, x2, z2) in l)
                        {
                            double sx = x2 - x1, sz = z2 - z1, len2 = sx * sx + sz * sz;
                            // t is the point's projection clamped to the segment, so the distance
                            // is to the nearest point of the segment, not of its infinite line; a
                            // zero-length segment measures to its first end.
                            double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - x1) * sx + (z - z1) * sz) / len2));
                            double px = x - (x1 + t * sx), pz = z - (z1 + t * sz);
                            d = Math.Min(d, Math.Sqrt(px * px + pz * pz));
                        }
                return d;
            }

            public static Tracks Load(string routeDir)
            {
                string f = Directory.GetFiles(routeDir, "*.tdb").FirstOrDefault();
                if (f == null) return null;
                var t = new Tracks();
                foreach (var node in new TrackDatabaseFile(f).TrackDB.TrackNodes)
                {
                    var vs = node?.TrVectorNode?.TrVectorSections;
                    if (vs == null) continue;
                    for (int i = 0; i + 1 < vs.Length; i++)
                    {
                        double x1 = vs[i].TileX * Tile + vs[i].X, z1 = vs[i].TileZ * Tile + vs[i].Z;
                        double x2 = vs[i + 1].TileX * Tile + vs[i + 1].X, z2 = vs[i + 1].TileZ * Tile + vs[i + 1].Z;
                        // put it in every square it crosses, so a nearby point finds it whatever the square
                        for (int a = (int)Math.Floor(Math.Min(x1, x2) / G); a <= (int)Math.Floor(Math.Max(x1, x2) / G); a++)
                            for (int b = (int)Math.Floor(Math.Min(z1, z2) / G); b <= (int)Math.Floor(Math.Max(z1, z2) / G); b++)
                            {
                                if (!t._grid.TryGetValue((a, b), out var l)) t._grid[(a, b)] = l = new List<(double, double, double, double)>();
                                l.Add((x1, z1, x2, z2));
                            }
                    }
                }
                return t;
            }
        }

        sealed class Part { public string Name; public List<Microsoft.Xna.Framework.Vector3> V = new List<Microsoft.Xna.Framework.Vector3>(); }

        /// <summary>
        /// The lamps of one shape, one line each: position in the object's own space,
        /// candela, kelvin, and whether it is a lamp up top (omni) or one over something
        /// (down). Empty: why goes in <paramref name="why"/>.
        /// </summary>
        public static List<string> Measure(string path, string key, out string why)
        {
            why = null;
            var s = new Orts.Formats.Msts.ShapeFile(path, true).shape;
            // Only the first LOD control and its nearest distance level are read; that level
            // carries the most detail.
            var lod = s.lod_controls[0].distance_levels[0];
            int[] hier = lod.distance_level_header.hierarchy;
            // every part with its own matrix buildup (each sub-object keeps its own transform:
            // a pole can carry its factory model's local axes under a positioning matrix).
            var parts = new List<Part>();
            foreach (var so in lod.sub_objects)
                foreach (var pr in so.primitives)
                {
                    var ps = s.prim_states[pr.prim_state_idx];
                    var vs0 = s.vtx_states[ps.ivtx_state];
                    // A texture index past the texture list gives an empty texture name rather
                    // than throwing; the name is only for matching.
                    string tex = ps.tex_idxs != null && ps.tex_idxs.Length > 0 && ps.tex_idxs[0] < s.textures.Count
                        ? s.images[s.textures[ps.tex_idxs[0]].iImage] : "";
                    string mname = vs0.imatrix >= 0 && vs0.imatrix < s.matrices.Count ? s.matrices[vs0.imatrix].Name : "";
                    var p = new Part { Name = tex + " " + ps.Name + " " + mname };
                    var m = Microsoft.Xna.Framework.Matrix.Identity;
                    // Multiplies the part's matrix by its parents' up the hierarchy, child first,
                    // as XNA's row-vector order needs. It stops at a root (an entry pointing to
                    // itself), at an index out of range, or after 32 steps so a looping hierarchy
                    // cannot hang.
                    for (int i = vs0.imatrix, g = 0; i >= 0 && i < s.matrices.Count && g < 32;)
                    {
                        m = m * M(s.matrices[i]);
                        if (hier == null || i >= hier.Length || hier[i] == i) break;
                        i = hier[i];
                        ++g;
                    }
                    foreach (var v in pr.indexed_trilist.vertex_idxs)
                        foreach (int i in new[] { v.a, v.b, v.c })
                        {
                            var pt = s.points[so.vertices[i].ipoint];
                            p.V.Add(Microsoft.Xna.Framework.Vector3.Transform(new Microsoft.Xna.Framework.Vector3(pt.X, pt.Y, pt.Z), m));
                        }
                    if (p.V.Count > 0) parts.Add(p);
                }
            var all = parts.SelectMany(p => p.V).ToList();
            if (all.Count == 0) { why = "sin geometría"; return new List<string>(); }
            float minY = all.Min(v => v.Y), maxY = all.Max(v => v.Y);
            // kelvin from the parts' and the shape's names (a "sodium" lamp is orange, a "fluorescent" one is white)
            string nm = string.Join(" ", parts.Select(p => p.Name)) + " " + key;
            // Warm names win over cool ones when both match; neither gives 3000 K.
            int kelvin = Warm.IsMatch(nm) ? 2000 : Cool.IsMatch(nm) ? 4500 : 3000;
            // the parts that say they glow pick where the light comes from.
            var lights = new List<(Microsoft.Xna.Framework.Vector3 Pos, bool Omni)>();
            var glowing = parts.Where(p => Glow.IsMatch(p.Name)).ToList();
            foreach (var p in glowing)
            {
                var lo = new Microsoft.Xna.Framework.Vector3(p.V.Min(v => v.X), p.V.Min(v => v.Y), p.V.Min(v => v.Z));
                var hi = new Microsoft.Xna.Framework.Vector3(p.V.Max(v => v.X), p.V.Max(v => v.Y), p.V.Max(v => v.Z));
                var d = hi - lo;
                float span = Math.Max(d.X, Math.Max(d.Y, d.Z));
                // A glow over 1.2 m in two or more directions is skipped, so a 2 m by 1 m panel
                // gives no light while a 2 m tube can.
                int sides = (d.X > 1.2f ? 1 : 0) + (d.Y > 1.2f ? 1 : 0) + (d.Z > 1.2f ? 1 : 0);
                if (sides >= 2) continue;   // large in two or more directions, like the square of an illuminated sign
                bool bulb = Bulb.IsMatch(p.Name);
                // Up to 1.5 m in every direction, the glow is one light at its box centre, omni
                // only when the name says bulb.
                if (span <= 1.5f) { lights.Add(((lo + hi) / 2, bulb)); continue; }
                // a long, low glow: lights spread along its longer side, about one every 6 m
                if (d.Y > 1.5f) continue;
                bool along_x = d.X >= d.Z; float range = along_x ? d.X : d.Z;
                // About one light per 6 m, never fewer than two: a 4 m tube gives 2 lights at 1 m
                // and 3 m from its start, an 18 m one gives 3 at its sixths.
                int n = Math.Max(2, (int)Math.Round(range / 6.0));
                for (int i = 0; i < n; i++)
                {
                    float t = (i + 0.5f) / n;
                    var at = (lo + hi) / 2;
                    if (along_x) at.X = lo.X + t * d.X; else at.Z = lo.Z + t * d.Z;
                    lights.Add((at, false));
                }
            }
            // Dedupe: lamps the same group of parts produced (side-by-side lights, per-face glows)
            lights = Merge(lights, 0.6f);
            // Nothing that glows: a small shape gets one light inside it, a tall one is looked
            // at as a pole with heads.
            if (lights.Count == 0)
            {
                float h = maxY - minY, wx = all.Max(v => v.X) - all.Min(v => v.X), wz = all.Max(v => v.Z) - all.Min(v => v.Z);
                // A small shape is at most 1.6 m in every direction; the 0.05 m floor leaves flat
                // shapes with no height to light.
                if (h <= 1.6f && wx <= 1.6f && wz <= 1.6f && h > 0.05f)
                {
                    // the light at the middle of the shape, at 40% of its height; a globe (by
                    // name, or taller than wide) shines all round.
                    bool globe = Bulb.IsMatch(nm) || h > Math.Max(wx, wz);
                    lights.Add((new Microsoft.Xna.Framework.Vector3(
                        (all.Max(v => v.X) + all.Min(v => v.X)) / 2, minY + h * 0.40f,
                        (all.Max(v => v.Z) + all.Min(v => v.Z)) / 2), globe));
                }
                else
                {
                    // a tall shape has to be a thin pole; anything lower than 2.5 m is not one.
                    if (h < 2.5f)
                    { why = $"no es un poste ({h:F1} m de alto) y no tiene piezas luminosas claras"; return new List<string>(); }
                    var body = parts.Where(p => !Glow.IsMatch(p.Name)).SelectMany(p => p.V).ToList();
                    if (body.Count == 0) body = all;             // only glowing parts: look over everything
                    // where the shape's sides cross bands at 40, 50 and 60% of its height: their width has to be a pole's
                    var ring = new List<Microsoft.Xna.Framework.Vector3>();
                    // When body fell back to every vertex, glowing parts are scanned too, so body
                    // and the band stay over the same parts.
                    foreach (var p in parts.Where(p => !Glow.IsMatch(p.Name) || body == all))
                        for (int i = 0; i + 2 < p.V.Count; i += 3)
                            foreach (float t in new[] { 0.4f, 0.5f, 0.6f })
                            {
                                float yb = minY + t * h;
                                for (int j = 0; j < 3; j++)
                                {
                                    var a = p.V[i + j]; var b = p.V[i + (j + 1) % 3];
                                    // Skips sides wholly above or below the band and flat ones,
                                    // which would divide by nearly zero in the crossing below.
                                    if ((a.Y - yb) * (b.Y - yb) > 0 || Math.Abs(b.Y - a.Y) < 1e-4f) continue;
                                    // where this side crosses the band
                                    ring.Add(Microsoft.Xna.Framework.Vector3.Lerp(a, b, (yb - a.Y) / (b.Y - a.Y)));
                                }
                            }
                    // The pole's width at mid height is the larger of the crossing points' x and z
                    // extents; over 1.5 m it is taken not to be a pole.
                    float pw = ring.Count == 0 ? 0 : Math.Max(ring.Max(v => v.X) - ring.Min(v => v.X), ring.Max(v => v.Z) - ring.Min(v => v.Z));
                    if (ring.Count == 0 || pw > 1.5f)
                    {
                        why = "no es un poste (" + (ring.Count == 0 ? "nada" : pw.ToString("F1") + " m") + " de ancho a media altura) y no tiene piezas luminosas claras";
                        return new List<string>();
                    }
                    var axis = new Microsoft.Xna.Framework.Vector2((float)ring.Average(v => v.X), (float)ring.Average(v => v.Z));
                    // The top of the shape (the last 0.6 m, or 12% of its height if more),
                    // and how far out from the pole's axis it reaches.
                    var farany = body.Where(v => v.Y >= maxY - Math.Max(0.6f, h * 0.12f)).ToList();
                    if (farany.Count == 0) farany = all.Where(v => v.Y >= maxY - Math.Max(0.6f, h * 0.12f)).ToList();
                    float far = farany.Max(v => Microsoft.Xna.Framework.Vector2.Distance(new Microsoft.Xna.Framework.Vector2(v.X, v.Z), axis));
                    // Under 0.8 m out from the axis, the top is a plain pole head and one light
                    // goes on the axis, 0.5 m or 10% of the height below the top, whichever is
                    // less.
                    if (far < 0.8f)
                        lights.Add((new Microsoft.Xna.Framework.Vector3(axis.X, maxY - Math.Min(0.5f, h * 0.1f), axis.Y), false));
                    else
                    {
                        // Where the heads are: the points of the top furthest from the axis,
                        // grouped by the direction they point in from it.
                        var outside = farany.Where(v => Microsoft.Xna.Framework.Vector2.Distance(new Microsoft.Xna.Framework.Vector2(v.X, v.Z), axis) >= far * 0.8f).ToList();
                        var arms = new List<List<Microsoft.Xna.Framework.Vector3>>();
                        foreach (var v in outside)
                        {
                            var d = Microsoft.Xna.Framework.Vector2.Normalize(new Microsoft.Xna.Framework.Vector2(v.X, v.Z) - axis);
                            // A point joins the first arm whose first point lies within about 45
                            // degrees of its direction (cosine above 0.7); arms keep the order
                            // they were found in.
                            var a = arms.FirstOrDefault(gr => Microsoft.Xna.Framework.Vector2.Dot(
                                Microsoft.Xna.Framework.Vector2.Normalize(new Microsoft.Xna.Framework.Vector2(gr[0].X, gr[0].Z) - axis), d) > 0.7f);
                            if (a == null) arms.Add(a = new List<Microsoft.Xna.Framework.Vector3>());
                            a.Add(v);
                        }
                        // Each head's light is 5 cm under its lowest point, at the arm's average x
                        // and z.
                        foreach (var arm in arms.Take(4))     // at most four heads, a light just under each
                            lights.Add((new Microsoft.Xna.Framework.Vector3(arm.Average(v => v.X), arm.Min(v => v.Y) - 0.05f, arm.Average(v => v.Z)), false));
                    }
                }
            }
            if (lights.Count == 0) { why = "no se ve dónde va la luz"; return new List<string>(); }
            // anything with this many distinct glowing parts is not one lamp post
            if (lights.Count > 12) { why = $"demasiadas piezas luminosas ({lights.Count}): no parece una farola"; return new List<string>(); }
            // Numbers are written with the invariant culture so the decimal point is always a dot,
            // which OverTrack's parse also expects.
            inv = System.Globalization.CultureInfo.InvariantCulture;
            return lights.Select(L =>
            {
                float height = L.Pos.Y - minY;
                // the higher the light, the stronger it is
                int cd = height >= 9 ? 15000 : height >= 6 ? 9000 : height >= 3.5f ? 5000 : 3000;
                return string.Format(inv, "{0,-26} {1,6:F2} {2,6:F2} {3,6:F2} {4,6} {5,6}  {6}",
                    key, L.Pos.X, L.Pos.Y, L.Pos.Z, cd, kelvin, L.Omni ? "omni" : "down");
            }).ToList();
        }

        static System.Globalization.CultureInfo inv;

        static Microsoft.Xna.Framework.Matrix M(Orts.Formats.Msts.matrix m)
        {
            return new Microsoft.Xna.Framework.Matrix(m.AX, m.AY, m.AZ, 0, m.BX, m.BY, m.BZ, 0,
                m.CX, m.CY, m.CZ, 0, m.DX, m.DY, m.DZ, 1);
        }

        /// <summary>Lights that come out to be at the same place are one.</summary>
        static List<(Microsoft.Xna.Framework.Vector3 Pos, bool Omni)> Merge(List<(Microsoft.Xna.Framework.Vector3 Pos, bool Omni)> l, float d)
        {
            var out_ = new List<(Microsoft.Xna.Framework.Vector3, bool)>();
            foreach (var x in l)
                if (!out_.Any(y => Microsoft.Xna.Framework.Vector3.Distance(x.Pos, y.Item1) < d)) out_.Add(x);
            return out_;
        }
    }
}
