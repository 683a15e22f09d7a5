/*
 * Exercises ValnovikApp.Run on real forms. One test closes the main window as soon as it is shown,
 * then checks the exit code, title and icon. The other claims the single instance from a second
 * thread while the first copy runs, and checks that the running copy is brought forward and quits
 * when asked.
 */
using Xunit;

namespace Valnovik.Common.Tests;

public class AppTests : WindowTest
{
    [Fact]
    public void Run_opens_the_main_window_with_the_products_icon_and_returns_zero_when_it_closes()
    {
        var form = new Form { Text = "Test main window" };
        var shown = false;
        form.Shown += (_, _) =>
        {
            shown = true;
            // Going through BeginInvoke lets the Shown handler return before the close runs, so
            // the window is fully shown before it goes.
            form.BeginInvoke(new Action(form.Close));
        };

        var code = ValnovikApp.Run(ProductInfo.Load(), [], () => form);

        Assert.True(shown);
        Assert.Equal(0, code);
        Assert.Equal("Test main window", form.Text);
        using var plain = new Form();
        // A new Form carries the default icon, so a different icon object shows that Run gave the
        // window one of its own.
        Assert.NotSame(plain.Icon, form.Icon);
    }

    [Fact]
    public void A_second_claim_brings_the_running_copy_forward_and_AskToQuit_returns_once_it_has_gone()
    {
        var product = ProductInfo.Load();
        var form = new Form();
        var cameForward = new ManualResetEventSlim();
        Task<(SingleInstance? Second, bool Forward, bool Running, bool Quit)>? other = null;
        // The second claim starts only once the window is shown, so the first copy already holds
        // the instance when the second thread tries.
        form.Shown += (_, _) => other = Task.Run(() =>
        {
            var second = SingleInstance.Claim(product);
            var forward = cameForward.Wait(TimeSpan.FromSeconds(10));
            var running = SingleInstance.IsRunning(product);
            return (second, forward, running, SingleInstance.AskToQuit(product, TimeSpan.FromSeconds(10)));
        });

        Assert.Equal(0, ValnovikApp.Run(product, [], () => form, bringForward: _ => cameForward.Set()));

        var (second, forward, running, quit) = other!.Result;
        Assert.Null(second);
        Assert.True(forward);
        Assert.True(running);
        Assert.True(quit);
        Assert.False(SingleInstance.IsRunning(product));
    }
}
