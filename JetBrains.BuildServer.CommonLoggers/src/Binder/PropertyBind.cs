using System;
using JetBrains.Annotations;

namespace JetBrains.BuildServer.CommonLoggers.Binder
{
  /// <summary>
  /// Where a bound property's value comes from: System a build parameter, Agent a configuration
  /// parameter, RunnerPlugin a parameter of the build step's runner (see IAgentUtil).
  /// </summary>
  public enum PropertyType
  {
    System,
    Agent,
    RunnerPlugin
  }

  /// <summary>
  /// The string property is set from the named parameter when the parameter is set.
  /// </summary>
  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Property)]
  public class PropertyBindAttribute : Attribute
  {
    private readonly PropertyType myType;
    private readonly string myKey;

    public PropertyBindAttribute(PropertyType type, string key)
    {
      myType = type;
      myKey = key;
    }

    public PropertyType Type
    {
      get { return myType; }
    }

    public string Key
    {
      get { return myKey; }
    }
  }

  /// <summary>
  /// The object the property holds is bound too.
  /// </summary>
  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Property)]
  public class SubPropertyBindAttribute : Attribute
  {
  }
}
