// Stands for Open Rails' tsection.dat reader (Orts.Formats.Msts.TrackSectionsFile): the size and
// curve of every track section, keyed by section index, and the track shapes (tunnel or not).
using System.Collections.Generic;

namespace Orts.Formats.Msts
{
    public class TrackSectionsFile
    {
        public readonly Dictionary<uint, TrackSection> TrackSections = new Dictionary<uint, TrackSection>();
        public readonly Dictionary<uint, TrackShape> TrackShapes = new Dictionary<uint, TrackShape>();

        public TrackSectionsFile(string path)
        {
            var r = new STFReader(path);
            foreach (var list in r.Root.All("TrackSections"))
                foreach (var b in list.All("TrackSection"))
                {
                    var s = new TrackSection { SectionIndex = b.UInt(0) };
                    if (b["SectionSize"] is STFBlock z) { s.Width = z.Float(0); s.Length = z.Float(1); }
                    if (b["SectionCurve"] is STFBlock c) { s.Curved = true; s.Radius = c.Float(0); s.Angle = c.Float(1); }
                    TrackSections[s.SectionIndex] = s;
                }
            foreach (var list in r.Root.All("TrackShapes"))
                foreach (var b in list.All("TrackShape"))
                    TrackShapes[b.UInt(0)] = new TrackShape { ShapeIndex = b.UInt(0), FileName = b.Value("FileName"), TunnelShape = b["TunnelShape"] != null };
        }
    }

    /// <summary>A track shape (.s of a piece of track); TunnelShape: it is a tunnel.</summary>
    public class TrackShape { public uint ShapeIndex; public string FileName; public bool TunnelShape; }

    /// <summary>A section: straight of Length metres, or a curve of Radius metres through Angle degrees
    /// (positive: turning right).</summary>
    public class TrackSection
    {
        public uint SectionIndex;
        public float Width, Length, Radius, Angle;
        public bool Curved;
    }
}
