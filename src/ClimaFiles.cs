using System.Security.Cryptography;
using System.Text.Json;

namespace SelectOR;

/// <summary>
/// El clima de SelectOR: imágenes con los nombres de las de Content de Open Rails (nubes, lluvia,
/// nieve, brillos, cielo nocturno) y texturas de nubes a elegir. El servidor guarda cada imagen por
/// su sha y un manifiesto publicado; aquí quedan en caché (manifest.json y una copia por sha).
/// </summary>
public static class ClimaFiles
{
    public sealed class Item { public string name, sha; public long size; }
    public sealed class Cloud { public string label, sha; public long size; }
    public sealed class Manifest { public int ver; public string date; public List<Item> files = new List<Item>(); public List<Cloud> clouds = new List<Cloud>(); }

    public static readonly (string id, string label)[] Groups =
        { ("clouds", "Nubes"), ("rain", "Lluvia"), ("snow", "Nieve"), ("lights", "Brillo de las luces"), ("night", "Cielo nocturno") };

    static readonly JsonSerializerOptions _json = new JsonSerializerOptions { IncludeFields = true };
    static string CacheDir => Path.Combine(AppPrefs.Dir, "clima");
    static string ManifestPath => Path.Combine(CacheDir, "manifest.json");
    public static string ContentDir => Path.Combine(ReShadeFiles.OrDir ?? "", "Content");

    /// <summary>Las originales que trae SelectOR (las de Content de Open Rails tal cual).</summary>
    public static List<Item> Defaults => !Directory.Exists(Updater.BundledClimaDir) ? new List<Item>()
        : Directory.GetFiles(Updater.BundledClimaDir).Where(Image).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(p => new Item { name = Path.GetFileName(p), sha = Sha(p), size = new FileInfo(p).Length }).ToList();

