using System.Globalization;

namespace Valnovik.Common;

/// <summary>The reading direction of text, decided by its first strong character.</summary>
public static class TextDirection
{
    public static bool IsRightToLeft(string? text) => Scan(text) == TextFlow.RightToLeft;

    /// <summary>The direction of the first character that has one; digits, spaces and punctuation have none.</summary>
    public static TextFlow Scan(string? text)
    {
        for (var i = 0; i < (text?.Length ?? 0); i += char.IsSurrogatePair(text!, i) ? 2 : 1)
        {
            var flow = Of(char.ConvertToUtf32(text!, i), CharUnicodeInfo.GetUnicodeCategory(text!, i));
            if (flow != TextFlow.Neutral) return flow;
        }
        return TextFlow.Neutral;
    }

    private static TextFlow Of(int codePoint, UnicodeCategory category)
    {
        switch (codePoint)
        {
            // Right-to-left mark, Arabic letter mark, embedding, override and isolate.
            case 0x200F or 0x061C or 0x202B or 0x202E or 0x2067:
                return TextFlow.RightToLeft;
            case 0x200E or 0x202A or 0x202D or 0x2066:
                return TextFlow.LeftToRight;
        }
        if (category is not (UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter))
            return TextFlow.Neutral;
        // Hebrew, Arabic, Syriac, Thaana, NKo, Samaritan, Mandaic and their presentation forms, and the
        // right-to-left scripts beyond the Basic Multilingual Plane.
        var rightToLeft = codePoint is (>= 0x0590 and <= 0x08FF) or (>= 0xFB1D and <= 0xFDFF) or (>= 0xFE70 and <= 0xFEFF)
            or (>= 0x10800 and <= 0x10FFF) or (>= 0x1E800 and <= 0x1EFFF);
        return rightToLeft ? TextFlow.RightToLeft : TextFlow.LeftToRight;
    }
}
