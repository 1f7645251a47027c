// Stands for Open Rails' STF reader (Orts.Formats.Msts): reads the MSTS structured text files
// (UTF-16 LE with BOM or ASCII/ANSI, "SIMISA@@@@@@@@@@JINX0..." header line) into a tree of blocks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Orts.Formats.Msts
{
    /// <summary>A malformed STF file: the file and line where reading failed.</summary>
    public class STFException : Exception
    {
        public STFException(string file, int line, string message) : base($"{file}:{line}: {message}") { }
    }

    /// <summary>One block <c>Name ( values and blocks )</c>; Label is the word between a type and its
    /// parenthesis (<c>matrix MAIN ( … )</c>).</summary>
    public sealed class STFBlock
    {
        public string Name, Label;
        public int Line;
        public readonly List<object> Items = new List<object>();   // string or STFBlock
        internal readonly HashSet<int> Quoted = new HashSet<int>();   // índices de Items entre comillas
        public IEnumerable<STFBlock> Blocks => Items.OfType<STFBlock>();
        public string[] Values => Items.OfType<string>().ToArray();
        public IEnumerable<STFBlock> All(string name) => Blocks.Where(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public STFBlock this[string name] => All(name).FirstOrDefault();

        string V(int i) => i < Values.Length ? Values[i] : throw new STFException("", Line, $"{Name}: falta el valor {i}");
        public string Str(int i) => V(i);
        public int Int(int i) => (int)double.Parse(V(i), CultureInfo.InvariantCulture);
        public float Float(int i) => float.Parse(V(i), NumberStyles.Float, CultureInfo.InvariantCulture);
        public uint Hex(int i) => uint.Parse(V(i), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        public uint UInt(int i) => uint.Parse(V(i), CultureInfo.InvariantCulture);
        public string Value(string name, string or = null) { var b = this[name]; return b != null && b.Values.Length > 0 ? b.Values[0] : or; }
    }

    /// <summary>Reads a whole STF file. Root holds the top-level blocks; Header the SIMISA line.</summary>
    public class STFReader
    {
        public readonly STFBlock Root = new STFBlock { Name = "" };
        public readonly string FileName;
        public string Header;

        /// <summary>
        /// Unlike Open Rails' STFReader, whose constructor also takes a useTree flag and which is
        /// read token by token (ReadItem, ParseBlock), this stub parses the whole file at once into
        /// the Root tree.
        /// </summary>
        public STFReader(string fileName)
        {
            FileName = fileName;
            Parse(ReadText(fileName));
        }

        /// <summary>The file's text: UTF-16 (with or without BOM), UTF-8, else ANSI.</summary>
        public static string ReadText(string path)
        {
            var b = File.ReadAllBytes(path);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[1] == 0 && b[0] != 0) return Encoding.Unicode.GetString(b);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(b); }
        }

        void Parse(string text)
        {
            int i = 0, line = 1;
            if (text.StartsWith("SIMISA@", StringComparison.Ordinal))
            {
                if (text.Length > 7 && text[7] != '@') throw new STFException(FileName, 1, "archivo comprimido o binario");
                int nl = text.IndexOf('\n');
                Header = (nl < 0 ? text : text.Substring(0, nl)).Trim();
                i = nl < 0 ? text.Length : nl;
            }
            var stack = new Stack<STFBlock>();
            var cur = Root;
            string skipNext = null;   // "#..." o comment/skip: lo siguiente se descarta
            int skipDepth = 0;
            while (true)
            {
                // espacios y comentarios de línea
                while (i < text.Length && (char.IsWhiteSpace(text[i]) || text[i] == '\0')) { if (text[i] == '\n') line++; i++; }
                if (i + 1 < text.Length && text[i] == '/' && text[i + 1] == '/') { while (i < text.Length && text[i] != '\n') i++; continue; }
                if (i >= text.Length) break;
                string tok; bool quoted = false;
                if (text[i] == '(' || text[i] == ')') tok = text[i++].ToString();
                else if (text[i] == '"')
                {
                    var sb = new StringBuilder(); i++;
                    while (true)
                    {
                        if (i >= text.Length) throw new STFException(FileName, line, "cadena sin cerrar");
                        char c = text[i++];
                        if (c == '"')
                        {   // "a" + "b": cadenas unidas
                            int j = i; while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
                            if (j < text.Length && text[j] == '+') { j++; while (j < text.Length && char.IsWhiteSpace(text[j])) j++; if (j < text.Length && text[j] == '"') { i = j + 1; continue; } }
                            break;
                        }
                        if (c == '\n') line++;
                        if (c == '\\' && i < text.Length) { c = text[i++]; sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c); }
                        else sb.Append(c);
                    }
                    tok = sb.ToString(); quoted = true;
                }
                else
                {
                    int s = i;
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')' && text[i] != '"') i++;
                    tok = text.Substring(s, i - s);
                }
                if (skipDepth > 0)
                {   // dentro de un bloque descartado
                    if (tok == "(" && !quoted) skipDepth++;
                    else if (tok == ")" && !quoted) skipDepth--;
                    continue;
                }
                // An include ( file ) block stays an ordinary block named include here, whereas
                // Open Rails' reader reads the named file in its place.
                if (tok == "(" && !quoted)
                {
                    if (skipNext != null) { skipNext = null; skipDepth = 1; continue; }
                    int last = cur.Items.Count - 1;
                    var name = last >= 0 && !cur.Quoted.Contains(last) ? cur.Items[last] as string : null;
                    if (name == null) throw new STFException(FileName, line, "bloque sin nombre");
                    cur.Items.RemoveAt(cur.Items.Count - 1);
                    var blk = new STFBlock { Name = name, Line = line };
                    // tipo Etiqueta ( … ): la palabra anterior (solo letras y _) es el tipo
                    if (cur.Items.Count > 0 && cur.Items[cur.Items.Count - 1] is string t && t.Length > 0 && t.All(c => char.IsLetter(c) || c == '_') && !cur.Quoted.Contains(last - 1))
                    { blk.Label = name; blk.Name = t; cur.Items.RemoveAt(cur.Items.Count - 1); }
                    cur.Items.Add(blk);
                    stack.Push(cur); cur = blk;
                    continue;
                }
                if (tok == ")" && !quoted)
                {
                    if (stack.Count == 0) throw new STFException(FileName, line, "')' de más");
                    cur = stack.Pop();
                    continue;
                }
                if (skipNext != null) { skipNext = null; continue; }   // '#x' valor: se descarta
                if (!quoted && (tok.StartsWith("#", StringComparison.Ordinal) || IsComment(tok))) { skipNext = tok; continue; }
                if (quoted) cur.Quoted.Add(cur.Items.Count);
                cur.Items.Add(tok);
            }
            if (stack.Count > 0) throw new STFException(FileName, cur.Line, $"falta ')' de {cur.Name}");
            if (skipDepth > 0) throw new STFException(FileName, line, "falta ')' al final del archivo");
        }

        static bool IsComment(string t) => t.Equals("comment", StringComparison.OrdinalIgnoreCase) || t.Equals("skip", StringComparison.OrdinalIgnoreCase)
            || t.Equals("_skip", StringComparison.OrdinalIgnoreCase) || t.Equals("_info", StringComparison.OrdinalIgnoreCase);
    }
}
