/*
 * Resolves a route identifier from a route directory by reading the first .trk file found and
 * taking its RouteID argument, quoted or bare. It falls back to the given name or the folder name,
 * and caches results per path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelectOR
{
    /// <summary>
    /// Derives a route's stable identifier — the first RouteID(...) argument in its .trk, the
    /// same Id OR Timetable uses and the timetables' IDs match.
    /// </summary>
    public static class RouteIds
    {
        static readonly Dictionary<string, string> _cache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string IdOf(string routeDir, string name = null)
        {
            // No directory: the trimmed name (or empty) is returned uncached.
            if (string.IsNullOrWhiteSpace(routeDir))
                return (name ?? "").Trim();
            lock (_cache)
                if (_cache.TryGetValue(routeDir, out var hit)) return hit;

            string id = null;
            try
            {
                var trk = Directory.GetFiles(routeDir, "*.trk").FirstOrDefault();
                string txt = trk == null ? null : ConsistDoc.ReadText(trk);
                if (!string.IsNullOrEmpty(txt))
                {
                    // Group 1 takes quoted text, group 2 bare text; RouteID ( "ABC" ) yields ABC.
                    var m = Regex.Match(txt,
                        @"RouteID\s*\(\s*(?:""([^""]*)""|([^)\s][^)]*?))\s*\)",
                        RegexOptions.IgnoreCase);
                    if (m.Success)
                        id = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
                }
            }
            catch { }

            // Read failure or no match: e.g. "D:\Routes\Foo\" gives "Foo".
            if (string.IsNullOrWhiteSpace(id))
                id = !string.IsNullOrWhiteSpace(name)
                    ? name.Trim()
                    : Path.GetFileName(routeDir.TrimEnd('\\', '/'));

            // Fallbacks are cached too, so a later call's different name is ignored.
            lock (_cache) _cache[routeDir] = id;
            return id;
        }
    }
}
