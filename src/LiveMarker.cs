namespace SelectOR;

/// <summary>Lo que el mapa pinta de un tren en vivo (ya suavizado por LiveSmoother).</summary>
public sealed class LiveMarker
{
    public string Id, Name, Short, Train, Company;
    public double Lat, Lon, Heading, SpeedKmh;
    public bool HasHeading, Me;
    public Color Color;
}
