using System.Runtime.InteropServices;

namespace SelectOR;

/// <summary>Ayudas de los paneles de texto (el chat de la sala).</summary>
public static class LinkPane
{
    [DllImport("user32.dll")] static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>Lleva el texto a su última línea (WM_VSCROLL, SB_BOTTOM); sin user32, al cursor.</summary>
    public static void ScrollDown(RichTextBox box)
    {
        try { SendMessage(box.Handle, 0x115, 7, 0); }
        catch { box.ScrollToCaret(); }
    }
}
