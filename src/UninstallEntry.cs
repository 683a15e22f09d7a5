using System.Globalization;

namespace Valnovik.Common;

/// <summary>A value to write under a registry key: a string, or a DWORD.</summary>
public sealed class RegistryValue(string name, object value, bool isDword = false)
{
    public string Name { get; } = name;
    public object Value { get; } = value;
    public bool IsDword { get; } = isDword;
}

/// <summary>The Settings › Apps entry of an installed product.</summary>
public static class UninstallEntry
{
    public static IEnumerable<RegistryValue> Values(AppPaths paths, long bytes, DateTime now) =>
    [
        new("DisplayName", paths.Product.DisplayName),
        new("DisplayVersion", paths.Product.Version),
        new("Publisher", "VALNOVIK"),
        new("DisplayIcon", paths.InstalledExe),
        new("InstallLocation", paths.InstallDir),
        new("UninstallString", $"\"{paths.InstalledExe}\" --uninstall"),
        new("InstallDate", now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)),
        new("EstimatedSize", (int)((bytes + 1023) / 1024), isDword: true),
        new("NoModify", 1, isDword: true),
        new("NoRepair", 1, isDword: true),
    ];
}
