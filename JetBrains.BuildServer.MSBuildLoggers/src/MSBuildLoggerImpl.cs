/*
 * Subscribes to project, target, task, message, warning, error and custom events and hands each
 * one to the logger component for its instance, resolved through the Multicaster. Every handler is
 * wrapped so that exceptions are reported rather than propagated. Verbosity is held in a proxy
 * that reads as Quiet before Init and after Dispose, so the MSBuildVerbosity built in the
 * constructor can exist before MSBuild supplies its verbosity. Dispose unsubscribes and disposes
 * all per-instance contexts.
 */
using System;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Impl;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.MSBuildLoggers.Logging.Versions;
using JetBrains.Container;
using log4net;
using Microsoft.Build.Framework;
using JetBrains.BuildServer.MSBuildLoggers.Logging;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    [Serializable, ComponentImplementation, 
    EnsureLoaded(typeof(LoggerModeChanger))]
    public class MSBuildLoggerImpl: IDisposable
    {
        private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
        [NotNull]
        private readonly ILoggingContext myContext;
        [NotNull]
        private readonly IServiceMessageDetector myDetector;
        [NotNull]
        private readonly IAgentUtil myAgent;
        [NotNull]
        private readonly DVerbosityProxy myProxy;
        [NotNull]
        private readonly Logging.Multicaster myMulticaster;
        /// <summary>
        /// Kept so that Dispose can unsubscribe from the same source; it stays null until Init.
        /// </summary>
        private IEventSource myEventSource;

        public MSBuildLoggerImpl([NotNull] ILoggingContext context,
            [NotNull] IServiceMessageDetector detector,
            [NotNull] IAgentUtil agent,
            [NotNull] IInstanceSelector instanceSelectorFactory,
            [NotNull] IPausable pausable)
        {
            myContext = context;
            myDetector = detector;
            myAgent = agent;
            myProxy = new DVerbosityProxy();
            // The proxy's method is passed as the verbosity delegate, so MSBuildVerbosity always
            // asks the proxy, which forwards to whatever Init later sets.
            var verbosity = new MSBuildVerbosity(myProxy.DLoggerVerbosity, agent);
            // These four objects are registered as shared beans in every per-instance container
            // the Multicaster creates.
            myMulticaster = new Logging.Multicaster(myContext, instanceSelectorFactory,
                verbosity,
                myDetector, myAgent, pausable);
        }

        public void Init(DLoggerVerbosity verbosity, IEventSource evt)
        {
            myProxy.Proxy = verbosity;
            myEventSource = evt;
            evt.ProjectStarted += OnProjectStarted;
            evt.ProjectFinished += OnProjectFinished;
            evt.TargetStarted += OnTargetStarted;
            evt.TargetFinished += OnTargetFinished;
            evt.TaskStarted += OnTaskStarted;
            evt.TaskFinished += OnTaskFinished;
            evt.MessageRaised += OnMessageRaised;
            evt.WarningRaised += OnWarningRaised;
            evt.ErrorRaised += OnErrorRaised;
            evt.CustomEventRaised += OnCustomEventRaised;
        }

        void IDisposable.Dispose()
        {
            // Resetting the proxy makes verbosity read as Quiet from now on.
            myProxy.Proxy = null;
            var evt = myEventSource;
            // Without a prior Init there is nothing to unsubscribe, and the method ends here.
            if (evt == null) return;
            evt.ProjectStarted -= OnProjectStarted;
            evt.ProjectFinished -= OnProjectFinished;
            evt.TargetStarted -= OnTargetStarted;
            evt.TargetFinished -= OnTargetFinished;
            evt.TaskStarted -= OnTaskStarted;
            evt.TaskFinished -= OnTaskFinished;
            evt.MessageRaised -= OnMessageRaised;
            evt.WarningRaised -= OnWarningRaised;
            evt.ErrorRaised -= OnErrorRaised;
            evt.CustomEventRaised -= OnCustomEventRaised;
            myMulticaster.Dispose();
            myEventSource = null;
        }

        private delegate void Action();

        /// <summary>
        /// Runs one event handler. It logs the event at debug level, then runs the action. On any
        /// exception the error goes to the build log through the text message channel, falling back
        /// to standard error if that also fails, and it is always written to the internal log.
        /// </summary>
        private void Catch([NotNull] BuildEventArgs evt, [NotNull] Action action)
        {
            try
            {
                LogEvent(evt);
                action.Invoke();
            }
            catch (Exception e)
            {
                var message = "Failed to process MSBuild event: " + evt + ". " + e.Message;
                try
                {
                    myContext.TextMessage.ErrorMessage(DateTime.Now,
                                                       message,
                                                       e.ToString());
                }
                catch (Exception)
                {
                    Console.Error.WriteLine(message);
                    Console.Error.WriteLine(e.ToString());
                }
                LOG.Error(message, e);
            }
        }

        /// <summary>
        /// Each handler below resolves the component for its event kind under the event's own key,
        /// creating that key's context on first use.
        /// </summary>
        private void OnErrorRaised(object sender, BuildErrorEventArgs e)
        {
            Catch(e, () => myMulticaster.FindProcessor<MSBuildMessageLogger>(e).ErrorRaised(e));
        }

        private void OnWarningRaised(object sender, BuildWarningEventArgs e)
        {
            Catch(e, () => myMulticaster.FindProcessor<MSBuildMessageLogger>(e).WarningRaised(e));
        }

        private void OnMessageRaised(object sender, BuildMessageEventArgs e)
        {
            Catch(e, () => myMulticaster.FindProcessor<MSBuildMessageLogger>(e).MessageRaised(e));
        }

        private void OnTaskFinished(object sender, TaskFinishedEventArgs e)
        {
            Catch(e, () => myMulticaster.FindProcessor<MSBuildTaskLogger>(e).TaskFinished(e));
        }

        private void OnTaskStarted(object sender, TaskStartedEventArgs e)
        {
            Catch(e, () => myMulticaster.FindProcessor<MSBuildTaskLogger>(e).TaskStarted(e));
        }

        private void OnTargetFinished(object sender, TargetFinishedEventArgs e)
        {
            Catch(e, () => myMulticaster.FindProcessor<MSBuildTargetLogger>(e).TargetFinished(e));
        }

        private void OnTargetStarted(object sender, TargetStartedEventArgs e)
        {
            Catch(e, () => myMulticaster.FindProcessor<MSBuildTargetLogger>(e).TargetStarted(e));
        }

        private void OnProjectFinished(object sender, ProjectFinishedEventArgs e)
        {
            Catch(e, () =>
                                 {
                                     // Order matters: the project logger must run first, because
                                     // once the finalizer disposes the context, resolving
                                     // components for this key throws.
                                     myMulticaster.FindProcessor<MSBuildProjectLogger>(e).
                                         ProjectFinished(e);
                                     myMulticaster.FindProcessor<MSBuildProjectFinalizer>(e).
                                         DisposeLoggingContext();
                                 });
        }

        private void OnProjectStarted(object sender, ProjectStartedEventArgs e)
        {
            Catch(e, () =>
                                 {
                                     // InstaceUsed is called on the finalizer before the project
                                     // start is logged.
                                     myMulticaster.FindProcessor<MSBuildProjectFinalizer>(e).InstaceUsed();
                                     myMulticaster.FindProcessor<MSBuildProjectLogger>(e).ProjectStarted(e);
                                 });
        }

        private void OnCustomEventRaised(object sender, CustomBuildEventArgs e)
        {
            Catch(e, () => myMulticaster.FindProcessor<MSBuildCustomLogger>(e).CustomEvent(e));
        }

        /// <summary>
        /// Traces each event only when debug logging is enabled; if the key can't be computed, the
        /// trace shows "???" instead of failing. It prints the key, event type, message, the
        /// version of the assembly defining BuildEventArgs and the event timestamp.
        /// </summary>
        private void LogEvent([NotNull] BuildEventArgs e)
        {
            if (!LOG.IsDebugEnabled) return;
            var loggingKey = "???";
            try
            {
                loggingKey = myMulticaster.
                    GetLoggingKey(e).ToString();
            }
            catch (Exception ex)
            {
                LOG.DebugFormat("Failed to complete logging key: {0}", ex.ToString(),e.GetType().Name, e.Message);
            }
            LOG.DebugFormat("Log[{0}, {3}]: {1} {2} at {4}", loggingKey, e.GetType().Name, e.Message, typeof(BuildEventArgs).Assembly.GetName().Version, e.Timestamp);
        }

        /// <summary>
        /// Holds the delegate that MSBuild's verbosity is read through. DLoggerVerbosity copies it
        /// to a local first, so a concurrent reset to null between the check and the call cannot
        /// cause a null invocation; it returns Quiet when the delegate is unset.
        /// </summary>
        private class DVerbosityProxy
        {
            private DLoggerVerbosity myProxy;

            public DLoggerVerbosity Proxy
            {
                set { myProxy = value; }
                get { return myProxy; }
            }

            public LoggerVerbosity DLoggerVerbosity()
            {
                var verbosity = myProxy;
                if (verbosity != null)
                {
                    return verbosity();
                }
                return LoggerVerbosity.Quiet;
            }
        }
    }
}
