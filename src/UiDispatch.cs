using System;
using System.Diagnostics;
using Microsoft.UI.Dispatching;

namespace WelnoVik
{
    /// <summary>UI-thread dispatch usable from code that has no XAML handle (ViewModels).</summary>
    public static class UiDispatch
    {
        /// <summary>
        /// Must be set from the UI thread at startup; until then RunAtUI drops its work.
        /// </summary>
        public static DispatcherQueue Queue { get; set; }
        public static bool HasThreadAccess => Queue?.HasThreadAccess ?? false;

        public static void RunAtUI(this Action callback)
        {
            var q = Queue;
            if (q == null) return; // no dispatcher yet — drop rather than crash
            // On the UI thread the callback runs inline, otherwise it is queued. Exceptions are
            // swallowed either way, breaking only under a debugger.
            if (q.HasThreadAccess) { try { callback(); } catch (Exception) { if (Debugger.IsAttached) Debugger.Break(); } }
            else q.TryEnqueue(new DispatcherQueueHandler(() => { try { callback(); } catch (Exception) { if (Debugger.IsAttached) Debugger.Break(); } }));
        }
    }
}
