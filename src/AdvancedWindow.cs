/*
 * Shows a modal window that lists what one product's ADVANCED edition adds, built from the catalog
 * the caller passes in. The Buy button closes the window and then opens that product's buy page.
 * ShowFor keeps at most one such window alive through a static field. The constructor builds a
 * header, a scrolling feature list and a footer inside a three-row table. As it does so, it
 * records which labels get the muted colour and which belong to the list. Rewrap then caps label
 * widths whenever the available width changes. Theme changes reapply the colours until the form
 * closes.
 */
namespace Valnovik.Common;

/// <summary>
/// The window that answers "what does ADVANCED add to this product?" — one product's own groups,
/// passed in by the caller as a catalog. A second product passes its own catalog.
/// </summary>
public sealed class AdvancedWindow : Form
{
    /// <summary>
    /// The window ShowFor is currently showing, or null; ShowFor's finally block clears it once
    /// ShowDialog returns.
    /// </summary>
    private static AdvancedWindow? _open;

    /// <summary>Shows on top of an existing window, or standing alone when there isn't one yet.</summary>
    public static void ShowFor(IWin32Window? owner, AdvancedCatalog catalog)
    {
        // While a shown window is still alive, a second request brings that window forward and
        // returns at once instead of building another.
        if (_open is { IsDisposed: false })
        {
            _open.Activate();
            return;
        }

        // Forms shown with ShowDialog are not disposed when they close, so the using statement
        // disposes this one after ShowDialog returns.
        using var window = new AdvancedWindow(catalog);
        _open = window;
        try
        {
            // With no owner, the window stands alone: it is centred on the screen and gets a
            // taskbar button. With an owner, it is centred over that window and stays off the
            // taskbar.
            window.StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            window.ShowInTaskbar = owner is null;
            if (owner is null)
            {
                window.ShowDialog();
            }
            else
            {
                window.ShowDialog(owner);
            }
        }
        finally
        {
            _open = null;
        }
    }

    private readonly AdvancedCatalog _catalog;
    private readonly TableLayoutPanel _header;
    private readonly TableLayoutPanel _footer;
    private readonly FlowLayoutPanel _list;
    private readonly Label _star;
    private readonly Label _pitch;
    private readonly Label _note;
    private readonly Button _buy;
    private readonly Button _notNow;
    private readonly System.Collections.Generic.List<Label> _listLabels = new();
    private readonly System.Collections.Generic.List<Label> _subtle = new();
    /// <summary>
    /// The text width Rewrap last applied, or -1 before any pass. Rewrap skips a call whose width
    /// matches this value.
    /// </summary>
    private int _wrappedAt = -1;

    private AdvancedWindow(AdvancedCatalog catalog)
    {
        _catalog = catalog;
        var product = catalog.Product;

        // Layout is held off while the controls are built and resumed once at the end of the
        // constructor, so the form is not laid out over and over.
        SuspendLayout();
        // The sizes below are in 96-DPI units; with AutoScaleMode.Dpi they scale by the monitor's
        // DPI, so at 144 DPI the 560×620 client area becomes 840×930.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Wording.AdvancedTitle(product);
        Icon = AppIcon.ForWindow();
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(560, 620);
        MinimumSize = new Size(440, 420);

        _header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(20, 18, 20, 14),
            Margin = Padding.Empty,
        };
        // The star's column sizes to the star, and the wording column takes the rest of the width.
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        // With the Graphic role and an empty accessible name, the star carries no text of its own
        // for assistive tools.
        _star = new Label
        {
            Text = "★",
            AutoSize = true,
            Font = new Font("Segoe UI Symbol", 26F),
            Margin = new Padding(0, 0, 12, 0),
            AccessibleRole = AccessibleRole.Graphic,
            AccessibleName = "",
        };

