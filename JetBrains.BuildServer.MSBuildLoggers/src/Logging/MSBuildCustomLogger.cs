/*
 * Routes custom MSBuild events for one logging key. Events that implement the SyneLio logging
 * interface first get the filter's pending blocks opened. They then run their own logging against
 * services looked up from the component container through a small adapter. Any other custom event
 * is ignored.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Logging
{
  using JetBrains.BuildServer.MSBuildLoggers.Logging.Versions;
  using JetBrains.Container;
  using Microsoft.Build.Framework;
  using log4net;

  /// <summary>
  /// Handles custom build events per logging key; only events that carry their own SyneLio logging
  /// action are acted on.
  /// </summary>
  public class MSBuildCustomLogger
  {
    private readonly MSBuildLogFilter myFilter;
    private readonly MSBuildLoggingKey myKey;
    private readonly IServiceProvider myContainer;

    private readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();



    public MSBuildCustomLogger(IComponentContainer container, MSBuildLogFilter filter, MSBuildLoggingKey key)
    {
      myFilter = filter;
      myKey = key;
      myContainer = new ContainerAdapter(container);
    }

    public void CustomEvent(CustomBuildEventArgs e)
    {
      var syneLioEvent = e as ISyneLioCustomLogBuildEventArgs;
      if (syneLioEvent != null)
        HandleSyneLioEvent(syneLioEvent);
    }

    private void HandleSyneLioEvent(ISyneLioCustomLogBuildEventArgs syneLioEvent)
    {
      // Opens any deferred project, target or task blocks first, so output from the event lands
      // inside them rather than before them.
      myFilter.FlushStack();
      LOG.DebugFormat("[{0}] Custom message {1}", myKey, syneLioEvent);
      syneLioEvent.DoLogging(myContainer);
    }

    private class ContainerAdapter : IServiceProvider
    {
      private readonly IComponentContainer myContainer;

      public ContainerAdapter(IComponentContainer container)
      {
        myContainer = container;
      }

      public T GetService<T>()
      {
        // Looks up the component registered for typeof(T) and casts it to T.
        return (T) myContainer.GetComponent(typeof (T));
      }
    }
  }
}