    static bool Image(string p) => p.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase);

    static string Kind(string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        return n.Contains("cloud") || n.Contains("overcast") ? "clouds" : n.Contains("rain") ? "rain" : n.Contains("snow") ? "snow"
            : n.Contains("glow") || n.Contains("light") ? "lights" : n.Contains("star") || n.Contains("moon") || n.Contains("sky") ? "night" : null;
    }
    public static string GroupOf(string name) => Kind(name) ?? "night";

    /// <summary>El nombre tal como lo escribe Open Rails, o null si esa imagen no es del clima.</summary>
    public static string CanonicalName(string file)
    {
        var n = Path.GetFileName(file ?? "");
        if (!Image(n)) return null;
        foreach (var d in new[] { Updater.BundledClimaDir, ContentDir })
            if (Directory.Exists(d))
                foreach (var p in Directory.GetFiles(d))
                    if (string.Equals(Path.GetFileName(p), n, StringComparison.OrdinalIgnoreCase) && (d == Updater.BundledClimaDir || Kind(n) != null))
                        return Path.GetFileName(p);
        return null;
    }

    /// <summary>La de Open Rails (Content) o, si no está, la original incluida; null si no hay ninguna.</summary>
    public static string OriginalPath(string name)
    {
        foreach (var d in new[] { ContentDir, Updater.BundledClimaDir })
            if (File.Exists(Path.Combine(d, name))) return Path.Combine(d, name);
        return null;
    }

    static readonly Dictionary<string, (DateTime, long, string)> _shas = new Dictionary<string, (DateTime, long, string)>();
    public static string Sha(byte[] data) { using var h = SHA256.Create(); return Convert.ToHexString(h.ComputeHash(data)).ToLowerInvariant(); }
    public static string Sha(string path)
    {
        var fi = new FileInfo(path);
        lock (_shas)
            if (_shas.TryGetValue(path, out var c) && c.Item1 == fi.LastWriteTimeUtc && c.Item2 == fi.Length) return c.Item3;
        var s = Sha(File.ReadAllBytes(path));
        lock (_shas) _shas[path] = (fi.LastWriteTimeUtc, fi.Length, s);
        return s;
    }

    public static bool SameAsOriginal(Item f)
    {
        var p = OriginalPath(f.name);
        try { return p != null && Sha(p) == f.sha; } catch { return false; }
    }

    static string CacheFile(Item f) => Path.Combine(CacheDir, f.sha + Path.GetExtension(f.name).ToLowerInvariant());
    public static bool IsCached(Item f) => f?.sha != null && File.Exists(CacheFile(f));
    /// <summary>La copia en caché, o null si aún no se ha descargado.</summary>
    public static string CachedPath(Item f) => IsCached(f) ? CacheFile(f) : null;
    public static Item AsItem(Cloud c) => new Item { name = "Clouds01.png", sha = c.sha, size = c.size };

    public static Manifest LoadCached()
    {
        try { return File.Exists(ManifestPath) ? Parse(File.ReadAllText(ManifestPath), JsonValueKind.Object) : null; }
        catch { return null; }
    }

    /// <summary>El manifiesto tal como lo da el servidor: objeto, o texto con el JSON dentro; null si no hay.</summary>
    public static Manifest Parse(string json, JsonValueKind rawType)
    {
        try
        {
            if (rawType == JsonValueKind.String) json = JsonSerializer.Deserialize<string>(json);
            else if (rawType != JsonValueKind.Object) return null;
            var m = JsonSerializer.Deserialize<Manifest>(json, _json);
            if (m == null) return null;
            m.files ??= new List<Item>(); m.clouds ??= new List<Cloud>();
            return m;
        }
        catch { return null; }
    }

    /// <summary>Pide el manifiesto publicado y lo deja en caché: (json, tipo del valor, ¿otra versión que la de caché?, error).</summary>
    public static async Task<(string json, JsonValueKind rawType, bool changed, string err)> FetchAsync()
    {
        var (json, err) = await Supa.RpcAsync("clima_manifest_get", new { });
        if (err != null) return (null, JsonValueKind.Undefined, false, err);
        JsonValueKind kind;
        try { using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "null" : json); kind = doc.RootElement.ValueKind; }
        catch (Exception e) { return (null, JsonValueKind.Undefined, false, e.Message); }
        var m = Parse(json, kind);
        if (m == null) return (null, kind, false, null);
        bool changed = LoadCached()?.ver != m.ver;
        Keep(m);
        return (json, kind, changed, null);
    }

    /// <summary>Sube una imagen (queda también en caché) y da el elemento para el borrador.</summary>
    public static async Task<(Item, string)> UploadAsync(string name, byte[] data)
    {
        var it = new Item { name = name, sha = Sha(data), size = data.Length };
        var (_, err) = await Supa.RpcAsync("clima_file_upload", new { p_name = name, p_data = Convert.ToBase64String(data) });
        if (err != null) return (null, err);
        try { Directory.CreateDirectory(CacheDir); File.WriteAllBytes(CacheFile(it), data); } catch { }
        return (it, null);
    }

    /// <summary>Baja una imagen a la caché, comprobando su sha. Devuelve el error o null.</summary>
    public static async Task<string> DownloadAsync(Item f)
    {
        var (json, err) = await Supa.RpcAsync("clima_file_get", new { p_sha = f.sha });
        if (err != null) return err;
        try
        {
            var data = Convert.FromBase64String(JsonSerializer.Deserialize<string>(json) ?? "");
            if (Sha(data) != f.sha) return string.Format(I18n.T("{0}: la descarga no coincide."), f.name);
            Directory.CreateDirectory(CacheDir);
            File.WriteAllBytes(CacheFile(f), data);
            return null;
        }
        catch (Exception e) { return f.name + ": " + e.Message; }
    }

    /// <summary>Publica estas imágenes y nubes; el servidor le pone número y fecha. Devuelve (el publicado, null) o (null, error).</summary>
    public static async Task<(Manifest, string)> PublishAsync(List<Item> files, List<Cloud> clouds)
    {
        var (json, err) = await Supa.RpcAsync("clima_manifest_publish",
            new { p_files = JsonSerializer.SerializeToElement(files, _json), p_clouds = JsonSerializer.SerializeToElement(clouds, _json) });
        var m = err == null ? Parse(json, JsonValueKind.Object) : null;
        if (m != null) Keep(m);
        return (m, err ?? (m == null ? I18n.T("El servidor no ha devuelto el clima publicado.") : null));
    }

    static void Keep(Manifest m)
    {
        try { Directory.CreateDirectory(CacheDir); File.WriteAllText(ManifestPath, JsonSerializer.Serialize(m, _json)); } catch { }
    }
}
