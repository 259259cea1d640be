/*
 * Builds the runtime environment for the command-line tool. It composes a component container from
 * the objects it is given, creates an environment over that container under the caller's lifetime,
 * and registers the tool's product descriptor with it.
 */
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.CommandLine.DupFinder
{
  public class DupFinderHost : IJetHost
  {
    readonly JetEnvironment myEnvironment;

    public DupFinderHost(Lifetime lifetime, string configuration, params object[] componentsToInject)
    {
      ComponentContainer componentContainer = new ComponentContainer(lifetime, "CommandLineHostInfo");
      // Each injected object becomes available to the composed components; DupFinderMain passes
      // the parsed command line and options this way. Compose runs only after every injection.
      foreach(var inject in componentsToInject)
        componentContainer.Inject(inject);
      componentContainer.Compose();

      JetDispatcher.CurrentDispatcher.IsAsyncBehaviorProhibited = false;
      myEnvironment = new JetEnvironment(lifetime, new JetEnvironment.JetEnvironmentConfiguration(configuration), componentContainer) { HasDefaultProduct = true };
      myEnvironment.Products.Add(lifetime, new DupFinderProductDescriptor());
    }

    public JetEnvironment Environment
    {
      get { return myEnvironment; }
    }
  }
}
