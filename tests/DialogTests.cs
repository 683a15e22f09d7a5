/*
 * Drives the product's dialogs and the ADVANCED window through real forms. Each test first sets up
 * handlers for the windows it expects, then makes the call that opens them. The handlers read the
 * words shown, click a button and store what they found in locals. The asserts check those locals
 * once the call has returned. The last few tests check the plain helpers for wording, web
 * addresses and catalog lookups without any window.
 */
using Xunit;

namespace Valnovik.Common.Tests;

public class DialogTests : WindowTest
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a catalog of its own.
    /// </summary>
    private readonly AdvancedCatalog _catalog = Ui.Catalog();

    [Fact]
    public void Locked_button_shows_one_dialog_at_a_time_that_leads_to_the_ADVANCED_window()
    {
        using var owner = new Form();
        var button = _catalog.LockedButton("export");
        owner.Controls.Add(button);
        owner.Show();
        string? words = null;
        var second = false;
        var window = false;
        Ui.WhenDialog("is part of", dialog =>
        {
            words = Ui.Words(dialog);
            // Any plain Form other than this dialog and the owner would be a second dialog opened
            // by the next line. With required: false the test passes when none appears, and second
            // records whether one did.
            Ui.When(f => f != dialog && f.GetType() == typeof(Form) && f != owner, f => { second = true; f.Dispose(); }, required: false);
            // Asking for another locked feature while this dialog is open must not open a second
            // dialog, which the assert on second checks.
            ValnovikDialogs.ShowLocked(owner, _catalog, "sync");
            Ui.When(f => f is AdvancedWindow, f => { window = true; f.Close(); });
            Ui.Click(dialog, "See everything in ADVANCED");
        });

        // PerformClick returns only after the dialog and the window it led to have closed, so
        // words and window are set by the time the asserts run.
        button.PerformClick();

        Assert.Contains("Export to PDF is part of Test Product ADVANCED", words);
        Assert.Contains("Save any note as a PDF.", words);
        Assert.False(second);
        Assert.True(window);
    }

    [Fact]
    public void Buy_button_shows_the_catalog_wrapped_to_the_window_and_Buy_ends_at_the_buy_address()
    {
        using var owner = new Form();
        var button = _catalog.BuyAdvancedButton();
        owner.Controls.Add(button);
        owner.Show();
        string? words = null, note = null;
        var windows = 0;
        var fits = false;
        Ui.When(f => f is AdvancedWindow, window =>
        {
            words = Ui.Words(window);
            // A second ShowFor while one window is open must leave just one, so windows must be 1.
            AdvancedWindow.ShowFor(null, _catalog);
            windows = Application.OpenForms.OfType<AdvancedWindow>().Count();
            // Every control's right edge must lie within its parent's client width, which shows
            // the text wrapped to the window rather than running past it.
            fits = Ui.All(window).All(c => c.Right <= c.Parent.ClientSize.Width);
            // Clicking Buy is expected to end in the note shown when the address can't be opened,
            // and the note must carry the buy address on a line of its own.
            Ui.WhenDialog(Wording.LinkFailedHeading, dialog =>
            {
                note = Ui.Words(dialog);
                Ui.Click(dialog, "OK");
            });
            Ui.Click(window, "Buy Test Product ADVANCED…");
        });

        button.PerformClick();

        foreach (var text in new[] { "Test Product ADVANCED", "Everything for serious notes.", "SHARING", "Export to PDF",
                     "Save any note as a PDF.", "Note colours", "Valnovik Test Product stays free, with or without ADVANCED." })
            Assert.Contains(text, words);
        Assert.Equal(1, windows);
        Assert.True(fits);
        Assert.Contains("\nhttps://vendor.example/buy/test-product/", note);
        // Once Buy and its note are done, no ADVANCED window may be left open.
        Assert.Empty(Application.OpenForms.OfType<AdvancedWindow>());
    }

    [Fact]
    public void ShowSupport_thanks_and_opens_the_support_page()
    {
        string? thanks = null, note = null;
        Ui.WhenDialog("Thank you for using Valnovik Test Product", dialog =>
        {
            thanks = Ui.Words(dialog);
            Ui.WhenDialog(Wording.LinkFailedHeading, n =>
            {
                note = Ui.Words(n);
                Ui.Click(n, "OK");
            });
            Ui.Click(dialog, "Support VALNOVIK ♥");
        });

        // No owner is passed; null! only silences the nullable warning.
        ValnovikDialogs.ShowSupport(null!, ProductInfo.Load());

        Assert.Contains("supporting VALNOVIK helps keep it free", thanks);
        Assert.Contains("\nhttps://vendor.example/support/", note);
    }

    [Fact]
    public void About_shows_the_version_description_and_maker_and_leads_to_the_ADVANCED_window()
    {
        var item = _catalog.AboutMenuItem("Notes for tests.");
        string? caption = null, words = null;
        var window = false;
        Ui.WhenDialog("Notes for tests.", dialog =>
        {
            caption = dialog.Text;
            words = Ui.Words(dialog);
            Ui.When(f => f is AdvancedWindow, f => { window = true; f.Close(); });
            Ui.Click(dialog, "See everything in ADVANCED");
        });

        item.PerformClick();

        Assert.Equal("About Valnovik Test Product", caption);
        Assert.Contains("Version 2.0.0 · the free edition", words);
        Assert.Contains("Made by VALNOVIK · valnovik.example", words);
        Assert.True(window);
    }

    [Fact]
    public void Only_the_edition_Basic_in_any_case_is_called_the_free_edition()
    {
        Assert.Equal("Version 2.0.0 · the free edition", Wording.VersionLine(ProductInfo.Load()));
        // A program whose build sets no edition.
        var other = new ProductInfo(typeof(object).Assembly);
        Assert.StartsWith("Version ", Wording.VersionLine(other));
        Assert.DoesNotContain("free", Wording.VersionLine(other));
    }

    [Fact]
    public void Open_refuses_what_is_not_a_web_address_and_shows_the_address_when_no_browser_starts()
    {
        // An address that is not http or https throws instead of being handed on.
        Assert.Throws<ArgumentException>(() => Browser.Open("file:///etc/passwd"));
        string? note = null;
        Ui.WhenDialog(Wording.LinkFailedHeading, dialog =>
        {
            note = Ui.Words(dialog);
            Ui.Click(dialog, "OK");
        });

        // Open returns false when no browser starts, after showing the address in a note so it can
        // be typed in by hand.
        Assert.False(Browser.Open("https://vendor.example/page"));
        Assert.Contains("go to:\nhttps://vendor.example/page", note);
    }

    [Fact]
    public void Only_absolute_http_and_https_addresses_are_web_addresses()
    {
        Assert.True(ValnovikLinks.IsWebAddress("https://vendor.example/a?b=c"));
        Assert.True(ValnovikLinks.IsWebAddress("HTTP://vendor.example"));
        // Each value here is refused: null, empty, text with no scheme, a relative path, and the
        // file, mailto and ftp schemes. The value doubles as the assertion message, so a failure
        // names it.
        foreach (var no in new[] { null, "", "vendor.example", "/support/", "file:///C:/x.exe", "mailto:a@vendor.example", "ftp://vendor.example" })
            Assert.False(ValnovikLinks.IsWebAddress(no), no);
    }

    [Fact]
    public void A_feature_id_the_catalog_does_not_hold_throws()
    {
        Assert.Equal("Note colours", _catalog.Get("themes").Title);
        // An id the catalog lacks throws rather than giving null.
        Assert.Throws<ArgumentException>(() => _catalog.Get("teleport"));
    }
}
