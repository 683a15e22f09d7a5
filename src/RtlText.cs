namespace Valnovik.Common;

/// <summary>
/// Keeps a control oriented the way what's in it reads: right to left when the text reads right to
/// left, left to right otherwise, so the direction changes whenever the text does.
/// </summary>
public static class RtlText
{
    /// <summary>
    /// Sets the direction <paramref name="control"/> should have to show <paramref name="text"/>, and changes it
    /// only when it differs.
    /// </summary>
    public static void Apply(Control control, string? text)
    {
        // Null or empty text gives left to right.
        var direction = TextDirection.IsRightToLeft(text) ? RightToLeft.Yes : RightToLeft.No;
        if (control.RightToLeft == direction)
        {
            return;
        }

        // Changing the direction loses the selection and focus, so both are put back afterwards.
        var box = control as TextBoxBase;
        // Only text boxes have a selection to keep; other controls just get their focus back.
        var start = box?.SelectionStart ?? 0;
        var length = box?.SelectionLength ?? 0;
        var hadFocus = control.Focused;

        control.RightToLeft = direction;

        box?.Select(start, length);
        if (hadFocus)
        {
            control.Focus();
        }
    }

    /// <summary>Keeps <paramref name="box"/> oriented as its content reads, for the rest of its life.</summary>
    public static void Follow(TextBoxBase box)
    {
        Apply(box, box.Text);
        // Runs on every edit, but Apply returns early unless the direction actually flips.
        box.TextChanged += (_, _) => Apply(box, box.Text);
    }
}
