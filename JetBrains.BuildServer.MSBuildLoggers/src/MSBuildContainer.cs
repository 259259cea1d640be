/*
 * Sets up the dependency containers that loggers and tasks resolve services from. The base
 * constructs an assembly resolver for this assembly's directory, creates a container for a named
 * configuration and binds this assembly's types into it. A static holder shares one standalone
 * container process-wide; it is created lazily and replaced after Dispose.
 */
using System;
using JetBrains.Annotations;
using JetBrains.SyneLio.Utils;
using log4net;
using JetBrains.Container;
using System.Reflection;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    public class MSBuildContainerBase : IDisposable, IServiceProvider
    {
        [NotNull] private readonly ContainerBase myContainer;

        protected MSBuildContainerBase(string configuration)
        {
            new AssemblyResolver(AssemblyHelper.GetAssemblyDirectory(GetType().Assembly));
            myContainer = new JetContainer(false, configuration);
            myContainer.Binder.BindAssemblyRecursive(GetType().Assembly);
        }

        protected void RegisterComponent([NotNull] Object o)
        {
            myContainer.RegisterComponent(o, false);
        }

        public T GetService<T>()
        {
            return (T) myContainer.GetComponent(typeof (T));
        }

        public void Dispose()
        {
            myContainer.Dispose();
        }
    }

    public class MSBuildContainer: MSBuildContainerBase
    {
        public MSBuildContainer() : base("standalone")
        {
            LogManager
                .GetLogger(GetType())
                .InfoFormat("Starting from MSBuild container");
        }
    }

    public static class MSBuildContainerHolder
    {
        private static readonly object ourLock = new object();

        [NotNull]
        public static MSBuildContainer Instance
        {
            get
            {
              // Double-checked locking: the volatile read skips the lock once the container
              // exists, and the second read under the lock ensures only one container is built
              // when threads race.
              var instance = ourInstance;
              if (instance != null)
              {
                return instance;
              }
              lock (ourLock)
              {
                instance = ourInstance;
                if (instance != null)
                {
                  return instance;
                }
                instance = new MSBuildContainer();
                ourInstance = instance;
                return instance;
              }
            }
        }

        public static void Dispose()
        {
            MSBuildContainer instance;
            if (ourInstance == null) return;
            lock (ourLock)
            {
                // The field is cleared before disposing, so the next Instance call builds a fresh
                // container.
                instance = ourInstance;
                ourInstance = null;
                instance.Dispose();
            }
        }

        [CanBeNull] private static volatile MSBuildContainer ourInstance;
    }
}
