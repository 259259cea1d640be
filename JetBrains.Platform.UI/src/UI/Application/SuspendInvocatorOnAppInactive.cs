/*
 * Passes the application-active state into the threading layer so that recurring activity is only
 * allowed while the application is active. When no active-state component is supplied, nothing is
 * linked and the threading setting keeps its own value.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.Threading;

namespace JetBrains.UI.Application
{
  internal sealed class SuspendInvocatorOnAppInactive
  {
    public SuspendInvocatorOnAppInactive(Lifetime lifetime, [NotNull] IThreading threading, [Optional] IIsApplicationActiveState isApplicationActiveState)
    {
      if (threading == null) 
        throw new ArgumentNullException("threading");
      
      if (isApplicationActiveState == null)
        return;

      // From here on, IsRecurringActivityAllowed follows IsApplicationActive until the lifetime
      // ends.
      isApplicationActiveState.IsApplicationActive.FlowInto(lifetime, threading.IsRecurringActivityAllowed);
    }
  }
}
