using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valnovik.Common.Tests;

/// <summary>
/// Finds the windows that the code under test opens, reads them and clicks their buttons, from a
/// WinForms timer on the test's own thread (a modal window keeps that thread's messages running).
/// </summary>
internal static class Ui
{
    private static readonly List<Timer> Watching = [];
    private static readonly List<Exception> Failures = [];

    public static AdvancedCatalog Catalog() =>
        new(ProductInfo.Load(), "Everything for serious notes.",
            new AdvancedGroup("Sharing",
                new LockedFeature("export", "Export to PDF", "Save any note as a PDF."),
                new LockedFeature("sync", "Sync", string.Join(" ", Enumerable.Repeat("Your notes on every PC you use, kept the same.", 6)))),
            new AdvancedGroup("", new LockedFeature("themes", "Note colours", "A colour for each note.")));

    /// <summary>
    /// Once a shown window that <paramref name="isIt"/> picks is open, runs <paramref name="act"/> on it.
    /// A required window that hasn't opened in 30 seconds fails the test.
    /// </summary>
    public static void When(Func<Form, bool> isIt, Action<Form> act, bool required = true)
    {
        var timer = new Timer { Interval = 50 };
        var deadline = DateTime.Now.AddSeconds(30);
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().ToArray().LastOrDefault(f => f.Visible && isIt(f));
            if (form is null && DateTime.Now < deadline) return;
            timer.Stop();
            if (form is null)
            {
                if (required) Failures.Add(new TimeoutException("The window never opened."));
                return;
            }
            try { act(form); }
            catch (Exception e)
            {
                Failures.Add(e);
                form.Dispose();
            }
        };
        Watching.Add(timer);
        timer.Start();
    }

    /// <summary>A task dialog whose words hold <paramref name="text"/>.</summary>
    public static void WhenDialog(string text, Action<Form> act, bool required = true) =>
        When(f => f.GetType() == typeof(Form) && Words(f).Contains(text), act, required);

    /// <summary>Stops what is still watching and fails the test for what went wrong in a window.</summary>
    public static void Finish()
    {
        foreach (var timer in Watching) timer.Dispose();
        Watching.Clear();
        var failures = Failures.ToArray();
        Failures.Clear();
        if (failures.Length > 0) throw new AggregateException(failures);
    }

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static string Words(Control window) =>
        string.Join("\n", All(window).Where(c => c is Label or CheckBox).Select(c => c.Text));

    public static void Click(Control window, string button) =>
        All(window).OfType<Button>().Single(b => b.Text == button).PerformClick();
}

/// <summary>A test that opens windows: what went wrong in them fails it.</summary>
public abstract class WindowTest : IDisposable
{
    public void Dispose() => Ui.Finish();
}
