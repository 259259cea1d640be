using System;
using System.Reflection;
using JetBrains.Application.Env;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.SyneLio.RsFacade;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.SyneLio.RsPlugin
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class RsPluginInstallerAttribute : RsPluginInstallerAttributeBase
    {
        public override void Install(Assembly pluginAssembly, Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider)
        {
            var host = JetVisualStudioHost.GetOrCreateHost(serviceProvider);
            // The catalogue change goes through the reentrancy guard, which runs it now or queues
            // it for later.
            ReentrancyGuard.Current.ExecuteOrQueue("Register RsPlugin assembly in full parts catalogue set",
                () => host.Environment.FullPartCatalogSet.Add(ConvertAssemblyToPartsCatalogue(pluginAssembly)));
        }

        private static IPartsCatalogue ConvertAssemblyToPartsCatalogue(Assembly assembly)
        {
            var locations = new FileSystemPath[] { new FileSystemPath(assembly.Location) };
            // The catalogue reads parts from the assembly's file location, so the assembly must
            // have been loaded from disk.
            return new MetadataPartsCatalogue(locations, new FlyweightPartFactory(), CreateAssemblyResolver);
        }

        private static IAssemblyResolver CreateAssemblyResolver(Lifetime lifetime)
        {
            // Referenced assemblies are looked up in the folder that holds the JetEnvironment
            // assembly.
            var resharperHostDirectory = typeof (JetEnvironment).Assembly.GetPath().Directory;
            return new DefaultAssemblyResolver(new[] { resharperHostDirectory });
        }
    }
}
