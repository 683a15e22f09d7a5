/*
 * Holds the product-facing text. Constants hold fixed wording, and small functions build sentences
 * from a ProductInfo's display name, ADVANCED name, version, edition and buy details.
 * InstallStatus chooses among three sentences by comparing the installed version with this
 * product's version through VersionText. VersionText reads loose version strings into four-part
 * Version values, so the comparison is numeric part by part rather than by characters.
 */
namespace Valnovik.Common;

// All product-facing wording lives here, in one place. Functions take the product so they stay
// reusable. ADVANCED and VALNOVIK are proper nouns; every other string is sentence case.
public static class Wording
{
    // ---- Shared
    public const string SupportButton = "Support VALNOVIK \u2665";
    public const string BuyAdvancedButton = "Buy ADVANCED \u2605";
    public const string SeeEverything = "See everything in ADVANCED";
    public const string NotNow = "Not now";
    public const string Close = "Close";
    public const string Cancel = "Cancel";
    public const string Ok = "OK";
    public const string AdvancedTag = "ADVANCED";
    public const string SupportCaption = "Support VALNOVIK";
    public const string MadeBy = "Made by VALNOVIK";
    public const string LinkFailedHeading = "Couldn't open your web browser";

    // ---- Binding helpers (take the product so one shell can serve many)
    public static string BuyProductAdvanced(ProductInfo p) => "Buy " + p.AdvancedName + "…";
    public static string LockedHeading(ProductInfo p, LockedFeature f) => $"{f.Title} is part of {p.AdvancedName}";
    public static string LockedTooltip(ProductInfo p, LockedFeature f) => $"{f.Title} — part of {p.AdvancedName}";
    public static string AdvancedTitle(ProductInfo p) => p.AdvancedName;
    public static string AdvancedFooter(ProductInfo p) => p.DisplayName + " stays free, with or without ADVANCED.";
    public static string AdvancedListHeading(ProductInfo p) => "What it adds to " + p.DisplayName;
    public static string SupportHeading(ProductInfo p) => "Thank you for using " + p.DisplayName;
    public static string SupportText(ProductInfo p) => p.DisplayName + " is free. If it saves you time, supporting VALNOVIK helps keep it free.";
    public static string AboutCaption(ProductInfo p) => "About " + p.DisplayName;

    /// <summary>
    /// The edition check ignores case, so an edition of "basic" or "BASIC" also gets the
    /// free-edition suffix.
    /// </summary>
    public static string VersionLine(ProductInfo p) =>
        p.Edition.Equals("Basic", StringComparison.OrdinalIgnoreCase)
            ? $"Version {p.Version} \u00B7 the free edition"
            : $"Version {p.Version}";

    /// <summary>
    /// The address goes on a line of its own after the sentence, so it can be read and typed apart
    /// from the wording.
    /// </summary>
    public static string LinkFailedText(string url) =>
        "To see this page, open your browser and go to:\n" + url;

    // ---- Install
    public const string DesktopShortcutBox = "Add a desktop shortcut";
    public const string InstallButton = "Install";
    public const string JustOpenButton = "Just open it";
    public const string InstallingText = "This takes a few seconds.";
    public const string CloseAndContinue = "Close it and continue";
    public const string DiskFull = "There isn't enough free space on this PC's drive.";

    public static string InstallCaption(ProductInfo p) => "Install " + p.DisplayName;
    public static string InstallHeading(ProductInfo p) => $"Install {p.DisplayName} on this PC";

    public static string InstallText(ProductInfo p) =>
        p.DisplayName + " will be in your Start menu and in Settings › Apps, like your other apps. "
        + "It's installed just for you, so no administrator password is needed.";

    /// <summary>The install screen knows which build it already holds, and says what this one does to it.</summary>
    public static string? InstallStatus(ProductInfo p, string? installedVersion)
    {
        // Null, empty or whitespace-only text means no installed version is known, and the
        // function returns null instead of a sentence.
        if (string.IsNullOrWhiteSpace(installedVersion))
        {
            return null;
        }

        var order = VersionText.Compare(installedVersion, p.Version);
        if (order < 0)
        {
            return $"Version {installedVersion} is installed now. Installing updates it to {p.Version} and keeps your settings.";
        }

        // Zero means the same version is being reinstalled; a positive result means the installed
        // copy is newer, so the text warns that it will be replaced.
        return order == 0
            ? "This version is already installed. Installing again puts a fresh copy in place and keeps your settings."
            : $"A newer version ({installedVersion}) is installed now. Installing replaces it with this version, {p.Version}.";
    }
    public static string Installing(ProductInfo p) => "Installing " + p.DisplayName + "…";
    public static string ClosingApp(ProductInfo p) => "Closing " + p.DisplayName + "…";
    public static string AppIsOpenHeading(ProductInfo p) => p.DisplayName + " is open";

    public static string AppIsOpenText(ProductInfo p) =>
        p.DisplayName + " needs to close first. If you have unsaved work in it, save it before you continue.";

    public static string AppDidNotClose(ProductInfo p) => p.DisplayName + " didn't close. Close it yourself, then try again.";
    public static string FilesInUse(ProductInfo p) => $"Another program is using {p.DisplayName}'s files. Close {p.DisplayName}, then try again.";
    public static string InstalledButNotStarted(ProductInfo p) => p.DisplayName + " is installed. Open it from the Start menu.";
    public static string InstallFailedHeading(ProductInfo p) => "Couldn't install " + p.DisplayName;
    /// <summary>
    /// The hint quotes the same words as JustOpenButton, so the two strings have to change
    /// together.
    /// </summary>
    public static string InstallFailedText(string reason) => reason + "\n\nYou can still use it without installing: choose \"Just open it\".";

    // ---- Uninstall
    public const string RemoveSettingsBox = "Also remove my settings";
    public const string UninstallButton = "Uninstall";

    public static string UninstallCaption(ProductInfo p) => "Uninstall " + p.DisplayName;
    public static string UninstallHeading(ProductInfo p) => "Remove " + p.DisplayName + " from this PC?";

    public static string UninstallText(ProductInfo p) =>
        "This removes " + p.DisplayName + " and its shortcuts. Your settings stay, in case you install "
        + "it again, unless you tick the box below.";

    public static string UninstallFailedHeading(ProductInfo p) => "Couldn't fully remove " + p.DisplayName;
}

/// <summary>Compares two version strings part by part. Missing parts count as zero, and text that
/// can't be read as a version counts as 0.0.0.0.</summary>
public static class VersionText
{
    /// <returns>Less than zero if <paramref name="a"/> is older, zero if equal, greater if newer.</returns>
    public static int Compare(string a, string b) => Parse(a).CompareTo(Parse(b));

    private static Version Parse(string? text)
    {
        // Null is treated as empty and surrounding whitespace is removed. Empty text becomes ".0",
        // which does not parse, so it ends up as 0.0.0.0.
        var trimmed = (text ?? "").Trim();
        return Version.TryParse(trimmed.Contains(".") ? trimmed : trimmed + ".0", out var version)
            ? new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0))
            : new Version(0, 0, 0, 0);
    }
}
