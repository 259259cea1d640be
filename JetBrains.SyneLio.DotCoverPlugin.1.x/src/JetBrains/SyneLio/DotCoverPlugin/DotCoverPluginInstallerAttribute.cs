/*
 * Registers an installer at assembly level that loads this plugin assembly into each shell as it
 * appears. On every shell change it queues work on that shell's reentrancy guard. The queued work
 * installs an assembly resolver for the plugin into the current AppDomain and then loads the
 * assembly into the shell.
 */
using System;
using System.Reflection;
using JetBrains.Application;
using JetBrains.ComponentModel;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.SyneLio.DotCoverFacade;

[assembly: DotCoverPluginInstaller]

namespace JetBrains.SyneLio.DotCoverPlugin
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=false)]
    public sealed class DotCoverPluginInstallerAttribute : DotCoverPluginInstallerAttributeBase
    {
        private readonly Lifetime Disposables = new Lifetime(false); 

        public override void Install(Assembly pluginAssembly, Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider)
        {
            ShellComponent.Shell.Change.Advise_RaisingFront(Disposables, args =>
            {
                Shell shell = args.New;
                shell.Invocator.ReentrancyGuard.Queue("InstallDotCoverPlugin", () =>
                {
                    ComponentContainerState state = shell.State;

                    // Skips the queued work if, by the time it runs, the shell has been replaced
                    // or is being disposed.
                    if (ShellComponent.Shell.Value != shell || state == ComponentContainerState.Disposed || state == ComponentContainerState.Disposing)
                        return;

                    // The resolver is installed before LoadAssemblies, so it is in place while the
                    // shell loads the plugin. The using block disposes it afterwards.
                    using (AssemblyResolver resolver = AssemblyResolver.FromAssembly(pluginAssembly))
                    {
                        resolver.Install(AppDomain.CurrentDomain);
                        shell.LoadAssemblies(pluginAssembly);
                    }
                });
            });
        }
    }
}
