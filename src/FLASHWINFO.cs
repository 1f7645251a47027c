using System.Runtime.InteropServices;

namespace SelectOR;

/// <summary>Lo que pide FlashWindowEx (user32): la ventana, qué parpadea, cuántas veces y cada cuánto.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FLASHWINFO
{
    public uint cbSize;
    public nint hwnd;
    public uint dwFlags, uCount, dwTimeout;
}
