using System;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace ProjectModel.Tests
{
  /// <summary>
  /// Starts an environment in the "Test" configuration with the test product (shell, UI, document model, project model and these tests'
  /// components), as the command-line hosts do, and runs a function in the composed product's container.
  /// </summary>
  public static class TestProduct
  {
    public static T InProduct<T>(Func<IComponentContainer, T> F)
    {
      var definition = Lifetimes.Define(EternalLifetime.Instance, "ProjectModelTests");
      try
      {
        IApplicationDescriptor product = new ApplicationDescriptorLite("ProjectModelTests", typeof(TestProduct).Assembly, "ProjectModel.Tests.AllAssemblies.xml");
        JetEnvironment environment = null;
        ReentrancyGuard.Current.Execute("StartTestEnvironment", () =>
        {
          environment = new JetEnvironment(definition.Lifetime, new JetEnvironment.JetEnvironmentConfiguration("Test"), null);
          environment.Products.Add(definition.Lifetime, product);
        });
        var running = environment.Container.GetComponent<RunningProducts>();
        var result = default(T);
        ReentrancyGuard.Current.Execute("UseProduct", () => result = F(running.ProductContainersComposed.Single().Value));
        return result;
      }
      finally
      {
        ReentrancyGuard.Current.Execute("StopTestEnvironment", definition.Terminate);
      }
    }
  }
}
