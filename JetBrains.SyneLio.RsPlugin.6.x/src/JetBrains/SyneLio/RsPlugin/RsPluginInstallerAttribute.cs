/*
 * Registers a plugin assembly with the Visual Studio hosted environment by turning the assembly
 * file into a parts catalogue and adding it to the full catalogue set.
 */
using System;
using System.Reflection;
using JetBrains.Application.Env;
using JetBrains.Application.Parts;
using JetBrains.SyneLio.RsFacade;
using JetBrains.Metadata.Reader.API;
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
      // ExecuteOrQueue may run the registration now or defer it, so the catalogue may not yet be
      // in the set when Install returns.
      ReentrancyGuard.Current.ExecuteOrQueue("Register RsPlugin assembly in full parts catalogue set", () =>
        host.Environment.FullPartCatalogSet.Add(new[] { ConvertAssemblyToPartsCatalogue(pluginAssembly) }));
    }

    private static IPartsCatalogue ConvertAssemblyToPartsCatalogue(Assembly assembly)
    {
      // The catalogue is built from the assembly's file on disk, so an assembly without a file
      // location cannot be turned into one this way.
      var files = new [] { new FileSystemPath(assembly.Location) };
      return new MetadataPartsCatalogue(files, new FlyweightPartFactory(), CreateAssemblyResolver);
    }

    private static IAssemblyResolver CreateAssemblyResolver(JetBrains.DataFlow.Lifetime lifetime)
    {
      // References are resolved from the directory that holds the assembly defining
      // JetEnvironment.
      FileSystemPath path = typeof(JetEnvironment).Assembly.GetPath().Directory;
      return new DefaultAssemblyResolver(new [] { path });
    }
  }
}
