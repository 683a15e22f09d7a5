namespace Valnovik.Common;

/// <summary>One product's ADVANCED features, built by the product in code and passed in.</summary>
public sealed class AdvancedCatalog(ProductInfo product, string pitch, params AdvancedGroup[] groups)
{
    public ProductInfo Product { get; } = product;
    /// <summary>The line under the ADVANCED window's title; may be empty.</summary>
    public string Pitch { get; } = pitch;
    public IReadOnlyList<AdvancedGroup> Groups { get; } = groups;

    /// <summary>The feature with this id. An id the catalog doesn't hold is a programming error and throws.</summary>
    public LockedFeature Get(string featureId) =>
        Groups.SelectMany(g => g.Features).FirstOrDefault(f => f.Id == featureId)
        ?? throw new ArgumentException($"{Product.AdvancedName} has no feature \"{featureId}\".", nameof(featureId));
}

/// <summary>Features listed together in the ADVANCED window, under a title, or none when it is empty.</summary>
public sealed class AdvancedGroup(string title, params LockedFeature[] features)
{
    public string Title { get; } = title;
    public IReadOnlyList<LockedFeature> Features { get; } = features;
}

/// <summary>A feature that only ADVANCED unlocks.</summary>
public sealed class LockedFeature(string id, string title, string detail)
{
    public string Id { get; } = id;
    public string Title { get; } = title;
    public string Detail { get; } = detail;
}