        var wording = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
        };
        var heading = new Label
        {
            Text = Wording.AdvancedTitle(product),
            AutoSize = true,
            Font = new Font(Font.FontFamily, 15F, FontStyle.Bold),
            Margin = new Padding(0, 2, 0, 4),
        };
        // The pitch is hidden when the catalog's pitch is empty, and is registered as subtle so
        // ApplyColors tints it.
        _pitch = Subtle(new Label
        {
            Text = catalog.Pitch,
            AutoSize = true,
            Margin = Padding.Empty,
            Visible = catalog.Pitch.Length > 0,
        });
        wording.Controls.Add(heading);
        wording.Controls.Add(_pitch);

        _header.Controls.Add(_star, 0, 0);
        _header.Controls.Add(wording, 1, 0);

        // The list fills the middle row and scrolls when the features are taller than the space it
        // gets.
        _list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(20, 10, 20, 16),
            Margin = Padding.Empty,
            BackColor = SystemColors.Window,
            TabStop = false,
        };
        var listHeading = new Label
        {
            Text = Wording.AdvancedListHeading(product),
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, 4, 0, 2),
        };
        AddToList(listHeading);
        // For each group, an upper-cased heading is added when the title is non-empty, followed by
        // a bold title and a muted detail label for each feature.
        foreach (var group in catalog.Groups)
        {
            if (group.Title.Length > 0)
            {
                // The 14-pixel top margin separates one group from the features of the previous
                // group.
                var groupHeading = new Label
                {
                    Text = group.Title.ToUpperInvariant(),
                    AutoSize = true,
                    Font = new Font(Font.FontFamily, 8F, FontStyle.Bold),
                    Margin = new Padding(0, 14, 0, 0),
                };
                AddToList(Subtle(groupHeading));
            }

            foreach (var feature in group.Features)
            {
                var title = new Label
                {
                    Text = feature.Title,
                    AutoSize = true,
                    Font = new Font(Font, FontStyle.Bold),
                    Margin = new Padding(0, 9, 0, 1),
                };
                AddToList(title);
                var detail = new Label
                {
                    Text = feature.Detail,
                    AutoSize = true,
                    Margin = Padding.Empty,
                };
                AddToList(Subtle(detail));
            }
        }

        _footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(20, 12, 20, 14),
            Margin = Padding.Empty,
        };
        // The note's column takes the leftover width, and the two button columns size to their
        // buttons on the right.
        _footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _note = Subtle(new Label
        {
            Text = Wording.AdvancedFooter(product),
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 12, 0),
        });
        // Because its DialogResult is Cancel, clicking this button closes the modal dialog.
        _notNow = new Button
        {
            Text = Wording.NotNow,
            AutoSize = true,
            MinimumSize = new Size(88, 32),
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 0, 8, 0),
        };
        _buy = new Button
        {
            Text = Wording.BuyProductAdvanced(product),
            AutoSize = true,
            MinimumSize = new Size(120, 32),
            Padding = new Padding(10, 0, 10, 0),
            Anchor = AnchorStyles.Right,
            Margin = Padding.Empty,
        };
        // Buy has no DialogResult, so this handler closes the window itself before opening the buy
        // page.
        _buy.Click += (_, _) =>
        {
            // Close first and hand the owner on, so a note about the browser shows over the owner.
            var windowOwner = Owner;
            Close();
            Browser.OpenBuy(product, windowOwner);
        };
        _footer.Controls.Add(_note, 0, 0);
        _footer.Controls.Add(_notNow, 1, 0);
        _footer.Controls.Add(_buy, 2, 0);

        // Enter presses Buy and Esc presses Not now.
        AcceptButton = _buy;
        CancelButton = _notNow;

        // The header and footer rows size to their content, and the list row takes all of the
        // remaining height.
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.Controls.Add(_header, 0, 0);
        body.Controls.Add(_list, 0, 1);
        body.Controls.Add(_footer, 0, 2);
        Controls.Add(body);

        ApplyColors();
        ValnovikTheme.FollowInTitleBar(this);
        // The handler is attached to a static event, so OnFormClosed detaches it; otherwise the
        // event would keep calling into the closed window.
        ValnovikTheme.Changed += OnThemeChanged;
        // Both size events route to Rewrap, whose width check turns repeated calls at the same
        // width into no-ops.
        _list.ClientSizeChanged += (_, _) => Rewrap();
        ClientSizeChanged += (_, _) => Rewrap();
        ResumeLayout(true);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Resetting the stored width forces a full wrap pass now that the shown sizes are final,
        // even if an earlier pass used the same width.
        _wrappedAt = -1;
        Rewrap();
        _buy.Focus();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        ValnovikTheme.Changed -= OnThemeChanged;
        base.OnFormClosed(e);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // BeginInvoke needs a window handle, so the call is skipped before the handle is created
        // and after the window is disposed.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        // This queues ApplyColors to run on the window's own thread instead of inside the event
        // call.
        BeginInvoke(new Action(ApplyColors));
    }

    private void ApplyColors()
    {
        // In high contrast, the star uses the system text colour instead of the accent colour.
        _star.ForeColor = ValnovikTheme.IsHighContrast ? SystemColors.ControlText : ValnovikTheme.Accent;
        foreach (var label in _subtle)
        {
            label.ForeColor = ValnovikTheme.SubtleText;
        }

        _list.BackColor = SystemColors.Window;
        ValnovikTheme.StyleAccentButton(_buy);
    }

    private Label Subtle(Label label)
    {
        _subtle.Add(label);
        return label;
    }

    private void AddToList(Label label)
    {
        _listLabels.Add(label);
        _list.Controls.Add(label);
    }

    /// <summary>Wraps the wording to the width the list shows, at any DPI, so nothing runs off the edge.</summary>
    private void Rewrap()
    {
        // The text width is the list's client width minus its 20+20 padding; for example, a
        // 520-pixel client width gives 480.
        var width = _list.ClientSize.Width - _list.Padding.Horizontal;
        // A width of zero or less means layout has not sized the list yet, and an unchanged width
        // needs no rewrap.
        if (width <= 0 || width == _wrappedAt)
        {
            return;
        }

        _wrappedAt = width;
        _list.SuspendLayout();
        foreach (var label in _listLabels)
        {
            // Each label is capped at the text width minus its own horizontal margin and 2 more
            // pixels, but never below 80; a height of 0 leaves the height unlimited, so the
            // auto-sized label wraps onto more lines. For example, a width of 480 gives a feature
            // detail (no margin) a cap of 478.
            label.MaximumSize = new Size(Math.Max(80, width - label.Margin.Horizontal - 2), 0);
        }

        _list.ResumeLayout(true);

        // The pitch gets the header width minus the header's padding, the star's width and the
        // star's 12-pixel right margin.
        var pitchWidth = _header.ClientSize.Width - _header.Padding.Horizontal - _star.Width - _star.Margin.Horizontal;
        _pitch.MaximumSize = new Size(Math.Max(80, pitchWidth), 0);

        // The note gets whatever the footer has left after both buttons and all their margins.
        var footerWidth = _footer.ClientSize.Width - _footer.Padding.Horizontal - _notNow.Width - _notNow.Margin.Horizontal
                          - _buy.Width - _buy.Margin.Horizontal - _note.Margin.Horizontal;
        _note.MaximumSize = new Size(Math.Max(80, footerWidth), 0);
    }
}
