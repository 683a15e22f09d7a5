namespace Valnovik.Common;

/// <summary>
/// The first line of every GUI program:
/// <code>
/// Valnovik.Common.ValnovikApp.Run(ProductInfo.Load(), args, () => new MainForm(args));
/// </code>
/// Picks up an installer job, makes sure only one copy opens this product, and otherwise runs
/// the main form.
/// </summary>
public static class ValnovikApp
{
    /// <param name="bringForward">
    ///     What to do when a later open asks for this product: put <paramref name="createMainForm"/>'s
    ///     form back in front and use it. Passed through to <see cref="SingleInstance.BringForwardOnRequest"/>;
    ///     leave it null for a single-window product.
    /// </param>
    public static int Run(
        ProductInfo product, string[] args, Func<Form> createMainForm, Action<Form>? bringForward = null)
    {
        Initialize();

        // When the arguments ask for an installer job, it is done here and the program ends.
        if (!SelfInstall.Run(product, args))
        {
            return 0;
        }

        using var guard = SingleInstance.Claim(product);
        // Null means another copy already holds this product; it has been asked to come forward,
        // so this one just exits.
        if (guard is null)
        {
            return 0;
        }

        var form = createMainForm();
        // A form that never asked for an icon gets this product's one.
        using (var empty = new Form())
        {
            if (ReferenceEquals(form.Icon, empty.Icon))
            {
                form.Icon = AppIcon.ForWindow();
            }
        }

        // The title bar follows the theme, dark or light.
        ValnovikTheme.FollowInTitleBar(form);

        // Registered before Application.Run so requests from later opens reach this form.
        guard.BringForwardOnRequest(
            form, bringForward is null ? null : () => bringForward(form));

        Application.Run(form);
        return 0;
    }

    /// <summary>Call before showing anything, in programs that build their own window.</summary>
    public static void Initialize()
    {
        // These must run before any window is created, as Windows Forms requires.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        ValnovikTheme.Apply();
    }
}
