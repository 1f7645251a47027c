namespace SelectOR;

/// <summary>Una fila de las posiciones en vivo: un tren de un jugador tal como lo da el servidor;
/// AgeS = segundos desde que se tomó, Heading en grados (null si no se sabe).</summary>
public sealed class LiveRow
{
    public string Id, Name, Train, Company;
    public bool IsMe;
    public double Lat, Lon, SpeedKmh;
    public double? AgeS, Heading;
}
