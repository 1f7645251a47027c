using System.Text;

namespace SelectOR
{
    /// <summary>Reads the simulator's text files (.trk, .con, .eng): UTF-16 with its byte order mark, else ANSI.</summary>
    public static class ConsistDoc
    {
        public static string ReadText(string path)
        {
            var b = File.ReadAllBytes(path);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            return Encoding.GetEncoding(1252).GetString(b);
        }
    }
}
