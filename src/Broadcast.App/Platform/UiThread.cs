using System;
using Microsoft.UI.Dispatching;

namespace Broadcast.App.Platform;

/// <summary>An engine callback arrives on its own thread, so its work is posted to the UI thread's queue.
/// A posted callback's throw would unwind the dispatcher loop and stop the app, so every handler is
/// wrapped and a failure leaves a trail in the crash log instead.</summary>
internal static class UiThread
{
    /// <summary>
    /// Returns false when the queue will not take the work, in which case it never runs. A throw is
    /// caught on the UI thread itself.
    /// </summary>
    public static bool Run(this DispatcherQueue queue, Action work) =>
        queue.TryEnqueue(() =>
        {
            try { work(); }
            catch (Exception e) { Crash.Write("ui-post", e); }
        });
}
