/*
 * Extension methods for a WPF Dispatcher that reject null arguments with ArgumentNullException
 * before touching the dispatcher. They then either check that the caller is on the dispatcher's
 * thread or hand an action to it.
 */
using System;
using System.Windows.Threading;

using JetBrains.Annotations;
using JetBrains.Threading;

namespace JetBrains.UI.Avalon
{
  public static class DispatcherEx
  {
    public static void AssertAccess([NotNull] this Dispatcher dispatcher)
    {
      if (dispatcher == null)
        throw new ArgumentNullException("dispatcher");
      // Off the dispatcher's thread this throws, and the exception carries the owning thread.
      if (!dispatcher.CheckAccess())
        throw new ThreadAccessException(dispatcher.Thread);
    }

    public static void BeginOrInvoke([NotNull] this Dispatcher dispatcher, [NotNull] Action action)
    {
      if (dispatcher == null)
        throw new ArgumentNullException("dispatcher");
      if (action == null)
        throw new ArgumentNullException("action");

      // On the dispatcher's own thread the action runs synchronously at Send priority before this
      // returns; from any other thread it is queued at Normal priority and the caller does not
      // wait.
      if (dispatcher.CheckAccess())
        dispatcher.Invoke(DispatcherPriority.Send, action);
      else
        dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
    }

    public static void BeginInvoke([NotNull] this Dispatcher dispatcher, [NotNull] Action action)
    {
      if (dispatcher == null)
        throw new ArgumentNullException("dispatcher");
      if (action == null)
        throw new ArgumentNullException("action");

      dispatcher.BeginInvoke(action);
    }

    public static void BeginInvoke([NotNull] this Dispatcher dispatcher, DispatcherPriority priority, [NotNull] Action action)
    {
      if (dispatcher == null)
        throw new ArgumentNullException("dispatcher");
      if (action == null)
        throw new ArgumentNullException("action");

      dispatcher.BeginInvoke(action, priority);
    }
  }
}
