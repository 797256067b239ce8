using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LuckyCharm;

// The few Windows calls that WPF does not wrap.
static class Native
{
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("kernel32.dll")]
    static extern int GetCurrentPackageFullName(ref uint length, nint name);

    /// <summary>
    /// Paints the window's title bar dark or light to match the app, through
    /// DWMWA_USE_IMMERSIVE_DARK_MODE (20). Windows that lack it leave the bar as it is.
    /// </summary>
    public static void DarkTitleBar(Window window, bool dark)
    {
        int value = dark ? 1 : 0;
        DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 20, ref value, sizeof(int));
    }

    /// <summary>
    /// True only for a process with package identity (a Store install). Asked for the name with an
    /// empty buffer, such a process answers ERROR_INSUFFICIENT_BUFFER (122); any other process
    /// answers APPMODEL_ERROR_NO_PACKAGE.
    /// </summary>
    public static bool Packaged()
    {
        uint length = 0;
        return GetCurrentPackageFullName(ref length, 0) == 122;
    }
}
