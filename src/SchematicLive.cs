namespace SelectOR
{
    // vida del esquema contra el simulador de la sesión
    public sealed class SchematicLive
    {
        /// <summary>
        /// One entry per train: label, subtitle, drawn path, own train, room AI; the lists are cleared and refilled by
        /// the owner and are never replaced, since they are readonly.
        /// </summary>
        public readonly System.Collections.Generic.List<(string name, string sub, System.Drawing.PointF[] path, bool own, bool room)> Trains = new System.Collections.Generic.List<(string, string, System.Drawing.PointF[], bool, bool)>();
        public readonly System.Collections.Generic.HashSet<int> Flash = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Occupied, Route, Cancelling and Queued are keyed by edge, each holding offset ranges on
        /// that edge; Route ranges also mark whether they are a call-on route.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double a, double b)>> Occupied = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double, double)>>();
        public readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double From, double To, bool CallOn)>> Route = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double, double, bool)>>();
        public readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double a, double b)>> Cancelling = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double, double)>>();
        public readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double a, double b)>> Queued = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double, double)>>();
        public readonly System.Collections.Generic.HashSet<int> Discord = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Callbacks supplied by the owner; they are read here without null checks, so they must be
        /// set before the schematic draws.
        /// </summary>
        public System.Func<int, int> SwitchPos;
        public System.Func<int, bool> Locked;
        public System.Func<RoomMapGeo.Sig, int> Aspect;
        public System.Func<RoomMapGeo.Sig, RoomMapDraw.Figure> Figure;
        public System.Func<int, string> SignalWhy;
        public bool Blinking;
        /// <summary>
        /// LevelClosed may be null, unlike the readonly collections above.
        /// </summary>
        public System.Func<PasosNivel.Cr, bool> LevelClosed;
        public SchematicLive() {}
    }

    // cabecera del esquema (una por zona/JefeEstacion) + estación propia que la abre
    public sealed class SchematicHeader
    {
        public string Name;
        public string Jefe;
        public bool Mine;
        public bool Selected;
        /// <summary>
        /// Zones starts empty rather than null.
        /// </summary>
        public System.Collections.Generic.List<string> Zones = new System.Collections.Generic.List<string>();
        public SchematicHeader() {}
    }
}
