/*
 * Starts a JetEnvironment in the Test configuration with a small product descriptor and checks
 * whether that product gets a composed container. The outcome depends on the verdict
 * TestStartCheck reports, and TestStartCheck takes that verdict from a static field. Each test
 * therefore sets the field before starting the environment, and the refusing test puts it back
 * afterwards. The Environment collection keeps these tests, and SettingsTests, from running in
 * parallel while they share that static and the environment. ProductProbe resolves only in a
 * composed container, so it confirms which descriptor the container was built for.
 */
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;
using Xunit;

namespace Shell.Tests
{
  /// <summary>
  /// The tests' own start check: it answers with the verdict the running test set.
  /// </summary>
  [EnvironmentComponent(Sharing.Product)]
  public class TestStartCheck : IProductCanBeStarted
  {
    /// <summary>
    /// A mutable static shared by every test in the process; a test must assign it before
    /// TestProduct.Start, because the value is taken when the check's property is created.
    /// </summary>
    public static ProductCanBeStartedVerdict Verdict = ProductCanBeStartedVerdict.Affirmative();

    public double Priority
    {
      get { return ProductCanBeStartedPriorityThresholds.EnvironmentReady; }
    }

    public IProperty<ProductCanBeStartedVerdict> CreateCanBeStarted(Lifetime lifetime)
    {
      // The property gets the value Verdict has at this moment; later assignments to the field do
      // not reach a property that already exists.
      return new Property<ProductCanBeStartedVerdict>(lifetime, "TestStartCheck", Verdict);
    }
  }

  /// <summary>A product component: it exists only in a composed product container.</summary>
  [ShellComponent]
  public class ProductProbe
  {
    public readonly IApplicationDescriptor Product;

    public ProductProbe(IApplicationDescriptor product)
    {
      Product = product;
    }
  }

  public static class TestProduct
  {
    public static IApplicationDescriptor Create()
    {
      // Built from this test assembly and the assembly list named after it, the same form as the
      // shared TestProduct helper in tests/TestProduct.cs.
      return new ApplicationDescriptorLite("ShellTests", typeof(TestProduct).Assembly, "Shell.Tests.AllAssemblies.xml");
    }

    /// <summary>
    /// Starts an environment in the "Test" configuration with the test product in it, as the
    /// command-line hosts do.
    /// </summary>
    public static JetEnvironment Start(Lifetime lifetime, IApplicationDescriptor product)
    {
      JetEnvironment environment = null;
      // The environment is built and the product added inside one guarded action, and the captured
      // local is read only after Execute returns.
      ReentrancyGuard.Current.Execute("StartTestEnvironment", () =>
      {
        environment = new JetEnvironment(lifetime, new JetEnvironment.JetEnvironmentConfiguration("Test"), null);
        environment.Products.Add(lifetime, product);
      });
      return environment;
    }
  }

  [Collection("Environment")]
  public class EnvironmentTests
  {
    [Fact]
    public void AProductAllowedByEveryStartCheckIsComposedFromItsCatalogue()
    {
      // Set explicitly because another test may have left a refusing verdict in the static.
      TestStartCheck.Verdict = ProductCanBeStartedVerdict.Affirmative();
      var definition = Lifetimes.Define(EternalLifetime.Instance, "EnvironmentTests");
      var product = TestProduct.Create();
      try
      {
        var running = TestProduct.Start(definition.Lifetime, product).Container.GetComponent<RunningProducts>();

        // Single fails the test if no product, or more than one, was composed.
        var composed = running.ProductContainersComposed.Single();
        Assert.Same(product, composed.Key);
        // The probe resolves only in a composed container, so getting it shows the container was
        // built for this descriptor.
        Assert.Same(product, composed.Value.GetComponent<ProductProbe>().Product);
      }
      finally
      {
        // Runs in finally so that a failed assert still ends the environment, and with it the
        // product, under the guard.
        ReentrancyGuard.Current.Execute("StopTestEnvironment", definition.Terminate);
      }
    }

    [Fact]
    public void AProductWithANegativeStartVerdictIsNotComposed()
    {
      // The only refusing verdict in these tests; its text is the reason the check reports.
      TestStartCheck.Verdict = ProductCanBeStartedVerdict.NegativePermanentGraceful("Refused by the test.");
      var definition = Lifetimes.Define(EternalLifetime.Instance, "EnvironmentTests");
      var product = TestProduct.Create();
      try
      {
        var environment = TestProduct.Start(definition.Lifetime, product);

        // The environment is up and has asked the product's start checks, which refuse it.
        Assert.Contains(product, environment.Products);
        var runs = environment.Container.GetComponent<RunsProducts>();
        Assert.NotNull(runs);
        Assert.DoesNotContain(product, runs.ProductsAllowedToRun);
        var running = environment.Container.GetComponent<RunningProducts>();
        // A refused product is neither composed nor listed as non-composed, so both collections
        // stay empty.
        Assert.Empty(running.ProductContainersComposed);
        Assert.Empty(running.ProductContainersNonComposed);
      }
      finally
      {
        ReentrancyGuard.Current.Execute("StopTestEnvironment", definition.Terminate);
        // Restored after termination so that later tests, which call Single on the composed
        // products, are allowed to run.
        TestStartCheck.Verdict = ProductCanBeStartedVerdict.Affirmative();
      }
    }
  }
}
