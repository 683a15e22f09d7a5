/*
 * Builds the WinForms entry points for locked features, buying ADVANCED, support and About: menu
 * items, buttons, a small ADVANCED tag and a drawn padlock image. Each item or button wires its
 * click handler at creation, but it finds its owner only when clicked, so the dialog, ADVANCED
 * window or support page opens over whichever form holds the control at that moment. Menu items
 * find that owner through OwnerOf, and buttons use FindForm. The tag and the accent button
 * subscribe to ValnovikTheme.Changed so they pick up new colors live. Each removes that
 * subscription when disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valnovik.Common;

/// <summary>
/// The visible face of locked features: menu items, buttons and tags that lead to the
/// locked-feature dialog, the ADVANCED window or the support page.
/// </summary>
public static class LockedUi
{
    /// <summary>A locked feature as a menu item: tooltip = the reason, click = the
    /// friendly TaskDialog.</summary>
    public static ToolStripMenuItem LockedMenuItem(this AdvancedCatalog catalog, string featureId, string? label = null)
    {
        // Get is called once here, and its feature supplies both the default label and the tooltip
        // text.
        var feature = catalog.Get(featureId);
        var item = new ToolStripMenuItem(label ?? feature.Title)
        {
            ShortcutKeyDisplayString = Wording.AdvancedTag,
            ToolTipText = Wording.LockedTooltip(catalog.Product, feature),
            Image = LockImage(ValnovikTheme.SubtleText),
            AccessibleDescription = Wording.LockedTooltip(catalog.Product, feature),
        };
        // The owner is resolved inside the handler, not now, because the item is usually added to
        // a menu only after this returns.
        item.Click += (_, _) => ValnovikDialogs.ShowLocked(OwnerOf(item), catalog, featureId);
        return item;
    }

    /// <summary>A locked feature as a labeled button ([lock][Name · ADVANCED]).</summary>
    public static Button LockedButton(this AdvancedCatalog catalog, string featureId, string? label = null)
    {
        var feature = catalog.Get(featureId);
        var button = new Button
        {
            Text = (label ?? feature.Title) + "  ·  ADVANCED",
            AutoSize = true,
            Image = LockImage(ValnovikTheme.SubtleText, 16),
            TextImageRelation = TextImageRelation.ImageBeforeText,
            ImageAlign = ContentAlignment.MiddleLeft,
            AccessibleDescription = Wording.LockedTooltip(catalog.Product, feature),
            UseVisualStyleBackColor = true,
        };
        // FindForm runs at click time, so it uses the form the button ends up on.
        button.Click += (_, _) => ValnovikDialogs.ShowLocked(button.FindForm(), catalog, featureId);
        return button;
    }

    /// <summary>A small subtle ADVANCED tag. Live-themed; unsubscribes when disposed.</summary>
    public static Label Tag()
    {
        var tag = new Label
        {
            Text = Wording.AdvancedTag,
            AutoSize = true,
            Padding = new Padding(6, 1, 6, 1),
            Margin = new Padding(6, 3, 0, 0),
            Font = new Font(Control.DefaultFont.FontFamily, 7.5f, FontStyle.Bold),
            BackColor = ValnovikTheme.TagFill,
            ForeColor = ValnovikTheme.AccentText,
        };
        // Restyle re-reads the theme properties, so a switch to dark mode or high contrast changes
        // the colors; it does nothing once the tag is disposed.
        void Restyle(object? sender, EventArgs e)
        {
            if (tag.IsDisposed) return;
            tag.BackColor = ValnovikTheme.TagFill;
            tag.ForeColor = ValnovikTheme.AccentText;
        }
        // The static event keeps the tag reachable through this closure, and unsubscribing on
        // Disposed lets it go.
        ValnovikTheme.Changed += Restyle;
        tag.Disposed += (_, _) => ValnovikTheme.Changed -= Restyle;
        return tag;
    }

    /// <summary>The "Buy ADVANCED" accent button: opens the ADVANCED window.
    /// Live-themed; unsubscribes when disposed.</summary>
    public static Button BuyAdvancedButton(this AdvancedCatalog catalog)
    {
        var button = new Button
        {
            Text = Wording.BuyAdvancedButton,
            AutoSize = true,
            MinimumSize = new Size(0, 30),
            Padding = new Padding(8, 0, 8, 0),
        };
        // Styles the button now, and Restyle styles it again after every theme change.
        ValnovikTheme.StyleAccentButton(button);
        void Restyle(object? sender, EventArgs e)
        {
            if (!button.IsDisposed) ValnovikTheme.StyleAccentButton(button);
        }
        ValnovikTheme.Changed += Restyle;
        button.Disposed += (_, _) => ValnovikTheme.Changed -= Restyle;
        button.Click += (_, _) => AdvancedWindow.ShowFor(button.FindForm(), catalog);
        return button;
    }

    /// <summary>The quiet "Support VALNOVIK" button: opens the support page.</summary>
    public static Button SupportButton()
    {
        var button = new Button
        {
            Text = Wording.SupportButton,
            AutoSize = true,
            MinimumSize = new Size(0, 30),
            Padding = new Padding(8, 0, 8, 0),
            UseVisualStyleBackColor = true,
        };
        button.Click += (_, _) => Browser.OpenSupport(button.FindForm());
        return button;
    }

    /// <summary>The quiet "Support VALNOVIK ♥" menu item: opens the support page.</summary>
    public static ToolStripMenuItem SupportMenuItem()
    {
        var item = new ToolStripMenuItem(Wording.SupportButton);
        item.Click += (_, _) => Browser.OpenSupport(OwnerOf(item));
        return item;
    }

    /// <summary>The "Buy ADVANCED" menu item: opens the ADVANCED window.</summary>
    public static ToolStripMenuItem BuyAdvancedMenuItem(this AdvancedCatalog catalog)
    {
        var item = new ToolStripMenuItem(Wording.BuyProductAdvanced(catalog.Product));
        item.Click += (_, _) => AdvancedWindow.ShowFor(OwnerOf(item), catalog);
        return item;
    }

    /// <summary>A standard "About [Product]" menu item, via
    /// <see cref="ValnovikDialogs.ShowAbout"/>.</summary>
    public static ToolStripMenuItem AboutMenuItem(this AdvancedCatalog catalog, string description)
    {
        var item = new ToolStripMenuItem("About " + catalog.Product.DisplayName);
        item.Click += (_, _) => ValnovikDialogs.ShowAbout(OwnerOf(item), catalog, description);
        return item;
    }

    /// <summary>The lock glyph — a drawn padlock (no font dependency).</summary>
    public static Bitmap LockImage(Color color, int size = 32)
    {
        // The stroke width scales with size but never drops below 1.5: at 32 it is 3.52, at 16 it
        // is 1.76, and at 10 it would be 1.1, raised to 1.5.
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var s = (float)size;
        using var pen = new Pen(color, Math.Max(1.5f, s * 0.11f));
        // The shackle is the top half of an ellipse spanning 0.31s to 0.69s. Its ends sit at 0.3s
        // high, where the two straight legs start and run down to 0.46s, just inside the body's
        // top at 0.44s.
        g.DrawArc(pen, s * 0.31f, s * 0.1f, s * 0.38f, s * 0.4f, 180, 180);
        g.DrawLine(pen, s * 0.31f, s * 0.3f, s * 0.31f, s * 0.46f);
        g.DrawLine(pen, s * 0.69f, s * 0.3f, s * 0.69f, s * 0.46f);
        using var body = new GraphicsPath();
        var x = s * 0.18f;
        var y = s * 0.44f;
        var w = s * 0.64f;
        var h = s * 0.46f;
        var r = s * 0.1f;
        // Four quarter arcs with corner radius r trace a rounded rectangle. At size 32: x=5.76,
        // y=14.08, w=20.48, h=14.72, r=3.2.
        body.AddArc(x, y, r * 2, r * 2, 180, 90);
        body.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
        body.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
        body.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
        body.CloseFigure();
        using var brush = new SolidBrush(color);
        g.FillPath(brush, body);
        // The graphics, pen, path and brush are disposed on return, but the bitmap itself belongs
        // to the caller.
        return bitmap;
    }

    private static Form? OwnerOf(ToolStripItem item)
    {
        // Climbs from the clicked item through its parent items, so a nested submenu item reaches
        // the strip that holds the top item.
        for (ToolStripItem? current = item; current is not null; current = current.OwnerItem)
        {
            var owner = current.Owner;
            // For a context menu, the form of the control it was opened on is preferred.
            if (owner is ContextMenuStrip context && context.SourceControl?.FindForm() is { } form)
                return form;
            if (owner?.FindForm() is { } ownerForm)
                return ownerForm;
        }
        // When nothing in the chain sits on a form, the active form is used, which may be null.
        return Form.ActiveForm;
    }
}
