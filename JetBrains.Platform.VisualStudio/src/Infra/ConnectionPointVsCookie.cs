/*
 * Follows the same subscription pattern as ConnectionPointCookie, but over the Visual Studio OLE
 * interop IConnectionPointContainer, whose Advise yields a uint cookie. The constructor looks up
 * the connection point by the GUID of TEventInterface and advises the sink inside a bracket held
 * by Disposables. Dispose terminates Disposables to unadvise. Lookup errors, a null connection
 * point and advise errors are each rethrown as InvalidOperationException with the interface name
 * and the source.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.VsIntegration.resources;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.Infra
{
  public sealed class ConnectionPointVsCookie<TEventInterface> : IDisposable
    where TEventInterface : class
  {
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables;

    private ConnectionPointVsCookie([NotNull] IConnectionPointContainer source, [NotNull] TEventInterface sink)
    {
      // Created before the argument checks; because its parent is eternal, only Dispose terminates
      // it.
      Disposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime) Lifetimes.Define(EternalLifetime.Instance);

      if (source == null) throw new ArgumentNullException("source");
      if (sink == null) throw new ArgumentNullException("sink");

      IConnectionPoint cp;
      try
      {
        Guid iid = typeof(TEventInterface).GUID;
        source.FindConnectionPoint(ref iid, out cp);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(
          string.Format(SR.ConnnectionPointCookie_CantFindWithReason, typeof(TEventInterface).AssemblyQualifiedName,
                        source, ex.Message), ex);
      }
      // A null connection point returned without an exception gets its own message, without an
      // inner reason.
      if (cp == null)
        throw new InvalidOperationException(
          string.Format(SR.ConnnectionPointCookie_CantFindNoReason, typeof(TEventInterface).AssemblyQualifiedName,
                        source));

      try
      {
        uint dwCookie = 0;
        // Advise runs during this call and stores the cookie in the captured local, which the
        // unadvise lambda reads at disposal.
        Disposables.Add(Disposable.CreateBracket_FinalizableSingleThreaded("Unadvise VS Connection Point\\r\\n",
          ()=> cp.Advise(sink, out dwCookie),
          ()=> cp.Unadvise(dwCookie)));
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
      return new ConnectionPointVsCookie<TEventInterface>(source, sink);
    }

    [NotNull]
    public static IDisposable CreateSingleThreaded([NotNull] IConnectionPointContainer source,
                                                   [NotNull] TEventInterface sink,
                                                   [NotNull] IThreading threading)
    {
      // Checked before the dispatcher assertion, so a null threading argument gives
      // ArgumentNullException.
      if (threading == null) throw new ArgumentNullException("threading");
      threading.Dispatcher.AssertAccess();
      return new ConnectionPointVsCookie<TEventInterface>(source, sink);
    }

    void IDisposable.Dispose()
    {
      Disposables.Terminate();
    }
  }
}
