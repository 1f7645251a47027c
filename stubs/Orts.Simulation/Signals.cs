// Stand-in for the simulator's signalling library (Orts.Simulation): SelectOR's OrSignalMap builds
// the route's signal objects through these members by reflection, without a Simulator. Plain rules:
// one object per signal item on the track, heads of one world Signal object joined into one, and
// the heads of an object that face the other way split off into an object of their own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Orts.Formats.Msts;

namespace Orts.Simulation
{
    public class Simulator
    {
        public string RoutePath;
    }
}

namespace Orts.Simulation.Signalling
{
    public enum SignalObjectType { Signal, SpeedSignal }

    public class SignalHead
    {
        public int TDBIndex;      // TrItemId of the head's SignalItem
        public int trItemIndex;   // its place in the node's TrItemRefs
    }

    public class SignalObject
    {
        public int thisRef;
        public SignalObjectType Type = SignalObjectType.Signal;
        public int TrackNode;
        public List<SignalHead> SignalHeads = new List<SignalHead>();
    }

    public class Signals
    {
        public int foundSignals;
        public SignalObject[] SignalObjects = new SignalObject[0];
        readonly Dictionary<int, uint> worldOfItem = new Dictionary<int, uint>();

        /// <summary>Reads the route's world files: which world Signal object each signal item stands on.</summary>
        public void BuildSignalWorld(Simulator simulator, SignalConfigurationFile sigcfg, CancellationToken cancellation)
        {
            var world = Path.Combine(simulator.RoutePath, "WORLD");
            if (!Directory.Exists(world)) return;
            foreach (var file in Directory.GetFiles(world, "*.w"))
            {
                if (cancellation.IsCancellationRequested) return;
                foreach (var o in new WorldFile(file).Tr_Worldfile.OfType<SignalObj>())
                    foreach (var unit in o.SignalUnits) worldOfItem[(int)unit.TrItem] = o.UID;
            }
        }

        /// <summary>One object, with one head, per signal item referenced by a track vector node.</summary>
        public void BuildSignalList(TrItem[] trItems, TrackNode[] trackNodes, object tsectiondat, TrackDatabaseFile tdbfile)
        {
            var list = new List<SignalObject>();
            for (int n = 1; n < trackNodes.Length; n++)
            {
                var refs = trackNodes[n]?.TrVectorNode?.TrItemRefs;
                if (refs == null) continue;
                for (int k = 0; k < refs.Length; k++)
                    if (refs[k] >= 0 && refs[k] < trItems.Length && trItems[refs[k]] is SignalItem)
                    {
                        var o = new SignalObject { thisRef = list.Count, TrackNode = n };
                        o.SignalHeads.Add(new SignalHead { TDBIndex = refs[k], trItemIndex = k });
                        list.Add(o);
                    }
            }
            SignalObjects = list.ToArray();
            foundSignals = list.Count;
        }

        /// <summary>Heads of one world Signal object on one node become one object; the emptied objects drop out.</summary>
        public void AddWorldInfo()
        {
            var first = new Dictionary<(uint, int), SignalObject>();
            foreach (var o in SignalObjects)
            {
                if (!worldOfItem.TryGetValue(o.SignalHeads[0].TDBIndex, out uint uid)) continue;
                if (first.TryGetValue((uid, o.TrackNode), out var owner)) { owner.SignalHeads.AddRange(o.SignalHeads); o.SignalHeads.Clear(); }
                else first[(uid, o.TrackNode)] = o;
            }
            Renumber(SignalObjects.Where(o => o.SignalHeads.Count > 0));
        }

        /// <summary>An object whose heads face both ways keeps those of its first head; the others get an object of their own.</summary>
        public void SplitBackfacing(TrItem[] trItems, TrackNode[] trackNodes)
        {
            var list = new List<SignalObject>();
            foreach (var o in SignalObjects)
            {
                list.Add(o);
                uint dir = ((SignalItem)trItems[o.SignalHeads[0].TDBIndex]).Direction;
                var back = o.SignalHeads.Where(h => ((SignalItem)trItems[h.TDBIndex]).Direction != dir).ToList();
                if (back.Count == 0) continue;
                o.SignalHeads.RemoveAll(back.Contains);
                list.Add(new SignalObject { TrackNode = o.TrackNode, Type = o.Type, SignalHeads = back });
            }
            Renumber(list);
        }

        void Renumber(IEnumerable<SignalObject> objects)
        {
            SignalObjects = objects.ToArray();
            for (int i = 0; i < SignalObjects.Length; i++) SignalObjects[i].thisRef = i;
            foundSignals = SignalObjects.Length;
        }
    }
}
