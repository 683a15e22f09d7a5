using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Valnovik.Common;

/// <summary>
/// Light/dark + high contrast from the shared palette (<see cref="ThemePalette"/>).
/// The effective palette is live: a system preference change repaints controls and
/// title bars.
/// </summary>
public static class ValnovikTheme
{
    /// <summary>
    /// AppsUseLightTheme under this key is 0 for dark and 1 for light.
    /// </summary>
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Null until Apply or the first IsDark read. The preference handler refreshes it afterwards.
    /// </summary>
    private static bool? _dark;
    /// <summary>
    /// Makes repeat Apply calls refresh the cache without subscribing twice.
    /// </summary>
    private static bool _listening;

    /// <summary>Raised after a relevant UserPreferenceChanged. Forms re-derive their
    /// paints from this.</summary>
    public static event EventHandler? Changed;

    /// <summary>Whether high contrast mode is active (live: recomputed from SystemInformation).</summary>
    public static bool IsHighContrast => SystemInformation.HighContrast;

    /// <summary>Whether dark mode is active (Settings: AppsUseLightTheme, cached — the
    /// event handler keeps it current).</summary>
    public static bool IsDark => _dark ??= ReadIsDark();

    /// <summary>The active palette for the current light/dark mode.</summary>
    public static ThemePalette Palette => ThemePalette.For(IsDark);

    /// <summary>The active colors as GDI-friendly values (live).</summary>
    public static Color Accent => ToColor(Palette.Accent);
    public static Color OnAccent => ToColor(Palette.OnAccent);
    /// <summary>
    /// In high contrast, text and tag colors come from SystemColors so the user's scheme wins over
    /// the palette.
    /// </summary>
    public static Color AccentText => IsHighContrast ? SystemColors.HotTrack : ToColor(Palette.AccentText);
    public static Color SubtleText => IsHighContrast ? SystemColors.ControlText : ToColor(Palette.SubtleText);
    public static Color TagFill => IsHighContrast ? SystemColors.Control : ToColor(Palette.TagFill);

    /// <summary>
    /// Reinterprets the bits: 0xFF2060C0 becomes a negative int, read back as alpha 255, R 0x20, G
    /// 0x60, B 0xC0.
    /// </summary>
    public static Color ToColor(uint argb) => Color.FromArgb((int)argb);

    /// <summary>
    /// Applies the app-level color mode (title bars, menus, common dialogs) and starts
    /// following system preferences live. Call once, before any form is shown.
    /// </summary>
    public static void Apply()
    {
        _dark = ReadIsDark();
        // Must run before the first form is created to affect title bars, menus and common
        // dialogs.
        Application.SetColorMode(SystemColorMode.System);
        if (_listening) return;
        _listening = true;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    /// <summary>
    /// Current dark mode. A missing value or registry trouble means light.
    /// </summary>
    public static bool ReadIsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // Only a DWORD 0 means dark. A missing key or value, or another type, reads as light.
            return key?.GetValue("AppsUseLightTheme") is int value && value == 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                  or UnauthorizedAccessException or System.IO.IOException)
        {
            // Only these three exception types mean light; any other exception propagates.
            return false;
        }
    }

    /// <summary>An accent button: theme colors on a flat button — and the standard button
    /// in high contrast, so the system colors win.</summary>
    public static void StyleAccentButton(Button button)
    {
        if (IsHighContrast)
        {
            // Returns before BackColor, ForeColor and hover colors are set, so the system draws
            // the button.
            button.FlatStyle = FlatStyle.Standard;
            button.UseVisualStyleBackColor = true;
            return;
        }

        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Accent;
        button.ForeColor = OnAccent;
        button.FlatAppearance.MouseOverBackColor = ToColor(Palette.AccentHover);
        button.FlatAppearance.MouseDownBackColor = ToColor(Palette.AccentHover);
        // Bolded only once, so repeated restyles don't stack new fonts.
        if (!button.Font.Bold)
            button.Font = new Font(button.Font, FontStyle.Bold);
    }

    /// <summary>
    /// Keeps the form's native title bar matching the live palette and repaints it whenever
    /// the palette changes. Unsubscribes when the form is disposed so a closed window never
    /// gets repainted by a later change.
    /// </summary>
    public static void FollowInTitleBar(Form form)
    {
        void ApplyTo() => ValnovikNative.UseDarkTitleBar(form.Handle, IsDark);
        // The handle may exist already or come later. It can also be recreated, which drops the
        // title bar setting, hence both paths.
        if (form.IsHandleCreated) ApplyTo();
        form.HandleCreated += (_, _) => ApplyTo();
        void OnChanged(object? sender, EventArgs e)
        {
            // Changed can fire after the form closes; BeginInvoke needs a live handle.
            if (form.IsDisposed || !form.IsHandleCreated) return;
            form.BeginInvoke(ApplyTo); // repaint on the window's own thread
        }
        Changed += OnChanged;
        // Changed is static, so without this the closed form would stay referenced and keep
        // receiving calls.
        form.Disposed += (_, _) => Changed -= OnChanged;
    }

    private static void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Accessibility covers high contrast; the others cover theme and color changes.
        if (e.Category is not (UserPreferenceCategory.Accessibility or UserPreferenceCategory.Color
             or UserPreferenceCategory.General or UserPreferenceCategory.VisualStyle))
            return;
        // Skip when dark/light is unchanged, except for accessibility changes.
        var dark = ReadIsDark();
        // Accessibility passes even with dark unchanged, since toggling high contrast alone
        // changes the effective colors.
        if (dark == _dark && e.Category != UserPreferenceCategory.Accessibility) return;
        _dark = dark;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
