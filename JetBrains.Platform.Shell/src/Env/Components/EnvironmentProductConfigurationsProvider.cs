/*
 * Reports the running environment's own configuration name as the only program configuration.
 */
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;

namespace JetBrains.Application.Env.Components
{
  [EnvironmentComponent(Sharing.Common)]
  internal sealed class EnvironmentProductConfigurationsProvider : IProductConfigurationsProvider
  {

    private readonly JetEnvironment myEnvironment;


    public EnvironmentProductConfigurationsProvider(JetEnvironment environment)
    {
      myEnvironment = environment;
    }

    /// <summary>
    /// Explicit implementation, so the value is reached only through the interface; each read
    /// builds a new one-element array.
    /// </summary>
    string[] IProductConfigurationsProvider.Configurations
    {
      get { return new[]{myEnvironment.Configuration.ConfigurationName}; }
    }
  }
}
