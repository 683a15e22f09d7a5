/*
 * Wraps the Win32 calls these files use: two private imports sit behind LongPath and
 * UseDarkTitleBar, and five more are exposed as they are.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Valnovik.Common;

/// <summary>The Win32 calls of these files.</summary>
internal static class ValnovikNative
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    /// <summary>The path with every short (8.3) name spelled out; the path itself when that fails.</summary>
    public static string LongPath(string path)
    {
        var buffer = new StringBuilder(260);
        var length = GetLongPathNameW(path, buffer, (uint)buffer.Capacity);
        // A too-small buffer makes the call return the size it needs, counting the terminating
        // NUL. A 300-character long path first returns 301, the buffer grows to 301, and the
        // second call copies it and returns 300.
        if (length > buffer.Capacity)
        {
            buffer.Capacity = (int)length;
            length = GetLongPathNameW(path, buffer, length);
        }
        // Zero means the call failed, for instance on a path that doesn't exist. A second
        // too-small answer also falls back to the path as given.
        return length == 0 || length > buffer.Capacity ? path : buffer.ToString();
    }

    /// <summary>Gives the title bar the dark or the light frame.</summary>
    public static void UseDarkTitleBar(IntPtr window, bool dark)
    {
        var value = dark ? 1 : 0;
        // The returned HRESULT is ignored, so a failed call throws nothing.
        DwmSetWindowAttribute(window, DwmwaUseImmersiveDarkMode, ref value, sizeof(int));
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetLongPathNameW(string shortPath, StringBuilder longPath, uint size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr window);
}
