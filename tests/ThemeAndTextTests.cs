/*
 * Checks that the theme follows the user's light or dark app setting in the registry, and that
 * text boxes and strings take their reading direction from their first strong character. The theme
 * test writes the setting, applies the theme and checks the colours of a tag and an accent button.
 * It then removes the value and calls the private preference handler to restyle the same controls.
 */
using Microsoft.Win32;
using Xunit;

namespace Valnovik.Common.Tests;

/// <summary>
/// The base Dispose runs Ui.Finish, so an exception recorded inside a window fails the test.
/// </summary>
public class ThemeAndTextTests : WindowTest
{
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    [Fact]
    public void AppsUseLightTheme_picks_the_palette_and_a_change_restyles_tags_and_accent_buttons()
    {
        using var key = Registry.CurrentUser.CreateSubKey(Personalize);
        try
        {
            key.SetValue("AppsUseLightTheme", 0, RegistryValueKind.DWord);
            ValnovikTheme.Apply();
            var tag = LockedUi.Tag();
            var button = Ui.Catalog().BuyAdvancedButton();
            var dark = ThemePalette.For(true);
            Assert.True(ValnovikTheme.IsDark);
            Assert.Equal(ValnovikTheme.ToColor(dark.Accent), button.BackColor);
            Assert.Equal(ValnovikTheme.ToColor(dark.OnAccent), button.ForeColor);
            Assert.Equal(ValnovikTheme.ToColor(dark.TagFill), tag.BackColor);

            // No value at all reads as light, as 1 does.
            key.DeleteValue("AppsUseLightTheme");
            // The private handler is called directly through reflection, with a null sender and
            // the General category, instead of waiting for a system event.
            typeof(ValnovikTheme).GetMethod("OnUserPreferenceChanged", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                .Invoke(null, [null, new UserPreferenceChangedEventArgs(UserPreferenceCategory.General)]);
            var light = ThemePalette.For(false);
            Assert.False(ValnovikTheme.IsDark);
            Assert.Equal(ValnovikTheme.ToColor(light.Accent), button.BackColor);
            Assert.Equal(ValnovikTheme.ToColor(light.TagFill), tag.BackColor);
            Assert.Equal(ValnovikTheme.ToColor(light.AccentText), tag.ForeColor);
        }
        finally
        {
            // The finally block removes the key, even if it is already gone, and reapplies the
            // theme.
            Registry.CurrentUser.DeleteSubKeyTree(Personalize, throwOnMissingSubKey: false);
            ValnovikTheme.Apply();
        }
    }

    [Fact]
    public void A_followed_box_turns_right_to_left_with_Hebrew_or_Arabic_and_back_with_Latin_keeping_the_selection()
    {
        using var form = new Form();
        var box = new TextBox { Text = "abc def" };
        form.Controls.Add(box);
        form.Show();
        RtlText.Follow(box);
        // Follow runs before the selection is set, and Apply must keep that selection of 2 and 3.
        box.Select(2, 3);

        RtlText.Apply(box, "שלום");
        Assert.Equal(RightToLeft.Yes, box.RightToLeft);
        Assert.Equal((2, 3), (box.SelectionStart, box.SelectionLength));

        // Here the first strong character is the Latin H, so the Hebrew after it does not make the
        // box right-to-left.
        box.Text = "Hello שלום";
        Assert.Equal(RightToLeft.No, box.RightToLeft);
        box.Text = "مرحبا";
        Assert.Equal(RightToLeft.Yes, box.RightToLeft);
    }

    [Fact]
    public void The_first_strong_character_decides_and_digits_spaces_and_punctuation_are_skipped()
    {
        Assert.Equal(TextFlow.RightToLeft, TextDirection.Scan("  12, (!) שלום abc"));
        Assert.Equal(TextFlow.LeftToRight, TextDirection.Scan("3. abc שלום"));
        // U+200F, the right-to-left mark, counts as strong.
        Assert.Equal(TextFlow.RightToLeft, TextDirection.Scan("\u200F1 abc"));
        // U+10900 lies outside the BMP, so Scan must read a surrogate pair as one character.
        Assert.Equal(TextFlow.RightToLeft, TextDirection.Scan("\U00010900"));
        Assert.Equal(TextFlow.LeftToRight, TextDirection.Scan("Ωμέγα"));
        // The Arabic-Indic digits U+0660 and U+0661 are weak characters, so on their own they
        // leave the text left-to-right.
        foreach (var none in new[] { null, "", "123 ,.!?", "\u0660\u0661" })
            Assert.False(TextDirection.IsRightToLeft(none), none);
    }
}
