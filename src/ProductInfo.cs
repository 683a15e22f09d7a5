using System.Reflection;

namespace Valnovik.Common;

/// <summary>
/// One product's facts, set in its build file (Product, Version and AssemblyMetadata items) and read from
/// the program that these files are compiled into, so no product needs code for them.
/// </summary>
public sealed class ProductInfo
{
    internal ProductInfo(Assembly program)
    {
        string Metadata(string key) =>
            program.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value ?? "";

        DisplayName = program.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? program.GetName().Name;
        // The build may add "+commit" to the informational version; the version people see stops before it.
        Version = (program.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? program.GetName().Version.ToString()).Split('+')[0];
        Edition = Metadata("Edition");
        AdvancedName = Metadata("AdvancedName");
        BuyUrl = Metadata("BuyUrl");
        AppUserModelId = Metadata("AppUserModelId");
        ExeName = program.GetName().Name + ".exe";
        FormerNames = Metadata("FormerNames").Split([';'], StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToArray();
    }

    public string DisplayName { get; }
    public string Version { get; }
    /// <summary>"Basic" for the free edition.</summary>
    public string Edition { get; }
    public string AdvancedName { get; }
    public string BuyUrl { get; }
    /// <summary>The taskbar and Start menu identity; also names the single-instance objects and the Apps entry.</summary>
    public string AppUserModelId { get; }
    /// <summary>The installed program's file name.</summary>
    public string ExeName { get; }
    /// <summary>Display names the product had before; an installer removes what it left under them.</summary>
    public IReadOnlyList<string> FormerNames { get; }

    /// <summary>The facts of the program these files are part of, also when it was loaded from memory.</summary>
    public static ProductInfo Load() => new(typeof(ProductInfo).Assembly);
}
