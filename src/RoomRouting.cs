namespace SelectOR;

/// <summary>Reparto de las zonas de la sala entre los jefes de circulación.</summary>
public static class RoomRouting
{
    /// <summary>¿La zona es una de las mías? (los nombres de zona se comparan tal cual).</summary>
    public static bool ZoneMatches(List<string> mine, string zone) => mine != null && mine.Contains(zone, StringComparer.Ordinal);
}
