using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SelectOR
{
  /// <summary>
  /// Con la ruta de CYZYRails, las farolas de su WORLD se ponen solo al
  /// conducirla y se quitan al volver a otra: se añaden a un CyzyLamps.txt
  /// en la carpeta OpenRails de la ruta (Open Rails sabe leerlos) y se
  /// borran al alternar o salir.
  /// </summary>
  public static partial class CyzyLamps
  {
    private const string Mark = "# SelectOR: farolas de CYZYRails";

    private static string CacheDir
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Open Rails", "SelectOR", "cyzy-farolas"); }
    }

    private static string CacheFile(string route)
    {
      using (var sha1 = System.Security.Cryptography.SHA1.Create())
      {
        // Normalising case and trailing backslashes makes "C:\X\ROUTES\A\" and "c:\x\routes\a"
        // share one cache.
        var norm = Path.GetFullPath(route).TrimEnd('\\').ToLowerInvariant();
        // Only the first 4 bytes of the SHA-1 are kept, giving 8 hex digits once the dashes are
        // removed. Two routes with the same folder name in different installs therefore get
        // different cache files.
        var hash = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(norm)), 0, 4).Replace("-", "");
        // Characters other than letters, digits, underscore and dash become "_", so the route name
        // is safe as a file name.
        return Path.Combine(CacheDir, Regex.Replace(Path.GetFileName(route), @"[^\w\-]", "_") + "-" + hash + ".txt");
      }
    }

    /// <summary>
    /// Huella de los mundos de la ruta: en cuanto cambia la lista de .w o se
    /// retoca alguno, las luces cacheadas dejan de valer y toca rehacerlas.
    /// </summary>
    private static string Fingerprint(string route)
    {
      try
      {
        var files = new DirectoryInfo(Path.Combine(route, "WORLD")).GetFiles("*.w");
        var newest = files.Length == 0 ? 0 : files.Max(f => f.LastWriteTimeUtc.Ticks);
        // The file count catches deletions that leave the newest time unchanged. The "v2" tag
        // makes caches written with any other header count as stale.
        return "# huella v2 " + files.Length + " " + newest;
      }
      catch { return "# huella ?"; }
    }

    /// <summary>
    /// Lo cacheado si sigue valiendo (de la versión actual y los mundos de la
    /// ruta no han cambiado desde entonces).
    /// </summary>
    private static string Cached(string route)
    {
      try
      {
        var file = CacheFile(route);
        if (!File.Exists(file)) return null;
        var text = File.ReadAllText(file);
        var nl = text.IndexOf('\n');
        // The cache is valid only if its first line equals the current fingerprint. A file with no
        // newline, or an empty first line, is treated as no cache.
        return nl > 0 && text.Substring(0, nl).TrimEnd('\r') == Fingerprint(route)
          ? text.Substring(nl + 1) : null;
      }
      catch { return null; }
    }

    /// <summary>
    /// ¿Habría que buscar esta ruta? Directorio de Open Rails, ruta suya,
    /// y caché inexistente o de una versión anterior. Sin tocar nada.
    /// </summary>
    public static bool NeedsScan(string args, string orDir = null)
    {
      if (!OrFlavor.IsCyzy(orDir)) return false;
      var route = RouteOf(args);
      return route != null && Directory.Exists(route) && Cached(route) == null;
    }

    /// <summary>
    /// Busca en la ruta de CYZYRails las formas de farola de su WORLD y
    /// las luces colocadas, y lo deja cacheado aparte (cyzy-farolas/).
    /// </summary>
    public static string Prepare(string args)
    {
      try
      {
        var route = RouteOf(args);
        if (route == null || !Directory.Exists(route)) return null;
        var r = LampScanner.Scan(route, null);
        var sb = new StringBuilder();
        sb.AppendLine(Fingerprint(route));
        sb.AppendLine("# " + Path.GetFileName(route) + ": " + r.Shapes + " formas de farola, "
          + r.Lamps + " luces, " + r.Placed + " colocadas en la ruta (buscadas por SelectOR)");
        sb.Append(r.Text);
        foreach (var n in r.Notes) sb.AppendLine("# (fuera) " + n);
        Directory.CreateDirectory(CacheDir);
        File.WriteAllText(CacheFile(route), sb.ToString(), new UTF8Encoding(false));
        return "farolas de CYZYRails: " + Path.GetFileName(route) + ": " + r.Shapes + " formas, " + r.Lamps + " luces";
      }
      catch (Exception e)
      {
        return "farolas de CYZYRails: " + e.GetType().Name + " " + e.Message;
      }
    }

    private static string StateFile
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Open Rails", "SelectOR", "cyzy-farolas.txt"); }
    }

    /// <summary>
    /// De la primera ruta entre comillas que pase por ROUTES\ sale la carpeta
    /// de la ruta: ROUTES\ y el nombre que cuelga de ella.
    /// </summary>
    public static string RouteOf(string args)
    {
      foreach (Match m in Regex.Matches(args ?? "", "\"([^\"]+)\""))
      {
        var p = m.Groups[1].Value;
        var q = p.Replace('/', '\\');   // también con / (las rutas que arma Drive fuera de Windows)
        var k = q.IndexOf(@"\ROUTES\", StringComparison.OrdinalIgnoreCase);
        if (k >= 0)
        {
          // 8 is the length of "\ROUTES\". For "D:\OR\ROUTES\Foo\PATHS\x.pat" this cuts at the
          // backslash after "Foo". With nothing after the name, the whole path is the route.
          var end = q.IndexOf('\\', k + 8);
          return end > 0 ? p.Substring(0, end) : p;
        }
      }
      return null;
    }

    /// <summary>
    /// Llamar justo antes de lanzar Open Rails: pone la ruta de CYZYRails
    /// con sus farolas, o no. Devuelve null si no hay nada que hacer, o
    /// texto a enseñar (el lanzamiento sigue).
    /// </summary>
    public static string Install(string args, string orDir = null)
    {
      try
      {
        // This runs before the flavour check, so a file left over from a crashed session is
        // cleared even when CYZYRails is not used this time.
        Remove();      // si la sesión anterior acabó a lo bruto
        if (!OrFlavor.IsCyzy(orDir)) return null;
        var route = RouteOf(args);
        if (route == null || !Directory.Exists(route)) return null;
        var name = Path.GetFileName(route);
        var dir = Path.Combine(route, "OpenRails");
        var file = Path.Combine(dir, "CyzyLamps.txt");
        // A CyzyLamps.txt without our header belongs to the route and is never overwritten.
        if (File.Exists(file) && !Ours(file)) return "farolas de CYZYRails: la ruta ya tiene su CyzyLamps.txt (no se toca)";

        // Algunas rutas traen las suyas a mano (catálogo, tamaños y orientaciones).
        var mine = Routes.FirstOrDefault(r => name.StartsWith(r.Item1, StringComparison.OrdinalIgnoreCase));

        var scanned = Cached(route);
        // If Prepare fails, nothing is cached and the scan contributes no lines.
        if (scanned == null) { Prepare(args); scanned = Cached(route) ?? ""; }  // sin caché todavía: se busca ahora

        // With no matching route the default tuple has a null Item2, so there are no hand-written
        // lines.
        var extra = mine.Item2 == null ? new string[0] : mine.Item2.Replace("\r\n", "\n").Split('\n');
        // Las farolas escritas a mano mandan sobre las del escaneo.
        var hechas = new HashSet<string>(extra.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(' ')[0].ToLowerInvariant()));
        var sb = new StringBuilder();
        sb.AppendLine(Mark + " para " + name + " (se pone al conducir con CYZYRails y se quita al volver)");
        foreach (var l in extra.Skip(1)) if (l.Trim().Length > 0) sb.AppendLine(l);   // la primera línea es su comentario propio
        var n = hechas.Count == 0 ? 0 : extra.Count(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"));
        foreach (var line in scanned.Replace("\r\n", "\n").Split('\n'))
        {
          var t = line.Trim();
          if (t.Length == 0) continue;
          if (!t.StartsWith("#"))
          {
            var codigo = t.Split(' ')[0].ToLowerInvariant();
            // A scanned lamp whose first token matches a hand-written code is dropped, so each
            // code appears once.
            if (hechas.Contains(codigo)) continue;
            n++;
          }
          // Scanned comment lines are copied but not counted.
          sb.AppendLine(line);
        }
        // Sin ninguna farola reconocida no se escribe nada
        if (n == 0) return "farolas de CYZYRails: " + name + ": ninguna farola reconocida";
        Directory.CreateDirectory(dir);
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
        // The exact path is stored so Remove can find the file without the launch arguments.
        File.WriteAllText(StateFile, file);
        return "farolas de CYZYRails: puestas en " + name + " (" + n + " luces)";
      }
      catch (Exception e) { return "farolas de CYZYRails: " + e.Message; }
    }

    /// <summary>
    /// Quita el CyzyLamps.txt que puso Install, solo si lleva la cabecera
    /// de SelectOR, y olvida el estado.
    /// </summary>
    public static void Remove()
    {
      try
      {
        if (!File.Exists(StateFile)) return;
        var file = File.ReadAllText(StateFile).Trim();
        // The state file is deleted even when the target is gone or has lost our header. A foreign
        // file is left in place.
        if (file.Length > 0 && File.Exists(file) && Ours(file)) File.Delete(file);
        File.Delete(StateFile);
      }
      catch { }
    }

    private static bool Ours(string file)
    {
      // An unreadable file counts as not ours, so it is neither deleted nor overwritten.
      try { using (var r = new StreamReader(file)) return (r.ReadLine() ?? "").StartsWith(Mark, StringComparison.Ordinal); }
      catch { return false; }
    }
  }
}
