// Plain stand-in for ShapeRenderer, the program's 3D renderer of a route's scenery, as far as
// ObjetosSalaForm calls it: a world tile seen from straight above. There is no GPU here: it reads the
// tile's WORLD\w±X±Z.w, takes the nearest-LOD triangles of each placed shape (SHAPES\ or
// ..\..\GLOBAL\SHAPES\), turns and places them, and paints them flat, lowest first, shaded by how
// much each face looks up. No textures, no terrain.
using Orts.Formats.Msts;
using Microsoft.Xna.Framework;
using Color = System.Drawing.Color;

namespace SelectOR
{
    public static class ShapeRenderer
    {
        /// <summary>The tile's faces: corners in tile metres (x east, z north), mean height, brightness 0..1.</summary>
        public sealed class Scene { public List<(PointF[] P, float H, float Lit)> Faces = new List<(PointF[], float, float)>(); }

        public static Scene SatPrepare(string dir, int tx, int tz)
        {
            var sc = new Scene();
            var w = Path.Combine(dir, "WORLD", $"w{tx:+000000;-000000}{tz:+000000;-000000}.w");
            if (!File.Exists(w)) return sc;
            var shapes = new Dictionary<string, List<Vector3[]>>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in new WorldFile(w).Tr_Worldfile)
            {
                if (o.FileName == null || !(o.Position is TWorldPosition p)) continue;
                if (!shapes.TryGetValue(o.FileName, out var tris)) shapes[o.FileName] = tris = Triangles(dir, o.FileName);
                var d = o.QDirection as TWorldDirection;
                var q = d == null ? Quaternion.Identity : new Quaternion(d.A, d.B, -d.C, d.D);   // left-handed scenery frame
                foreach (var t in tris)
                {
                    var v = t.Select(a => { var r = Vector3.Transform(new Vector3(a.X, a.Y, -a.Z), q); return new Vector3(p.X + r.X, p.Y + r.Y, p.Z - r.Z); }).ToArray();
                    Vector3 u = v[1] - v[0], s = v[2] - v[0];
                    double nx = u.Y * s.Z - u.Z * s.Y, ny = u.Z * s.X - u.X * s.Z, nz = u.X * s.Y - u.Y * s.X, n = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    if (n < 1e-9) continue;
                    sc.Faces.Add((v.Select(a => new PointF(a.X, a.Z)).ToArray(), (v[0].Y + v[1].Y + v[2].Y) / 3, (float)(0.45 + 0.55 * Math.Abs(ny) / n)));
                }
            }
            sc.Faces.Sort((a, b) => a.H.CompareTo(b.H));
            return sc;
        }

        /// <summary>The tile from above, north up, px × px; null without a scene.</summary>
        public static Bitmap SatDraw(Scene scene, int px)
        {
            if (scene == null) return null;
            var b = new Bitmap(px, px);
            using var g = Graphics.FromImage(b);
            g.Clear(Color.FromArgb(110, 128, 84));
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float k = px / 2048f;
            foreach (var (pts, _, lit) in scene.Faces)
                using (var br = new SolidBrush(Color.FromArgb((int)(200 * lit), (int)(196 * lit), (int)(188 * lit))))
                    g.FillPolygon(br, pts.Select(a => new PointF((a.X + 1024) * k, (1024 - a.Y) * k)).ToArray());
            return b;
        }

        /// <summary>The triangles of the shape's nearest distance level, in the shape's own space.</summary>
        static List<Vector3[]> Triangles(string dir, string name)
        {
            var l = new List<Vector3[]>();
            var f = new[] { Path.Combine(dir, "SHAPES", name), Path.Combine(dir, "..", "..", "GLOBAL", "SHAPES", name) }.FirstOrDefault(File.Exists);
            if (f == null) return l;
            shape s;
            try { s = new ShapeFile(f, true).shape; } catch { return l; }
            if (s.lod_controls.Count == 0 || s.lod_controls[0].distance_levels.Count == 0) return l;
            var lod = s.lod_controls[0].distance_levels[0];
            var hier = lod.distance_level_header.hierarchy;
            foreach (var so in lod.sub_objects)
                foreach (var pr in so.primitives)
                {
                    var m = Matrix.Identity;   // the part's matrix, then its parents'
                    for (int i = s.vtx_states[s.prim_states[pr.prim_state_idx].ivtx_state].imatrix, n = 0; i >= 0 && i < s.matrices.Count && n++ < 32; i = hier == null || i >= hier.Length || hier[i] == i ? -1 : hier[i])
                    {
                        var a = s.matrices[i];
                        m = m * new Matrix(a.AX, a.AY, a.AZ, 0, a.BX, a.BY, a.BZ, 0, a.CX, a.CY, a.CZ, 0, a.DX, a.DY, a.DZ, 1);
                    }
                    foreach (var t in pr.indexed_trilist.vertex_idxs)
                        l.Add(new[] { t.a, t.b, t.c }.Select(i => { var pt = s.points[so.vertices[i].ipoint]; return Vector3.Transform(new Vector3(pt.X, pt.Y, pt.Z), m); }).ToArray());
                }
            return l;
        }
    }
}
