using System;
using System.Reflection;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.SyneLio.RsFacade;

namespace JetBrains.SyneLio.RsPlugin
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
  public sealed class RsPluginInstallerAttribute : RsPluginInstallerAttributeBase
  {
    public override void Install(Assembly pluginAssembly, Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider)
    {
      JetBrains.Application.ShellComponent.Shell.Change.Advise_RaisingFront(args =>
        {
            if (args.New == null)
              return;
            args.New.Invocator.ReentrancyGuard.Queue("InstallReSharperPlugin", () =>
              {
                  // The queued step may run later, after another shell has replaced this one or
                  // while it shuts down; loading is skipped in those cases.
                  if (ReferenceEquals(JetBrains.Application.ShellComponent.Shell.Value, args.New) && args.New.State != JetBrains.ComponentModel.ComponentContainerState.Disposing
                      && args.New.State != JetBrains.ComponentModel.ComponentContainerState.Disposed)
                  {
                      args.New.LoadAssemblies(pluginAssembly);
                  }
              });
        });
    }
  }
}
