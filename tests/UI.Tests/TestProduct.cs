using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace UI.Tests
{
  /// <summary>
  /// Starts an environment in the "Test" configuration with the test product (shell, UI and these tests'
  /// components), as the command-line hosts do, and runs a function in the composed product's container.
  /// </summary>
  public static class TestProduct
  {
    public static T InProduct<T>(Func<IComponentContainer, T> F)
    {
      var definition = Lifetimes.Define(EternalLifetime.Instance, "UITests");
      try
      {
        IApplicationDescriptor product = new ApplicationDescriptorLite("UITests", typeof(TestProduct).Assembly, "UI.Tests.AllAssemblies.xml");
        JetEnvironment environment = null;
        ReentrancyGuard.Current.Execute("StartTestEnvironment", () =>
        {
          environment = new JetEnvironment(definition.Lifetime, new JetEnvironment.JetEnvironmentConfiguration("Test"), null);
          environment.Products.Add(definition.Lifetime, product);
        });
        var running = environment.Container.GetComponent<RunningProducts>();
        var result = default(T);
        ExceptionDispatchInfo error = null;
        bool ran = false;
        // the guard logs what its action throws and goes on: the test gets it back here
        ReentrancyGuard.Current.Execute("UseProduct", () =>
        {
          try
          {
            result = F(running.ProductContainersComposed.Single().Value);
            ran = true;
          }
          catch (Exception e)
          {
            error = ExceptionDispatchInfo.Capture(e);
          }
        });
        if (error != null)
          error.Throw();
        if (!ran)
          throw new InvalidOperationException("The test product was not used.");
        return result;
      }
      finally
      {
        ReentrancyGuard.Current.Execute("StopTestEnvironment", definition.Terminate);
      }
    }
  }
}
