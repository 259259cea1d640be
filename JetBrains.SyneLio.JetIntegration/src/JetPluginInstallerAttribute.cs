/*
 * Assembly-level attribute that a plug-in assembly carries. Its Install override receives the
 * loaded assembly and the Visual Studio service provider.
 */
using System;
using System.Reflection;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.SyneLio.JetIntegration
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
  public abstract class JetPluginInstallerAttribute : Attribute
  {
    public abstract void Install(Assembly pluginAssembly, IServiceProvider serviceProvider);
  }
}
