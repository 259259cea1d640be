/*
 * Filters component types by configuration before handing them on. A type reaches the wrapped
 * collector only if every ComponentConfiguration attribute on it accepts the configuration given
 * at construction.
 */
using System;

using System.Reflection;

namespace JetBrains.Container
{
  public class ComponentConfigurationCheckingCollector : IComponentCollector
  {
    private readonly IComponentCollector myHost;
    private readonly string myConfiguration;

    public ComponentConfigurationCheckingCollector(IComponentCollector host, string configuration)
    {
      myHost = host;
      myConfiguration = configuration;
    }

    public void AddComponent(Type impl)
    {
      // The attributes are declared Inherited = false, so only those on impl itself are found. A
      // type with none of them is always forwarded.
      object[] attributes = impl.GetCustomAttributes(typeof(ComponentConfiguration), true);

      foreach (ComponentConfiguration attribute in attributes)
      {
        if(!attribute.AcceptsConfiguration(myConfiguration))
          return;
      }

      myHost.AddComponent(impl);
    }
  }
}
