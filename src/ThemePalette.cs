/*
 * Holds the light and dark colour sets, each colour an opaque 0xAARRGGBB value whose alpha byte is
 * FF. For hands out one of two shared instances rather than building a palette per call.
 */
namespace Valnovik.Common;

/// <summary>The shared palette, light and dark, as 0xAARRGGBB values.</summary>
public sealed class ThemePalette(uint accent, uint onAccent, uint accentText, uint subtleText, uint tagFill, uint accentHover)
{
    private static readonly ThemePalette Light = new(
        accent: 0xFF2060C0, onAccent: 0xFFFFFFFF, accentText: 0xFF1A56B0,
        subtleText: 0xFF5A6270, tagFill: 0xFFE3ECFA, accentHover: 0xFF1A4FA0);

    private static readonly ThemePalette Dark = new(
        accent: 0xFF2F6FD6, onAccent: 0xFFFFFFFF, accentText: 0xFF8AB4F8,
        subtleText: 0xFFA8B0BC, tagFill: 0xFF243248, accentHover: 0xFF4580E0);

    public uint Accent { get; } = accent;
    /// <summary>Text on the accent colour.</summary>
    public uint OnAccent { get; } = onAccent;
    public uint AccentText { get; } = accentText;
    public uint SubtleText { get; } = subtleText;
    public uint TagFill { get; } = tagFill;
    public uint AccentHover { get; } = accentHover;

    /// <summary>
    /// The same flag always returns the same instance, so two calls can be compared by reference.
    /// </summary>
    public static ThemePalette For(bool dark) => dark ? Dark : Light;
}
