// Stand-in for .NET's TaskDialog (System.Windows.Forms, .NET 5 and later), which net48 and Mono lack:
// the members that src/ calls, drawn on an ordinary Form. Every dialog of ValnovikDialogs and
// SelfInstall goes through it.

using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace System.Windows.Forms;

public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

public enum TaskDialogProgressBarState { Normal, Paused, Error, Marquee, MarqueePaused, None }

public sealed class TaskDialogIcon(Icon icon)
{
    public static readonly TaskDialogIcon Information = new(SystemIcons.Information);
    public static readonly TaskDialogIcon Warning = new(SystemIcons.Warning);

    internal Icon Icon { get; } = icon;
}

public sealed class TaskDialogProgressBar(TaskDialogProgressBarState state)
{
    public TaskDialogProgressBarState State { get; } = state;
}

public sealed class TaskDialogFootnote(string text)
{
    public string Text { get; } = text;
}

public sealed class TaskDialogVerificationCheckBox(string text, bool isChecked)
{
    public string Text { get; } = text;
    public bool Checked { get; set; } = isChecked;
}

public sealed class TaskDialogLinkClickedEventArgs(string linkHref) : EventArgs
{
    public string LinkHref { get; } = linkHref;
}

public sealed class TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
{
    private bool _enabled = enabled;
    internal Button? Control;

    public string Text { get; } = text;
    /// <summary>False: a click raises Click and the dialog stays open.</summary>
    public bool AllowCloseDialog { get; set; } = allowCloseDialog;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            if (Control is not null) Control.Enabled = value;
        }
    }

    public event EventHandler? Click;

    internal void OnClick() => Click?.Invoke(this, EventArgs.Empty);
}

public sealed class TaskDialogButtonCollection : Collection<TaskDialogButton>;

public sealed class TaskDialogPage
{
    private string? _heading;
    internal Label? HeadingLabel;

