/*
 * Waits once for a text buffer to finish loading and then runs a callback. Advise builds a sink
 * that subscribes to the buffer's data events through a connection point; on the load-completed
 * event the sink terminates its lifetime, dropping the subscription and writing a log line, and
 * only then calls the callback. Exceptions from either step are logged and the event still returns
 * S_OK.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.Infra;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using IVsTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;

namespace JetBrains.VsIntegration.Whidbey.DocumentModel
{
  internal class VsTextBufferLoadedEventSink : IVsTextBufferDataEvents, IDisposable
  {
    /// <summary>
    /// Owns the log bracket and the connection-point subscription; terminating it ends both, on
    /// load completion or on Dispose.
    /// </summary>
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = Lifetimes.Define(EternalLifetime.Instance);


    private VsTextBufferLoadedEventSink(
      [NotNull] IVsTextBuffer buffer,
      [NotNull] Action FOnLoad,
      [NotNull] IThreading threading)
    {
      buffer.AssertNotNull();
      if (FOnLoad == null) throw new ArgumentNullException("FOnLoad");
      if (threading == null) throw new ArgumentNullException("threading");

      myFOnLoad = FOnLoad;

      // Logs a running count of sinks, incremented when this sink is set up and decremented when
      // its lifetime terminates.
      Disposables.AddBracket(() => Logger.LogMessage("[TextBufferLoad] Created ^{0}.", ++myTmp), () => Logger.LogMessage("[TextBufferLoad] Destroyed v{0}.", --myTmp));

      Disposables.Add(
        ConnectionPointVsCookie<IVsTextBufferDataEvents>.CreateSingleThreaded(buffer.GetConnectionPointContainerVs(), this, threading)
        );
    }


    public static void Advise(
      [NotNull] IVsTextBuffer buffer,
      [NotNull] Action FOnLoad,
      [NotNull] IThreading threading)
    {
      new VsTextBufferLoadedEventSink(buffer, FOnLoad, threading);
    }

    #region IDisposable Members

    void IDisposable.Dispose()
    {
      Disposables.Terminate();
    }

    #endregion

    /// <summary>
    /// Shared by every sink and read only for these log messages.
    /// </summary>
    private static int myTmp;

    [NotNull]
    private readonly Action myFOnLoad;

    #region IVsTextBufferDataEvents Members

    void IVsTextBufferDataEvents.OnFileChanged(uint grfChange, uint dwFileAttrs)
    {
    }

    /// <summary>
    /// The fReload argument is not read, so first loads and reloads are handled alike.
    /// </summary>
    int IVsTextBufferDataEvents.OnLoadCompleted(int fReload)
    {
      try
      {
        Disposables.Terminate();
        myFOnLoad();
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
      return VSConstants.S_OK;
    }

    #endregion
  }
}
