/*
 * Sets four DWM attributes on a WPF window's native handle to darken and recolour its title bar
 * and border; TitleBar must run after the native window exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FileSorter;

/// <summary>
/// Dark, on-palette native window chrome: DWM dark title bar with the app's
/// background / text / border colors (Windows 11; silently skipped on
/// anything older). Values are COLORREF - stored 0x00BBGGRR.
/// </summary>
internal static class DarkChrome
{
    /// <summary>Paints the native title bar dark and palette-matched. No-op off-Windows-11.</summary>
    public static void TitleBar(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // The handle stays zero until the native window has been created, for example before
            // the window is shown; in that case the call does nothing.
            if (hwnd == nint.Zero) return;
            int useDarkMode = 1;                // DWMWA_USE_IMMERSIVE_DARK_MODE
            int captionColor = 0x00200A06;      // DWMWA_CAPTION_COLOR: #060A20 as BGR
            int textColor = 0x00FFECE6;         // DWMWA_TEXT_COLOR: #E6ECFF as BGR
            int borderColor = 0x00613024;       // DWMWA_BORDER_COLOR: #243061 as BGR
            // Return codes are ignored, so a system that rejects one attribute keeps its default
            // for that part, and the remaining calls still run.
            DwmSetWindowAttribute(hwnd, 20, ref useDarkMode, sizeof(int));
            DwmSetWindowAttribute(hwnd, 35, ref captionColor, sizeof(int));
            DwmSetWindowAttribute(hwnd, 36, ref textColor, sizeof(int));
            DwmSetWindowAttribute(hwnd, 34, ref borderColor, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // not Windows, or no DWM - keep default chrome
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}
