/*
 * Installs the plugin assembly into the Visual Studio host's full parts catalogue set.
 * ExecuteOrQueue on the current reentrancy guard either adds it at once or defers it until
 * execution is allowed. The catalogue reads parts from the assembly's file through a metadata
 * reader. It resolves referenced assemblies from the folder that holds JetEnvironment's assembly.
 */
using System;
using System.Linq;
using System.Reflection;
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
      var visualStudioHost = JetVisualStudioHost.GetOrCreateHost(serviceProvider);

      // Register RsPlugin assembly in full parts catalogue set
      ReentrancyGuard.Current.ExecuteOrQueue("Register RsPlugin assembly in full parts catalogue set", () =>
        visualStudioHost.Environment.FullPartCatalogSet.Add(
          ConvertAssemblyToPartsCatalogue(pluginAssembly)));
    }

    /// <summary>
    /// Builds a one-file catalogue from the assembly's location on disk, so the assembly must have
    /// been loaded from a file.
    /// </summary>
    private static IPartsCatalogue ConvertAssemblyToPartsCatalogue(Assembly assembly)
    {
      var paths = new[] { new FileSystemPath(assembly.Location) }.ToList();
      return new MetadataPartsCatalogue(paths,
        new FlyweightPartFactory(),
        CreateAssemblyResolver);
    }

    /// <summary>
    /// Called by the catalogue with a lifetime that this resolver ignores.
    /// </summary>
    private static IAssemblyResolver CreateAssemblyResolver(Lifetime lifetime)
    {
      var resolutionFolder = FileSystemPathEx.GetPath(typeof(JetBrains.Application.Env.JetEnvironment).Assembly).Directory;
      return new DefaultAssemblyResolver(new[] { resolutionFolder });
    }
  }
}
