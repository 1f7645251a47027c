namespace SelectOR;

/// <summary>Dónde fue una infracción de velocidad: la traza del tren (polilínea codificada),
/// el punto de parada y el final del fragmento (m sobre la traza), las coordenadas en vivo si
/// el cliente las mandó, el límite que dio el cliente y lo que llevaba el tren. NaN = no se sabe.</summary>
public sealed class InfrPlace
{
    public string Trail;
    public double D0, D1;
    public double Lat = double.NaN, Lon = double.NaN, LimitKmh = double.NaN, MaxKmh = double.NaN;
}
