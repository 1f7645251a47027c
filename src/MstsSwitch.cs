namespace SelectOR;

/// <summary>Posiciones de una aguja del simulador: Pos0 es la primera salida (la de paso por defecto).</summary>
public static class MstsSwitch
{
    public const byte Pos0 = 0;
}
