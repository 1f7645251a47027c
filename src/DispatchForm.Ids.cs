namespace SelectOR
{
    // Apart from the rest of DispatchForm so that ObjetosSalaForm, which calls it, builds without the dispatch room.
    public sealed partial class DispatchForm : Form
    {
        internal static bool LooksLikeId(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            if (Guid.TryParse(s, out _)) return true;
            // Besides a real GUID, any string of 8 to 35 lower-case hex digits and dashes is
            // accepted, such as a shortened id.
            return s.Length >= 8 && s.Length <= 35 && s.All(ch => (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || ch == '-');
        }
    }
}
