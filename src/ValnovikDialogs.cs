using System.Drawing;
using System.Windows.Forms;

namespace Valnovik.Common;

/// <summary>
/// Every VALNOVIK dialog goes through these TaskDialogs, with one consistent icon: the app's own.
/// </summary>
public static class ValnovikDialogs
{
    /// <summary>
    /// Set only while ShowLocked runs. The finally always clears it, so a throw from the dialog or
    /// a follow-up doesn't block locked dialogs for the rest of the session.
    /// </summary>
    private static bool _lockedShowing;

    /// <summary>Names the feature, says why it's locked and offers the buy page or the
    /// ADVANCED window. The single-flight guard keeps only one such dialog open.</summary>
    public static void ShowLocked(IWin32Window owner, AdvancedCatalog catalog, string featureId)
    {
        var feature = catalog.Get(featureId);
        // A second request while one is open is dropped, not queued.
        if (_lockedShowing) return; // one at a time
        _lockedShowing = true;
        try
        {
            var product = catalog.Product;
            var buy = new TaskDialogButton(Wording.BuyProductAdvanced(product), enabled: true, allowCloseDialog: true);
            var all = new TaskDialogButton(Wording.SeeEverything, allowCloseDialog: true);
            var later = new TaskDialogButton(Wording.NotNow, allowCloseDialog: true);
            var page = new TaskDialogPage
            {
                Caption = product.DisplayName,
                Heading = Wording.LockedHeading(product, feature),
                Text = feature.Detail,
                Icon = AppTaskIcon(),
            };
            page.Buttons.Add(buy);
            page.Buttons.Add(all);
            page.Buttons.Add(later);
            // Enter picks buy.
            page.DefaultButton = buy;
            // Esc and the close box are allowed. They return a button that matches none of the
            // three, so nothing follows.
            page.AllowCancel = true;
            page.SizeToContent = true;

            // The returned button is compared by reference with the instances created above.
            var result = Show(owner, page);
            // Still inside the try, so the guard stays set until the browser or ADVANCED window
            // call returns.
            if (result == buy)
                Browser.OpenBuy(product, owner);
            else if (result == all)
                AdvancedWindow.ShowFor(owner, catalog);
        }
        finally { _lockedShowing = false; }
    }

    /// <summary>The voluntary support dialog — "support VALNOVIK", never the product name.</summary>
    public static void ShowSupport(IWin32Window owner, ProductInfo product)
    {
        var support = new TaskDialogButton(Wording.SupportButton, enabled: true, allowCloseDialog: true);
        var later = new TaskDialogButton(Wording.NotNow, allowCloseDialog: true);
        var page = new TaskDialogPage
        {
            Caption = Wording.SupportCaption,
            Heading = Wording.SupportHeading(product),
            Text = Wording.SupportText(product),
            Icon = AppTaskIcon(),
        };
        page.Buttons.Add(support);
        page.Buttons.Add(later);
        page.DefaultButton = support;
        page.AllowCancel = true;
        if (Show(owner, page) == support)
            Browser.OpenSupport(owner);
    }

    /// <summary>Standard About: real version, the app's description, the support button
    /// and the ADVANCED window.</summary>
    public static void ShowAbout(IWin32Window owner, AdvancedCatalog catalog, string description)
    {
        var product = catalog.Product;
        var support = new TaskDialogButton(Wording.SupportButton, allowCloseDialog: true);
        var all = new TaskDialogButton(Wording.SeeEverything, allowCloseDialog: true);
        var close = new TaskDialogButton(Wording.Close, enabled: true, allowCloseDialog: true);
        var page = new TaskDialogPage
        {
            Caption = Wording.AboutCaption(product),
            Heading = product.DisplayName,
            Text = Wording.VersionLine(product) + "\n\n" + description,
            Footnote = new TaskDialogFootnote("Made by VALNOVIK · <a href=\"https://valnovik.example\">valnovik.example</a>"),
            EnableLinks = true,
            Icon = AppTaskIcon(),
        };
        page.Buttons.Add(support);
        page.Buttons.Add(all);
        page.Buttons.Add(close);
        // Here Enter only closes, unlike the locked and support dialogs, which default to their
        // action.
        page.DefaultButton = close;
        page.AllowCancel = true;
        // EnableLinks is what makes the footnote anchor clickable; this handler decides what a
        // click does.
        page.LinkClicked += (_, e) =>
        {
            // Only hrefs that pass IsWebAddress are opened; any other href is ignored.
            if (ValnovikLinks.IsWebAddress(e.LinkHref))
                Browser.Open(e.LinkHref, owner);
        };

        var result = Show(owner, page);
        if (result == support)
            Browser.OpenSupport(owner);
        else if (result == all)
            AdvancedWindow.ShowFor(owner, catalog);
    }

    /// <summary>A plain TaskDialog with a single OK button.</summary>
    public static void Note(IWin32Window? owner, string caption, string heading, string text,
        TaskDialogIcon? icon = null)
    {
        // A null icon means the information icon.
        var page = new TaskDialogPage { Caption = caption, Heading = heading, Text = text, Icon = icon ?? TaskDialogIcon.Information };
        page.Buttons.Add(new TaskDialogButton(Wording.Ok, enabled: true, allowCloseDialog: true));
        page.AllowCancel = true;
        // The result is ignored: OK and cancel both just close.
        Show(owner, page);
    }

    /// <summary>Shows centered on the owner when there is one, otherwise centered on the
    /// screen.</summary>
    public static TaskDialogButton Show(IWin32Window? owner, TaskDialogPage page) =>
        owner is not null
            ? TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner)
            : TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen);

    /// <summary>The app's own icon at the system icon size; falls back to the information
    /// icon when there is none.</summary>
    public static TaskDialogIcon AppTaskIcon()
    {
        // Scales with DPI, e.g. 32 at 96 DPI and 48 at 144 DPI.
        var icon = AppIcon.Get(SystemInformation.IconSize.Width);
        return icon is not null ? new TaskDialogIcon(icon) : TaskDialogIcon.Information;
    }
}