    public string? Caption { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public TaskDialogVerificationCheckBox? Verification { get; set; }
    public TaskDialogButtonCollection Buttons { get; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
    /// <summary>Escape and the close box close the dialog, with none of the page's buttons as the result.</summary>
    public bool AllowCancel { get; set; }
    public TaskDialogProgressBar? ProgressBar { get; set; }
    public TaskDialogFootnote? Footnote { get; set; }
    /// <summary>Shows &lt;a href="…"&gt; in the footnote as a link that raises LinkClicked.</summary>
    public bool EnableLinks { get; set; }
    /// <summary>The window always takes the size of its content here.</summary>
    public bool SizeToContent { get; set; }
    /// <summary>The dialog that shows this page, while it is on screen.</summary>
    public TaskDialog? BoundDialog { get; internal set; }

    /// <summary>Set on a shown page, the heading changes on screen.</summary>
    public string? Heading
    {
        get => _heading;
        set
        {
            _heading = value;
            if (HeadingLabel is not null) HeadingLabel.Text = value;
        }
    }

    /// <summary>Raised when the page is first shown, whether by ShowDialog or by Navigate.</summary>
    public event EventHandler? Created;
    public event EventHandler<TaskDialogLinkClickedEventArgs>? LinkClicked;

    /// <summary>Replaces this shown page with <paramref name="page"/> in the same window.</summary>
    public void Navigate(TaskDialogPage page) =>
        (BoundDialog ?? throw new InvalidOperationException("Only a page on screen can navigate.")).Bind(page);

    internal void OnCreated() => Created?.Invoke(this, EventArgs.Empty);

    internal void OnLinkClicked(string href) => LinkClicked?.Invoke(this, new TaskDialogLinkClickedEventArgs(href));
}

public sealed class TaskDialog : IWin32Window
{
    /// <summary>The result when the dialog closes without a button: Escape, the close box or Close().</summary>
    private static readonly TaskDialogButton Cancelled = new("Cancel");
    private static readonly Regex Anchor = new("<a href=\"([^\"]*)\">(.*?)</a>");

    private readonly Form _form = new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FormBorderStyle = FormBorderStyle.FixedDialog,
        MinimizeBox = false,
        MaximizeBox = false,
        ShowIcon = false,
        KeyPreview = true,
    };
    private TaskDialogPage? _page;
    private TaskDialogButton _result = Cancelled;
    private bool _closing;

    private TaskDialog()
    {
        _form.Shown += (_, _) =>
        {
            (_form.AcceptButton as Control)?.Focus();
            _page?.OnCreated();
        };
        _form.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape && _page is { AllowCancel: true }) Close();
        };
        // The close box (or Alt+F4) cancels only where the page allows it.
        _form.FormClosing += (_, e) => e.Cancel = !_closing && _page is { AllowCancel: false };
    }

    public IntPtr Handle => _form.Handle;

    public static TaskDialogButton ShowDialog(TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        new TaskDialog().Run(null, page, startupLocation);

    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        new TaskDialog().Run(owner, page, startupLocation);

    public static TaskDialogButton ShowDialog(IntPtr hwndOwner, TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        new TaskDialog().Run(Control.FromHandle(hwndOwner), page, startupLocation);

    /// <summary>Ends ShowDialog with a result that is none of the page's buttons.</summary>
    public void Close()
    {
        if (_form.IsDisposed) throw new InvalidOperationException("The dialog has closed.");
        _result = Cancelled;
        _closing = true;
        _form.Close();
    }

    private TaskDialogButton Run(IWin32Window? owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation)
    {
        _form.StartPosition = owner is not null && startupLocation == TaskDialogStartupLocation.CenterOwner
            ? FormStartPosition.CenterParent
            : FormStartPosition.CenterScreen;
        _form.ShowInTaskbar = owner is null;
        Bind(page);
        try
        {
            // Modal: returns once the dialog has closed, with the owner disabled meanwhile.
            if (owner is null) _form.ShowDialog();
            else _form.ShowDialog(owner);
        }
        finally
        {
            Unbind();
            _form.Dispose();
        }
        return _result;
    }

    private void Unbind()
    {
        if (_page is null) return;
        _page.BoundDialog = null;
        _page.HeadingLabel = null;
        foreach (var button in _page.Buttons) button.Control = null;
    }

    /// <summary>Puts <paramref name="page"/> in the window, in place of the page shown before.</summary>
    internal void Bind(TaskDialogPage page)
    {
        var navigating = _page is not null;
        Unbind();
        _page = page;
        page.BoundDialog = this;
        var previous = _form.Controls.Cast<Control>().ToArray();
        _form.SuspendLayout();
        _form.Controls.Clear();
        _form.Text = page.Caption ?? "";
        _form.Controls.Add(Content(page));
        _form.ResumeLayout(true);
        if (!navigating) return;
        // Later, as Windows does: the old controls may still be inside their own Click handler.
        _form.BeginInvoke(new Action(() =>
        {
            foreach (var control in previous) control.Dispose();
            if (_page != page) return;
            (_form.AcceptButton as Control)?.Focus();
            page.OnCreated();
        }));
    }

    private Control Content(TaskDialogPage page)
    {
        const int textWidth = 380;
        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Margin = Padding.Empty };

        var main = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 14, 16, 14),
            Margin = Padding.Empty,
            BackColor = SystemColors.Window,
        };
        if (page.Icon is not null)
        {
            using var sized = new Icon(page.Icon.Icon, 32, 32);
            main.Controls.Add(new PictureBox { Image = sized.ToBitmap(), Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 10, 0) }, 0, 0);
        }
        var words = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };
        page.HeadingLabel = new Label
        {
            Text = page.Heading,
            AutoSize = true,
            MaximumSize = new Size(textWidth, 0),
            Font = new Font(_form.Font.FontFamily, 12F),
            ForeColor = Color.FromArgb(0x00, 0x33, 0x99),
            Margin = new Padding(0, 0, 0, 8),
        };
        words.Controls.Add(page.HeadingLabel);
        if (!string.IsNullOrEmpty(page.Text))
            words.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(textWidth, 0), Margin = Padding.Empty });
        if (page.ProgressBar is { } bar)
        {
            words.Controls.Add(new ProgressBar
            {
                Style = bar.State is TaskDialogProgressBarState.Marquee or TaskDialogProgressBarState.MarqueePaused ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous,
                Width = textWidth,
                Margin = new Padding(0, 10, 0, 0),
            });
        }
        main.Controls.Add(words, 1, 0);
        layout.Controls.Add(main);

        var bottom = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 10), Margin = Padding.Empty };
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        if (page.Verification is { } verification)
        {
            var box = new CheckBox { Text = verification.Text, Checked = verification.Checked, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 16, 0) };
            box.CheckedChanged += (_, _) => verification.Checked = box.Checked;
            bottom.Controls.Add(box, 0, 0);
        }
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = Padding.Empty };
        foreach (var button in page.Buttons)
        {
            var control = new Button { Text = button.Text, Enabled = button.Enabled, AutoSize = true, MinimumSize = new Size(80, 28), Margin = new Padding(6, 0, 0, 0) };
            control.Click += (_, _) => Clicked(button);
            button.Control = control;
            buttons.Controls.Add(control);
        }
        bottom.Controls.Add(buttons, 1, 0);
        layout.Controls.Add(bottom);

        if (page.Footnote is { } footnote)
        {
            var links = page.EnableLinks ? Anchor.Matches(footnote.Text).Cast<Match>().ToArray() : [];
            var note = new LinkLabel { Text = links.Length > 0 ? Anchor.Replace(footnote.Text, "$2") : footnote.Text, AutoSize = true, MaximumSize = new Size(textWidth + 60, 0), Margin = new Padding(12, 4, 12, 12) };
            note.Links.Clear();
            var shift = 0;
            foreach (var link in links)
            {
                var shown = link.Groups[2].Value;
                note.Links.Add(link.Index - shift, shown.Length, link.Groups[1].Value);
                shift += link.Length - shown.Length;
            }
            note.LinkClicked += (_, e) => page.OnLinkClicked((string)e.Link.LinkData);
            layout.Controls.Add(note);
        }

        // Enter answers the default button, which also has the focus once shown.
        _form.AcceptButton = (page.DefaultButton ?? page.Buttons.FirstOrDefault())?.Control;
        return layout;
    }

    private void Clicked(TaskDialogButton button)
    {
        var page = _page;
        button.OnClick();
        // A button that doesn't close the dialog, or whose Click moved to another page, leaves it open.
        if (!button.AllowCloseDialog || _page != page || _form.IsDisposed) return;
        _result = button;
        _closing = true;
        _form.Close();
    }
}
