using JetBrains.Container;

namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// Plug-ins of a program. Callers only take it as a dependency; the plug-in assemblies
  /// themselves reach the container through its binder (DependentAssemblyWithComponents).
  /// </summary>
  public interface IPluginManager
  {
  }

  [ComponentImplementation]
  public class PluginManager : IPluginManager
  {
  }
}
