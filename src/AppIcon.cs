using System.ComponentModel;

namespace Valnovik.Common;

public static class AppIcon
{
    /// <summary>The icon linked into this program at the given size, or null if it can't be read.</summary>
    public static Icon? Get(int size)
    {
        // The icon is read from this process's own executable.
        var path = Environment.ProcessPath;
        // ProcessPath can be null, for example when the host path is unknown.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        try
        {
            // Index 0 is the first icon in the executable.
            return Icon.ExtractIcon(path, 0, size);
        }
        catch (Exception error) when (error is ArgumentException or IOException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>A window's icon: the linked one, or the stock application icon if it can't be read.</summary>
    public static Icon ForWindow() => Get(SystemInformation.IconSize.Width) ?? SystemIcons.Application;
}
