// SingleInstance.cs - Ensures only one instance per product runs at a time, with a "show me" channel.
//
// A Local-namespace mutex marks that a copy of the product is running. Two Local-namespace named
// events carry the requests to that copy: SHOW asks it to raise its window, and QUIT asks it to
// close. All three names are derived from the product's AppUserModelId.

using System;
using System.Threading;
using System.Windows.Forms;

namespace Valnovik.Common;

/// <summary>Holds the single-instance mutex and the show/quit events for one product.</summary>
/// <remarks>
/// A second launch does not start a second copy: Claim signals the running one to show itself
/// and returns null.
/// </remarks>
public sealed class SingleInstance : IDisposable
{
    /// <summary>The Local-namespace mutex whose presence tells the world a copy of this product is running.</summary>
    private readonly Mutex _mutex;
    /// <summary>The event a second launch sets to ask the running instance to raise its window at the user.</summary>
    private readonly EventWaitHandle _show;
    /// <summary>The event set to ask the running instance to close.</summary>
    private readonly EventWaitHandle _quit;
    /// <summary>The ThreadPool registration waiting on SHOW, held so it can be unregistered on Dispose.</summary>
    private RegisteredWaitHandle? _showWait;
    /// <summary>The ThreadPool registration waiting on QUIT, held so it can be unregistered on Dispose.</summary>
    private RegisteredWaitHandle? _quitWait;
    /// <summary>Whether Dispose has run, making a repeated Dispose a no-op.</summary>
    private bool _disposed;

