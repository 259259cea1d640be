/*
 * Builds the environment for the command-line tool. It injects the given components into a fresh
 * container, composes it and allows asynchronous dispatcher behavior. It then creates a
 * JetEnvironment with a default product and adds the InspectCode product descriptor for the same
 * lifetime.
 */
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.Components;
using System;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode
{
  public class InspectCodeHost : IJetHost
  {
    private readonly JetEnvironment myEnvironment;

    public InspectCodeHost(Lifetime lifetime, string configuration, params object[] componentsToInject)
    {
      var container = new ComponentContainer(lifetime, "CommandLineHostInfo");
      foreach (var component in componentsToInject)
        container.Inject(component);

      // Compose runs after all injections, so the container sees every supplied component.
      container.Compose();

      JetDispatcher.CurrentDispatcher.IsAsyncBehaviorProhibited = false;

      myEnvironment = new JetEnvironment(lifetime, new JetEnvironment.JetEnvironmentConfiguration(configuration), container) { HasDefaultProduct = true };

      myEnvironment.Products.Add(lifetime, new InspectCodeProductDescriptor());
    }

    public JetEnvironment Environment => myEnvironment;
  }
}
