namespace Valnovik.Common;

/// <summary>Where one product lives for the current user; none of it needs an administrator.</summary>
public sealed class AppPaths
{
    private const string Vendor = "Valnovik";

    private AppPaths(ProductInfo product)
    {
        Product = product;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        InstallDir = Path.Combine(local, "Programs", Vendor, product.DisplayName);
        InstalledExe = Path.Combine(InstallDir, product.ExeName);
        PayloadManifest = Path.Combine(InstallDir, "payload.txt");
        SettingsDir = Path.Combine(roaming, Vendor, product.DisplayName);
        LocalDataDir = Path.Combine(local, Vendor, product.DisplayName);
        // Where Windows keeps the user's Start menu programs; taken from ApplicationData, so it is a real folder everywhere.
        var programs = Path.Combine(roaming, "Microsoft", "Windows", "Start Menu", "Programs");
        StartMenuDir = Path.Combine(programs, product.DisplayName);
        StartMenuShortcut = Path.Combine(StartMenuDir, product.DisplayName + ".lnk");
        DesktopShortcut = desktop.Length == 0 ? null : Path.Combine(desktop, product.DisplayName + ".lnk");
        UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + product.AppUserModelId;

        FormerExes = product.FormerNames.Select(name => Path.Combine(InstallDir, name + ".exe")).ToArray();
        FormerStartMenuShortcuts = product.FormerNames.Select(name => Path.Combine(programs, name, name + ".lnk")).ToArray();
        FormerDesktopShortcuts = desktop.Length == 0
            ? []
            : product.FormerNames.Select(name => Path.Combine(desktop, name + ".lnk")).ToArray();
    }

    public ProductInfo Product { get; }
    public string InstallDir { get; }
    public string InstalledExe { get; }
    /// <summary>The list of files that the payload put into InstallDir.</summary>
    public string PayloadManifest { get; }
    public string SettingsDir { get; }
    public string LocalDataDir { get; }
    public string StartMenuDir { get; }
    public string StartMenuShortcut { get; }
    /// <summary>Null where the user has no desktop folder.</summary>
    public string? DesktopShortcut { get; }
    /// <summary>The Settings › Apps entry, under HKEY_CURRENT_USER.</summary>
    public string UninstallKey { get; }
    public IReadOnlyList<string> FormerExes { get; }
    public IReadOnlyList<string> FormerStartMenuShortcuts { get; }
    public IReadOnlyList<string> FormerDesktopShortcuts { get; }

    public static AppPaths ForCurrentUser(ProductInfo product) => new(product);

    public bool IsInstalledCopy(string exe) => SamePath(exe, InstalledExe);

    /// <summary>The same full path, case ignored as on Windows.</summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>The folder itself or anything below it.</summary>
    public static bool IsInside(string path, string folder)
    {
        var full = Full(path);
        var root = Full(folder);
        return full.Equals(root, StringComparison.OrdinalIgnoreCase)
               || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string Full(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
