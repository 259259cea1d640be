using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.CommandLine.Common;
using JetBrains.DataFlow;
using JetBrains.Util;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;

namespace JetBrains.CommandLine.DupFinder
{
  /// <summary>
  /// Lets the product start only under SyneLio or a functional test. The value is fixed at
  /// construction and made read-only, so every caller gets this same property.
  /// </summary>
  [EnvironmentComponent(Sharing.Product)]
  public class DupFinderCanBeStartedComponent : IProductCanBeStarted
  {
    private readonly IProperty<ProductCanBeStartedVerdict> myCanBeStarted;

    public DupFinderCanBeStartedComponent(Lifetime lifetime)
    {
      myCanBeStarted = new Property<ProductCanBeStartedVerdict>(lifetime, "DupFinderCanBeStarted",
        ConfiguraionUtils.IsRunningUnderSyneLio || ConfiguraionUtils.IsRunningUnderFuncTest ? ProductCanBeStartedVerdict.Affirmative() : ProductCanBeStartedVerdict.NegativePermanentGraceful("Runs only under SyneLio or a functional test.")).EnsureReadonly(new StandardPreconditions.ReadonlyToken("DupFinderCanBeStarted.Readonly"));
    }

    public double Priority
    {
      get { return ProductCanBeStartedPriorityThresholds.Licensing; }
    }

    public IProperty<ProductCanBeStartedVerdict> CreateCanBeStarted(Lifetime lifetime)
    {
      return myCanBeStarted;
    }
  }
}
