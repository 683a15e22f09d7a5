// TextFlow.cs - The Unicode reading direction a run of text reads in.

namespace Valnovik.Common;

/// <summary>The Unicode reading direction of a run of text.</summary>
public enum TextFlow
{
    /// <summary>No strong direction.</summary>
    Neutral,
    /// <summary>Left to right.</summary>
    LeftToRight,
    /// <summary>Right to left.</summary>
    RightToLeft,
}
