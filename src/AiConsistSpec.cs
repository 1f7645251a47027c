using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelectOR;

/// <summary>
/// Lo que la sala necesita para crear un tren IA con una composición de Open Rails, leído de su .con
/// en TRAINS\CONSISTS: la velocidad máxima (m/s) y los vehículos en orden. Va con el servicio (p_spec).
/// </summary>
public static class AiConsistSpec
{
    static readonly Regex Data = new Regex(@"\b(Engine|Wagon)Data\s*\(\s*(""[^""]*""|\S+)\s+(""[^""]*""|\S+)\s*\)", RegexOptions.IgnoreCase);
    static readonly Regex Vmax = new Regex(@"\bMaxVelocity\s*\(\s*([-+\d.eE]+)", RegexOptions.IgnoreCase);

    /// <summary>JSON { name, vmax, units: [{ type, dir, file, flip }] }; null si la composición no se puede leer.</summary>
    public static string Build(string contentRoot, string consist)
    {
        try
        {
            var txt = ConsistDoc.ReadText(Path.Combine(contentRoot, "TRAINS", "CONSISTS", consist + ".con"));
            // cada trozo empieza en un «Engine (» o «Wagon (» y llega hasta el siguiente
            var units = Regex.Split(txt, @"(?=\b(?:Engine|Wagon)\s*\()", RegexOptions.IgnoreCase)
                .Select(c => (c, m: Data.Match(c))).Where(x => x.m.Success)
                .Select(x => new
                {
                    type = x.m.Groups[1].Value.ToLowerInvariant(), dir = x.m.Groups[3].Value.Trim('"'), file = x.m.Groups[2].Value.Trim('"'),
                    flip = Regex.IsMatch(x.c, @"\bFlip\s*\(", RegexOptions.IgnoreCase)
                }).ToList();
            if (units.Count == 0) return null;
            var v = Vmax.Match(txt);
            double vmax = v.Success && double.TryParse(v.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? Math.Max(0, x) : 0;
            return JsonSerializer.Serialize(new { name = consist, vmax, units });
        }
        catch { return null; }
    }
}
