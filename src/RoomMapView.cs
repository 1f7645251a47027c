using System;
using System.Collections.Generic;
using System.Drawing;

namespace SelectOR
{
    /// <summary>
    /// Map state shared by the menu and the activity renderer: switches, AI trains,
    /// itinerary previews, signal heads and the route picker (+ its banner).
    /// </summary>
    public sealed class RoomMapView
    {
        public RoomMapGeo Geo;
        /// <summary>Returns the switch position.</summary>
        public Func<RouteGraph.SwitchGeo, int> SwitchPos;
        /// <summary>Lock state of a switch.</summary>
        public Func<RouteGraph.SwitchGeo, char> SwitchLock;
        /// <summary>
        /// Tells whether SwitchLock results can be relied on.
        /// </summary>
        public bool LocksKnown;
        /// <summary>Live AI trains in this room: (label, lat, lon, bearing°).</summary>
        public List<(string label, double lat, double lon, double brg)> AiTrains = new List<(string, double, double, double)>();

        /// <summary>
        /// Unnamed tuple fields; their order must match wherever entries are added and read.
        /// </summary>
        public List<(string, string, double, double, double, Color)> Jefes = new List<(string, string, double, double, double, Color)>();
        /// <summary>
        /// ColorIdx is an index, not a colour, so callers map it to a colour themselves.
        /// </summary>
        public List<(List<(double Lat, double Lon)> Pts, int ColorIdx)> Itins = new List<(List<(double, double)>, int)>();
        public List<(Color Col, List<(double, double)> Line, (double, double)? End)> Paths =
            new List<(Color, List<(double, double)>, (double, double)?)>();

        /// <summary>Live state of each head-signal placement.</summary>
        public Func<int, int> HeadState;
        /// <summary>Draw state for a head-signal placement.</summary>
        public Func<int, int> HeadDraw;
        /// <summary>
        /// Tells whether the signal state delegates can be relied on.
        /// </summary>
        public bool SignalsOk;
        public Func<int, string> SignalWhy;

        #region route picking

        /// <summary>A preview waiting on the player to pick the way.</summary>
        public ItinPick Pick;

        /// <summary>Sentinel value: the player cancelled the pending preview.</summary>
        public static readonly object PickCancel = new object();

        /// <summary>One selectable way of a pending route choice.</summary>
        public sealed class ItinPickOpt
        {
            public SchematicCircuits.ItinOption Opt;
            public double Lat;
            public double Lon;
            /// <summary>
            /// One route option may span several separate polylines, each drawn on its own.
            /// </summary>
            public List<List<(double Lat, double Lon)>> Parts = new List<List<(double, double)>>();
        }

        /// <summary>An itinerary preview with route alternatives, waiting on the player's pick.</summary>
        public sealed class ItinPick
        {
            /// <summary>
            /// The itinerary origin as an integer; its meaning depends on the code that fills it.
            /// </summary>
            public int Origin;
            public readonly List<ItinPickOpt> Opts = new List<ItinPickOpt>();
        }

        /// <summary>Banner above the map while picking/locked.</summary>
        public string Banner;
        #endregion
    }
}
