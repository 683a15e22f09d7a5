using System.ComponentModel;
using System.Diagnostics;

namespace Valnovik.Common;

public static class Browser
{
    /// <summary>
    /// Opens a web address in the default browser. Only http(s) addresses are accepted: callers pass
    /// one of their own links, and refusing anything else means a mistake here can't turn into an
    /// open of a file path or another program.
    /// </summary>
    /// <returns>False if the browser couldn't be started. The web address is shown so it can be opened by hand.</returns>
    public static bool Open(string url, IWin32Window? owner = null)
    {
        // Non-web input is a programming error and throws, rather than showing the user a note.
        if (!ValnovikLinks.IsWebAddress(url))
        {
            throw new ArgumentException($"Only web addresses can be opened, not \"{url}\".", nameof(url));
        }

        try
        {
            // The shell resolves the address to the default browser; the returned process, if any,
            // is disposed straight away.
            using var started = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // Only start failures are caught; the note carries the address so it can be typed in
            // by hand.
            ValnovikDialogs.Note(owner, "VALNOVIK", Wording.LinkFailedHeading, Wording.LinkFailedText(url));
            return false;
        }
    }

    public static bool OpenSupport(IWin32Window? owner = null) => Open("https://vendor.example/support/", owner);

    public static bool OpenBuy(ProductInfo product, IWin32Window? owner = null) => Open(product.BuyUrl, owner);
}
