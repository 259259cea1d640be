/*
 * Routes each MSBuild event to a per-instance logging context, keyed by what the instance selector
 * derives from the event. Contexts are created lazily under one lock. Each gets its own container
 * holding the shared beans and a fixed set of logger components. A child key's context is normally
 * forked from its parent's, and the child's finalizer is linked to the parent's. Dispose disposes
 * every context, after which any processor lookup throws.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers.Impl;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.MSBuildLoggers.Logging.Versions;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.TestRunnerCommon;
using JetBrains.SyneLio.Utils;
using log4net;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers.Logging
{
    public class Multicaster: IDisposable
    {
        private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
        private readonly ILoggingContext myLogging;
        private readonly object[] myBeans;
        private readonly IInstanceSelector myInstanceSelector;
        /// <summary>
        /// Holds one context per key; entries stay until Dispose, even after a context itself has
        /// been disposed.
        /// </summary>
        private readonly Dictionary<MSBuildLoggingKey, IExtensibleLoggingContext> myProcessors =
          new Dictionary<MSBuildLoggingKey, IExtensibleLoggingContext>();
        private bool myIsDisposed = false;

        public Multicaster(ILoggingContext logging, IInstanceSelector selector, params object[] beans)
        {
            myLogging = logging;
            myBeans = beans;
            myInstanceSelector = selector;
        }

        private void AssertNotDisposed()
        {
            if (myIsDisposed) throw new ObjectDisposedException("Logging context is disposed");
        }

        public T FindProcessor<T>(BuildEventArgs args)
        {
            return FindService<T>(GetLoggingKey(args));
        }

        public MSBuildLoggingKey GetLoggingKey(BuildEventArgs args)
        {
            return myInstanceSelector.FromEvent(args);
        }

        private T FindService<T>(MSBuildLoggingKey key)
        {
            IExtensibleLoggingContext processor;
            // The lock is reentrant, so creating a child's processor can recursively look up or
            // create its parent's on the same thread.
            lock (this)
            {
                AssertNotDisposed();
                if (!myProcessors.TryGetValue(key, out processor))
                {
                    LOG.InfoFormat("Create processor for: {0}", key);
                    processor = CreateProcessor(key);
                    myProcessors[key] = processor;
                }
                try
                {
                    // Asking for the context type itself returns it even when it is disposed, and
                    // CreateExtensibleLogger relies on this to test IsDisposed. Any other service
                    // requires a live context.
                    if (typeof (IExtensibleLoggingContext).IsAssignableFrom(typeof (T)))
                        return (T) processor;
                    if (processor.IsDisposed) throw new ObjectDisposedException("LoggingContext is disposed for key: " + key);
                    return (T) processor.Container.GetComponent(typeof (T));
                }
                catch (Exception e)
                {
                    // Failures in the cast, the disposed check or the container lookup are logged
                    // and rethrown wrapped. A disposed Multicaster or a failing creation escapes
                    // unwrapped, because those steps sit outside this try.
                    var message = "Failed to create component: " + typeof (T) + ". " + e.Message + " for key: " + key;
                    LOG.Error(message, e);
                    throw new Exception(message, e);
                }
            }
        }

        /// <summary>
        /// Chooses where the new flow forks from: the root logging context when there is no parent
        /// or the parent is disposed, otherwise the parent's own context.
        /// </summary>
        [NotNull] private IExtensibleLoggingContext CreateExtensibleLogger(ref MSBuildLoggingKey key)
        {
            var parentKey = key.ParentKey;
            if (parentKey == null) return myLogging.ForNewFlowId();
            if (FindService<IExtensibleLoggingContext>(parentKey).IsDisposed)
            {
                LOG.Warn("Failed to access disposed parent context. New context will be created for: " +
                    key);
                LOG.Debug("Failed to access disposed parent context. New context will be created for: " +
                    key + ", " + Environment.StackTrace);
                // Dropping the parent through the ref parameter makes CreateProcessor register a
                // parent-less key and skip linking finalizers. The dictionary still stores the
                // context under the original key.
                key = key.RemoveParent();
                return myLogging.ForNewFlowId();
            }
            // The parent's filter stack is flushed before the child flow is forked from the
            // parent's context.
            FindService<MSBuildLogFilter>(parentKey).FlushStack();
            return FindService<ILoggingContext>(parentKey).
                ForNewFlowId();
        }

        [NotNull]
        private IExtensibleLoggingContext CreateProcessor(
            [NotNull] MSBuildLoggingKey key, params object[] extraBeans)
        {
            var context = CreateExtensibleLogger(ref key);
            var container = context.Container;
            foreach (var bean in myBeans)
            {
                container.RegisterComponent(bean);
            }
            foreach (var bean in extraBeans)
            {
                container.RegisterComponent(bean);
            }
            // The container and the key are registered so that the added components can take them
            // as dependencies.
            container.RegisterComponent(container);
            container.RegisterComponent(key);

            container.AddComponent(typeof (MSBuildLogFilter));
            container.AddComponent(typeof (MSBuildMessageLogger));
            container.AddComponent(typeof (MSBuildTaskLogger));
            container.AddComponent(typeof (MSBuildTargetLogger));
            container.AddComponent(typeof (MSBuildProjectLogger));
            container.AddComponent(typeof (MSBuildCustomLogger));
            container.AddComponent(typeof(ProcessRunImpl));
            container.AddComponent(typeof (TestRunnerHelper));
            container.AddComponent(typeof (NUnitMSBuildArgumentsFactory));
            container.AddComponent(typeof (NUnitPluginTypeFactory));
            container.AddComponent(typeof (MSBuildProjectFinalizer));

            // The finalizer is resolved now so that, for a child key, it can be linked to the
            // parent's finalizer, which is itself created on demand.
            var finalizer = (MSBuildProjectFinalizer) container.
                GetComponent(typeof (MSBuildProjectFinalizer));
            if (key.ParentKey != null)
            {
                var parentFinalizer = 
                    FindService<MSBuildProjectFinalizer>(key.ParentKey);
                parentFinalizer.RegisterChild(key);
                finalizer.Parent = parentFinalizer;
            }
            
            return context;
        }

        public void Dispose()
        {
            lock (this)
            {
                LOG.InfoFormat("Disposing Multicaster with {0} loggers", myProcessors.Count);
                // Set before disposing so any later FindService throws ObjectDisposedException
                // instead of recreating contexts.
                myIsDisposed = true;
                foreach (var processor in myProcessors.Values)
                {
                    processor.Dispose();
                }
                myProcessors.Clear();
            }
        }
    }
}
