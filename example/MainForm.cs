/*
 * Builds the example window from one AdvancedCatalog: locked-feature menu items and buttons are
 * asked of the catalog by feature id, shared support pieces come from LockedUi, and a multiline
 * note box is handed to RtlText.Follow. A menu strip and a flowing body panel then fill the form.
 */
using Valnovik.Common;

namespace ExampleNotes;

/// <summary>The example product's window: every part of LockedUi, and a note box that follows its text's direction.</summary>
internal sealed class MainForm : Form
{
    public MainForm(string[] args)
    {
        var product = ProductInfo.Load();
        // The second group's title is empty, so its one feature is listed under no title.
        var catalog = new AdvancedCatalog(product, "More ways to keep and share your notes.",
            new AdvancedGroup("Sharing",
                new LockedFeature("export-pdf", "Export to PDF", "Save any note as a PDF, ready to print or send."),
                new LockedFeature("sync", "Sync between PCs", "Your notes on every PC you sign in to.")),
            new AdvancedGroup("",
                new LockedFeature("themes", "Note colours", "Give each note a colour of its own.")));

        Text = product.DisplayName;
        ClientSize = new Size(640, 400);
        StartPosition = FormStartPosition.CenterScreen;

        var support = new ToolStripMenuItem("Support VALNOVIK…");
        support.Click += (_, _) => ValnovikDialogs.ShowSupport(this, product);
        var menu = new MenuStrip();
        menu.Items.Add(new ToolStripMenuItem("File", null, catalog.LockedMenuItem("export-pdf")));
        menu.Items.Add(new ToolStripMenuItem("Help", null,
            catalog.BuyAdvancedMenuItem(), LockedUi.SupportMenuItem(), support, catalog.AboutMenuItem("Plain notes, kept simple.")));

        var note = new TextBox { Multiline = true, Width = 600, Height = 240, AccessibleName = "Note" };
        RtlText.Follow(note);

        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        body.Controls.Add(catalog.LockedButton("sync"));
        body.Controls.Add(LockedUi.Tag());
        body.Controls.Add(catalog.BuyAdvancedButton());
        body.Controls.Add(LockedUi.SupportButton());
        body.Controls.Add(note);

        // The body goes in before the menu: WinForms docks the last-added control first, so the
        // menu takes the top and the filling panel gets the space below it.
        Controls.Add(body);
        Controls.Add(menu);
        MainMenuStrip = menu;
    }
}
