/*
 * Adds a shell trace listener to the Debug listener collection for the component's lifetime, and
 * removes that same instance when the lifetime ends.
 */
using System.Diagnostics;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application
{
    [EnvironmentComponent(Sharing.Common)]
    internal sealed class AdjustSystemTraceListeners
    {
        private readonly ShellTraceListener myTraceListener = new ShellTraceListener();

        public AdjustSystemTraceListeners(Lifetime lifetime)
        {
            // The Contains check keeps this instance from being registered twice.
            if (!Debug.Listeners.Contains(myTraceListener))
            {
                Debug.Listeners.Add(myTraceListener);
            }

            lifetime.AddAction(() => Debug.Listeners.Remove(myTraceListener));
        }
    }
}
