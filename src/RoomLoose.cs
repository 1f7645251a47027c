/*
 * Recognizes loose rolling stock placement names and extracts the owner text used in their
 * translated label.
 */
using System;

namespace SelectOR
{
    /// <summary>
    /// Loose rolling stock placements ("SUELTO-" prefix): naming convention and label.
    /// </summary>
    public static class RoomLoose
    {
        public static bool Is(string name) =>
            name != null && name.StartsWith("SUELTO-", StringComparison.Ordinal);

        public static string Owner(string name)
        {
            if (!Is(name)) return null;
            string body = name.Substring("SUELTO-".Length);
            int dash = body.LastIndexOf('-');
            // Drops the text after the last dash, so "SUELTO-abc-3" gives "abc"; unlike the AI
            // names, the suffix need not be numeric.
            return dash > 0 ? body.Substring(0, dash) : body;
        }

        public static string Label(string name) => string.Format(I18n.T("Suelto de {0}"), Owner(name));
    }
}
