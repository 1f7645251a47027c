using System.Diagnostics;

namespace SelectOR;

/// <summary>Qué Open Rails hay en una carpeta: el oficial o una variante como CYZYRails.</summary>
public static class OrFlavor
{
    /// <summary>¿Es CYZYRails? Por el nombre de sus ejecutables o lo que dicen de sí mismos
    /// (en la carpeta y en su Program\). Sin carpeta, la de los ajustes.</summary>
    public static bool IsCyzy(string orDir)
    {
        orDir ??= ReShadeFiles.OrDir;
        if (string.IsNullOrEmpty(orDir)) return false;
        foreach (var d in new[] { orDir, Path.Combine(orDir, "Program") })
        {
            if (!Directory.Exists(d)) continue;
            foreach (var exe in Directory.GetFiles(d, "*.exe"))
            {
                if (Path.GetFileName(exe).IndexOf("cyzy", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                try
                {
                    var v = FileVersionInfo.GetVersionInfo(exe);
                    if ((v.ProductName + " " + v.CompanyName + " " + v.FileDescription).IndexOf("cyzy", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                catch { }
            }
        }
        return false;
    }
}
