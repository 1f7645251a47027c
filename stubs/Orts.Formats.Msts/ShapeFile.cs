// Stands for Open Rails' shape reader (Orts.Formats.Msts.ShapeFile): the text .s shape, with the
// parts the lamp scanner walks (points, matrices, images, textures, states, LODs, sub-objects).
using System.Collections.Generic;
using System.Linq;

namespace Orts.Formats.Msts
{
    public class ShapeFile
    {
        public shape shape;
        public ShapeFile(string path, bool suppressShapeWarnings)
        {
            // Compressed or binary .s files make the STFReader below throw, whereas Open Rails'
            // ShapeFile opens them through its SBR reader and reads them too;
            // suppressShapeWarnings is ignored in this stub.
            var r = new STFReader(path);
            shape = new shape(r.Root["shape"] ?? throw new STFException(path, 1, "falta shape"));
        }
    }

    public class shape
    {
        public List<point> points;
        public List<matrix> matrices;
        public List<string> images;
        public List<texture> textures;
        public List<vtx_state> vtx_states;
        public List<prim_state> prim_states;
        public List<lod_control> lod_controls;

        internal static IEnumerable<STFBlock> Of(STFBlock b, string list, string item) => b?[list]?.All(item) ?? Enumerable.Empty<STFBlock>();

        public shape(STFBlock b)
        {
            points = Of(b, "points", "point").Select(p => new point { X = p.Float(0), Y = p.Float(1), Z = p.Float(2) }).ToList();
            matrices = Of(b, "matrices", "matrix").Select(m => new matrix(m)).ToList();
            images = Of(b, "images", "image").Select(i => i.Str(0)).ToList();
            textures = Of(b, "textures", "texture").Select(t => new texture { iImage = t.Int(0) }).ToList();
            vtx_states = Of(b, "vtx_states", "vtx_state").Select(v => new vtx_state { imatrix = v.Int(1) }).ToList();
            // prim_state Nombre ( flags shader tex_idxs ( n … ) zbias ivtx_state … )
            prim_states = Of(b, "prim_states", "prim_state").Select(p => new prim_state
            {
                Name = p.Label ?? "", ivtx_state = p.Int(3),
                tex_idxs = p["tex_idxs"]?.Values.Skip(1).Select(int.Parse).ToArray() ?? new int[0],
            }).ToList();
            lod_controls = Of(b, "lod_controls", "lod_control").Select(l => new lod_control
            {
                distance_levels = Of(l, "distance_levels", "distance_level").Select(d => new distance_level(d)).ToList()
            }).ToList();
        }
    }

    public class point { public float X, Y, Z; }
    public class texture { public int iImage; }
    public class vtx_state { public int imatrix; }
    public class prim_state { public string Name; public int ivtx_state; public int[] tex_idxs; }
    public class lod_control { public List<distance_level> distance_levels; }

    /// <summary>matrix Nombre ( AX AY AZ BX BY BZ CX CY CZ DX DY DZ ): rotation rows and translation.</summary>
    public class matrix
    {
        public string Name;
        public float AX, AY, AZ, BX, BY, BZ, CX, CY, CZ, DX, DY, DZ;
        public matrix(STFBlock m)
        {
            Name = m.Label ?? "";
            AX = m.Float(0); AY = m.Float(1); AZ = m.Float(2); BX = m.Float(3); BY = m.Float(4); BZ = m.Float(5);
            CX = m.Float(6); CY = m.Float(7); CZ = m.Float(8); DX = m.Float(9); DY = m.Float(10); DZ = m.Float(11);
        }
    }

    public class distance_level
    {
        public distance_level_header distance_level_header = new distance_level_header();
        public List<sub_object> sub_objects;
        public distance_level(STFBlock d)
        {
            distance_level_header.hierarchy = d["distance_level_header"]?["hierarchy"]?.Values.Skip(1).Select(int.Parse).ToArray();
            sub_objects = shape.Of(d, "sub_objects", "sub_object").Select(s => new sub_object(s)).ToList();
        }
    }
    public class distance_level_header { public int[] hierarchy; }

    public class sub_object
    {
        public List<vertex> vertices;
        public List<primitive> primitives = new List<primitive>();
        public sub_object(STFBlock s)
        {
            // vertex ( flags punto normal color1 color2 vertex_uvs ( … ) )
            vertices = shape.Of(s, "vertices", "vertex").Select(v => new vertex { ipoint = v.Int(1) }).ToList();
            int state = 0;   // prim_state_idx vale para las listas que le siguen
            foreach (var p in s["primitives"]?.Blocks ?? Enumerable.Empty<STFBlock>())
                if (p.Name == "prim_state_idx") state = p.Int(0);
                else if (p.Name == "indexed_trilist")
                {
                    var v = p["vertex_idxs"]?.Values.Skip(1).Select(int.Parse).ToArray() ?? new int[0];
                    primitives.Add(new primitive
                    {
                        prim_state_idx = state,
                        indexed_trilist = new indexed_trilist { vertex_idxs = Enumerable.Range(0, v.Length / 3).Select(i => new vertex_idx { a = v[3 * i], b = v[3 * i + 1], c = v[3 * i + 2] }).ToList() }
                    });
                }
        }
    }
    public class vertex { public int ipoint; }
    public class primitive { public int prim_state_idx; public indexed_trilist indexed_trilist; }
    public class indexed_trilist { public List<vertex_idx> vertex_idxs; }
    public class vertex_idx { public int a, b, c; }
}
