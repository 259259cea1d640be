using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace TextControl.Tests
{
  /// <summary>
  /// Starts an environment in the "Test" configuration with the test product (shell, UI, document model, text
  /// control and these tests' components), as the command-line hosts do, and runs a function in the composed
  /// product's container; what it throws fails the test.
  /// </summary>
  public static class TestProduct
  {
    public static T InProduct<T>(Func<IComponentContainer, T> F)
    {
      var definition = Lifetimes.Define(EternalLifetime.Instance, "TextControlTests");
      try
      {
        IApplicationDescriptor product = new ApplicationDescriptorLite("TextControlTests", typeof(TestProduct).Assembly, "TextControl.Tests.AllAssemblies.xml");
        JetEnvironment environment = null;
        ReentrancyGuard.Current.Execute("StartTestEnvironment", () =>
        {
          environment = new JetEnvironment(definition.Lifetime, new JetEnvironment.JetEnvironmentConfiguration("Test"), null);
          environment.Products.Add(definition.Lifetime, product);
        });
        var running = environment.Container.GetComponent<RunningProducts>();
        var result = default(T);
        // The guard logs and swallows what its action throws; a failure is carried out and rethrown here.
        ExceptionDispatchInfo failure = null;
        bool ran = false;
        ReentrancyGuard.Current.Execute("UseProduct", () =>
        {
          try
          {
            result = F(running.ProductContainersComposed.Single().Value);
            ran = true;
          }
          catch (Exception e)
          {
            failure = ExceptionDispatchInfo.Capture(e);
          }
        });
        if (failure != null)
          failure.Throw();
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
