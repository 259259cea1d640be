using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;

/// <summary>
/// Shared by the platform's test projects: starts an environment in the "Test" configuration with the test
/// product (the assemblies listed in the test assembly's embedded AllAssemblies.xml) or the given one, as the
/// command-line hosts do, and runs a function in the composed product's container; what it throws fails the test.
/// With whilePending, the dispatcher then runs while it holds (at most a minute), so that actions queued behind
/// the reentrancy guard run.
/// </summary>
public static class TestProduct
{
  public static void InProduct(Action<IComponentContainer> F, IApplicationDescriptor product = null, Func<bool> whilePending = null)
  {
    InProduct(container =>
    {
      F(container);
      return true;
    }, product, whilePending);
  }

  public static T InProduct<T>(Func<IComponentContainer, T> F, IApplicationDescriptor product = null, Func<bool> whilePending = null)
  {
    var tests = typeof(TestProduct).Assembly;
    string name = tests.GetName().Name;
    var definition = Lifetimes.Define(EternalLifetime.Instance, name);
    try
    {
      product = product ?? new ApplicationDescriptorLite(name.Replace(".", ""), tests, name + ".AllAssemblies.xml");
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
      if (whilePending != null)
        JetDispatcher.Run(whilePending, TimeSpan.FromMinutes(1), false);
      return result;
    }
    finally
    {
      ReentrancyGuard.Current.Execute("StopTestEnvironment", definition.Terminate);
    }
  }
}
