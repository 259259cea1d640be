/*
 * Adds the plugin assembly to the host environment's full parts catalogue set so the container can
 * find its components. Install defers the work through the reentrancy guard. It then builds a
 * metadata-based catalogue from the assembly's file location, and that catalogue resolves
 * referenced assemblies from the directory of the environment's own assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using JetBrains.Application.Env;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.SyneLio.DotCoverFacade;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.SyneLio.DotCoverPlugin
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class DotCoverPluginInstallerAttribute : DotCoverPluginInstallerAttributeBase
    {
        public override void Install(Assembly pluginAssembly, Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider)
        {
            // The guard runs the registration now, or queues it for later if the current call
            // stack cannot safely run it, so Install may return before the catalogue is added.
            ReentrancyGuard.Current.ExecuteOrQueue("Register dotCover plugin assembly in full parts catalogue set",
                                                   () => JetVisualStudioHost
                                                             .GetOrCreateHost(serviceProvider)
                                                             .Environment.FullPartCatalogSet
                                                             .Add(new[] { ConvertAssemblyToPartsCatalogue(pluginAssembly) }));
        }

        private static IPartsCatalogue ConvertAssemblyToPartsCatalogue(Assembly assembly)
        {
            // The catalogue reads metadata from the file path, so the assembly must have a real
            // Location on disk.
            IList<FileSystemPath> paths = new[] { new FileSystemPath(assembly.Location) };
            return new MetadataPartsCatalogue(paths, new FlyweightPartFactory(), CreateAssemblyResolver);
        }

        private static IAssemblyResolver CreateAssemblyResolver(Lifetime lifetime)
        {
            // The lifetime argument is not used; references resolve only from the folder that
            // holds the assembly defining JetEnvironment.
            return new DefaultAssemblyResolver(new[] { typeof(JetEnvironment).Assembly.GetPath().Directory });
        }
    }
}
