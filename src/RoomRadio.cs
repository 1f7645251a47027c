namespace SelectOR;

/// <summary>Radio de la sala.</summary>
public sealed partial class RoomRadio
{
    /// <summary>Teclas para hablar (mantener): id, nombre, tipo (0 teclado, 1 botón del ratón).</summary>
    public static readonly (string id, string name, int kind)[] Keys =
    {
        ("RControl", "Control derecho", 0), ("LControl", "Control izquierdo", 0), ("RShift", "Mayúsculas derecha", 0),
        ("RMenu", "Alt Gr", 0), ("XButton1", "Botón lateral del ratón (atrás)", 1), ("XButton2", "Botón lateral del ratón (adelante)", 1),
    };
}
