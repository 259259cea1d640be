/*
 * Gives the environment a start verdict that is fixed once at construction from two environment
 * checks. Each call to CreateCanBeStarted maps the boolean to an affirmative verdict or a
 * permanent graceful refusal with a message, at the licensing priority threshold.
 */
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.Settings;
using JetBrains.CommandLine.Common;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Properties;

namespace JetBrains.CommandLine.InspectCode
{
  /// <summary>
  /// Allows start only under SyneLio or functional tests; anywhere else the property is false.
  /// </summary>
  [EnvironmentComponent(Sharing.Common)]
  public class InspectCodeCanBeStartedComponent : IProductCanBeStarted
  {
    private readonly IProperty<bool> myCanBeStarted;

    public InspectCodeCanBeStartedComponent(Lifetime lifetime)
    {
      // The value is computed only here; EnsureReadonly blocks later writes, so the verdict cannot
      // change during the lifetime.
      myCanBeStarted = new Property<bool>(lifetime, "InspectCodeCanBeStarted",
        ConfiguraionUtils.IsRunningUnderSyneLio || ConfiguraionUtils.IsRunningUnderFuncTest).EnsureReadonly(new DataFlow.StandardPreconditions.ReadonlyToken("InspectCodeCanBeStarted.Readonly"));
    }

    public double Priority { get { return ProductCanBeStartedPriorityThresholds.Licensing; } }

    public IProperty<ProductCanBeStartedVerdict> CreateCanBeStarted(Lifetime lifetime)
    {
      return myCanBeStarted.Select(lifetime, "InspectCodeCanBeStarted", canBeStarted => canBeStarted ? ProductCanBeStartedVerdict.Affirmative() : ProductCanBeStartedVerdict.NegativePermanentGraceful("InspectCode may only run under SyneLio or a functional test."));
    }
  }
}
