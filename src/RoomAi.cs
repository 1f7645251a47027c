/*
 * Recognizes AI train placement names by their "IA-" prefix and builds map labels from them.
 */
using System;
using System.Drawing;

namespace SelectOR
{
    /// <summary>"IA-&lt;locomotive&gt;-&lt;n&gt;" AI train placements: shared naming/labelling/color.</summary>
    public static class RoomAi
    {
        public static readonly Color Color = Color.FromArgb(179, 136, 255);
        public static bool Is(string name) => name != null && name.StartsWith("IA-", StringComparison.Ordinal);

        /// <summary>"IA-221_245-0" → "221 245" (the "-&lt;n&gt;" instance suffix dropped, '_' → space).</summary>
        public static string Label(string name)
        {
            if (!Is(name)) return name;
            string body = name.Substring(3);
            int dash = body.LastIndexOf('-');
            // Only a numeric tail after the last dash is dropped, and a dash at position 0 is
            // kept, so "IA-X-a" stays "X-a".
            if (dash > 0 && int.TryParse(body.Substring(dash + 1), out _)) body = body.Substring(0, dash);
            return body.Replace('_', ' ');
        }
    }
}