    /// <summary>Takes over the owned mutex and creates both events.</summary>
    private SingleInstance(ProductInfo product, Mutex mutex)
    {
        _mutex = mutex;
        // Auto-reset events wake one waiting registration per Set, so a burst of launches before
        // the callback runs collapses into a single show.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName(product));
        _quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitName(product));
    }

    /// <summary>
    /// Tries to become this product's single instance: returns the claim, or null when one is
    /// already running and has been signalled to show itself.
    /// </summary>
    /// <remarks>
    /// A mutex abandoned by a copy that died is counted as owned.
    /// </remarks>
    /// <param name="product">The product whose single-instance name to claim or recognise.</param>
    /// <returns>The claim, or null when a copy of the product is already running.</returns>
    public static SingleInstance? Claim(ProductInfo product)
    {
        var mutex = new Mutex(false, MutexName(product));
        bool owned;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }

        if (owned)
            return new SingleInstance(product, mutex);

        // Only the handle is closed here; the mutex stays owned by the running copy.
        mutex.Dispose();
        Signal(ShowName(product), allowForeground: true);
        return null;
    }

    /// <summary>
    /// Runs show whenever SHOW is signalled, and quit whenever QUIT is.
    /// </summary>
    /// <remarks>
    /// The callbacks are marshalled onto the window's own thread, because the events are
    /// waited on from a ThreadPool thread.
    /// </remarks>
    /// <param name="form">The window to raise, and the one the marshalled callbacks run on.</param>
    /// <param name="show">What to do on SHOW, on the window's thread. Null restores and raises the window.</param>
    /// <param name="quit">What to do on QUIT, on the window's thread. Null exits the application.</param>
    public void BringForwardOnRequest(Form form, Action? show = null, Action? quit = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Calling this again replaces the earlier registrations rather than adding a second
        // callback per signal.
        _showWait?.Unregister(null);
        _quitWait?.Unregister(null);

        // A timeout of -1 with executeOnlyOnce false keeps the wait armed for the life of the
        // registration, so every later launch is served.
        _showWait = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) =>
            OnUi(form, show ?? (() => Restore(form))), null, -1, executeOnlyOnce: false);
        _quitWait = ThreadPool.RegisterWaitForSingleObject(_quit, (_, _) =>
            OnUi(form, quit ?? Application.Exit), null, -1, executeOnlyOnce: false);
    }

    /// <summary>
    /// Whether this product already has a running copy, decided by opening its
    /// Local-namespace mutex by name and WaitOne(0) rather than by creating it.
    /// </summary>
    /// <param name="product">The product whose single-instance name to look up.</param>
    /// <returns>True when a copy of the product owns the mutex.</returns>
    public static bool IsRunning(ProductInfo product)
    {
        if (!Mutex.TryOpenExisting(MutexName(product), out var mutex))
            return false;
        using (mutex)
        {
            try
            {
                // WaitOne(0) on a free mutex acquires it, so a successful probe must be undone by
                // the release below before reporting that nothing is running.
                if (!mutex.WaitOne(0))
                    return true; // genuinely already owned - a copy is running.
            }
            catch (AbandonedMutexException)
            {
                // The owner died without releasing it; this acquisition is ours and is released below.
            }
            mutex.ReleaseMutex();
            return false;
        }
    }

    /// <summary>
    /// Signals a running copy to close and waits up to the timeout for the mutex to become free.
    /// </summary>
    /// <returns>True when no copy is running or the mutex became free in time.</returns>
    public static bool AskToQuit(ProductInfo product, TimeSpan timeout)
    {
        if (!Mutex.TryOpenExisting(MutexName(product), out var mutex))
            return true;                          // no running copy at all - nothing to wait for or ask.
        using (mutex)
        {
            Signal(QuitName(product), allowForeground: true);
            bool free;
            // Waiting on the mutex itself tells us the running copy has actually exited, not just
            // that it saw the request; a copy that died while holding it surfaces as an abandoned
            // mutex and counts as free.
            try { free = mutex.WaitOne(timeout); }
            catch (AbandonedMutexException) { free = true; }
            // A successful wait makes this process the owner, so it must release before disposing
            // or the next launch would find the mutex abandoned.
            if (free)
                mutex.ReleaseMutex();
            return free;
        }
    }

    /// <summary>
    /// Unregisters both waits, then disposes the events and releases and disposes the mutex.
    /// </summary>
    /// <remarks>
    /// Releasing the mutex from a thread that does not own it is ignored.
    /// </remarks>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The waits are unregistered before the events are disposed so no ThreadPool callback can
        // fire against a closed handle.
        _showWait?.Unregister(null);
        _quitWait?.Unregister(null);
        _show.Dispose();
        _quit.Dispose();
        // Ownership belongs to the thread that ran Claim; disposing from any other thread cannot
        // release it, and it is freed only when that thread or process ends.
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { /* Not this thread's mutex - nothing to release here. */ }
        _mutex.Dispose();
    }

    // Local-namespace coordination objects, visible to every process in this user's logon
    // session. All three derive from the product's AppUserModelId.
    private static string MutexName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Running";
    private static string ShowName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Show";
    private static string QuitName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Quit";

    /// <summary>
    /// Sets the named event if it exists, optionally allowing any process to take the foreground first.
    /// </summary>
    private static void Signal(string name, bool allowForeground)
    {
        // Passing -1 lets any process, including the running copy, take the foreground, which it
        // otherwise may not do when the request comes from another process.
        if (allowForeground)
            ValnovikNative.AllowSetForegroundWindow(-1); // ASFW_ANY
        // Nothing is set when the event does not exist yet, for example when the running copy is
        // still inside its constructor.
        if (EventWaitHandle.TryOpenExisting(name, out var evt))
            using (evt) evt.Set();
    }

    /// <summary>
    /// Marshals an action onto the window's own thread, and swallows the InvalidOperationException
    /// BeginInvoke throws when the window has gone away between the signal and the callback.
    /// </summary>
    private static void OnUi(Form form, Action action)
    {
        try
        {
            // A window without a handle cannot accept BeginInvoke, so requests arriving before it
            // is shown or after it closes are dropped.
            if (!form.IsDisposed && form.IsHandleCreated)
                form.BeginInvoke(action);
        }
        catch (InvalidOperationException) { /* window vanished between signal and callback - harmless. */ }
    }

    /// <summary>
    /// Shows the window if hidden, restores it if minimized, and brings it to the foreground.
    /// </summary>
    /// <param name="form">The window to restore and raise.</param>
    private static void Restore(Form form)
    {
        if (form.IsDisposed) return;
        if (!form.Visible) form.Show();
        // IsIconic also covers a window minimized outside WinForms, where WindowState may not have
        // caught up.
        if (form.WindowState == FormWindowState.Minimized || ValnovikNative.IsIconic(form.Handle))
            ValnovikNative.ShowWindow(form.Handle, 9); // SW_RESTORE
        form.Activate();
        // Activate alone may only flash the taskbar button; SetForegroundWindow relies on the
        // permission granted by the signalling process.
        ValnovikNative.SetForegroundWindow(form.Handle);
    }
}
