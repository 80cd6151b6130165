using System.Runtime.InteropServices;

namespace TaldaRix;

internal static class NativeMethods
{
    const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll")]
    static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    /// <summary>Fenêtre invisible dans les captures d'écran (Windows 10 2004 et suivants).</summary>
    public static void ExcludeFromCapture(IntPtr hwnd)
    {
        // Without user32 (Mono on Linux) the window simply stays capturable.
        try { SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
