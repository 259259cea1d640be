/*
 * Subscribes a COM event sink to a connection point, using the
 * System.Runtime.InteropServices.ComTypes interfaces, and ends the subscription when disposed. The
 * constructor finds the connection point for the GUID of TEventInterface and advises the sink
 * through a bracket stored in Disposables. Dispose terminates Disposables, which runs the matching
 * Unadvise with the cookie Advise returned. Failures in lookup or advise become
 * InvalidOperationException, carrying the interface name, the source and the inner message.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.VsIntegration.resources;

namespace JetBrains.VsIntegration.Infra
{
  public sealed class ConnectionPointCookie<TEventInterface> : IDisposable
    where TEventInterface : class
  {
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables;

    private ConnectionPointCookie([NotNull] IConnectionPointContainer source, [NotNull] TEventInterface sink)
    {
      // Defined under the eternal lifetime, so only Dispose ends it.
      Disposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime) Lifetimes.Define(EternalLifetime.Instance);

      if (source == null) throw new ArgumentNullException("source");
      if (sink == null) throw new ArgumentNullException("sink");

      IConnectionPoint cp;
      try
      {
        // The interface type's GUID is used as the connection point's IID, so TEventInterface must
        // carry the COM interface GUID.
        Guid iid = typeof(TEventInterface).GUID;
        source.FindConnectionPoint(ref iid, out cp);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(
          string.Format(SR.ConnnectionPointCookie_CantFindWithReason, typeof(TEventInterface).AssemblyQualifiedName,
                        source, ex.Message), ex);
      }
      if (cp == null)
        throw new InvalidOperationException(
          string.Format(SR.ConnnectionPointCookie_CantFindNoReason, typeof(TEventInterface).AssemblyQualifiedName,
                        source));

      try
      {
        int dwCookie = 0;
        // dwCookie is shared by both lambdas: Advise runs now and writes it, and Unadvise reads it
        // later.
        Disposables.Add(Disposable.CreateBracket_FinalizableSingleThreaded("Unadvise Connection Point",
          () => cp.Advise(sink, out dwCookie),
          () => cp.Unadvise(dwCookie)));
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(
          string.Format(SR.ConnectionPointCookie_AdviseFail, typeof(TEventInterface).AssemblyQualifiedName, source,
                        ex.Message), ex);
      }
    }

    [NotNull]
    public static IDisposable CreateApartmentThreaded([NotNull] IConnectionPointContainer source,
                                                       [NotNull] TEventInterface sink)
    {
      return new ConnectionPointCookie<TEventInterface>(source, sink);
    }

    [NotNull]
    public static IDisposable CreateSingleThreaded([NotNull] IConnectionPointContainer source, [NotNull] TEventInterface sink,
                                                   IThreading threading)
    {
      // Only this factory checks that the caller is on the dispatcher thread; both factories build
      // the same object.
      threading.Dispatcher.AssertAccess();
      return new ConnectionPointCookie<TEventInterface>(source, sink);
    }

    void IDisposable.Dispose()
    {
      Disposables.Terminate();
    }
  }
}
