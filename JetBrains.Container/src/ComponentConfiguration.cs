/*
 * Attributes that limit which configuration string a component class is registered under. The
 * include form accepts only the configurations it lists. The exclude form accepts every
 * configuration except the ones it lists. A collector asks each such attribute through
 * AcceptsConfiguration.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Container
{
  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public abstract class ComponentConfiguration : Attribute
  {
    public abstract bool AcceptsConfiguration(string configuration);
  }

  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class ComponentIncludeConfiguration : ComponentConfiguration
  {
    private readonly string[] myConfigurations;

    public ComponentIncludeConfiguration(params string[] configurations)
    {
      if (configurations.Length == 0)
        throw new ArgumentException("configurations list must not be empty", "configurations");

      myConfigurations = configurations;
    }

    public override bool AcceptsConfiguration(string configuration)
    {
      // The match is plain string equality, so it is case-sensitive: "Test" does not match "test".
      foreach (string appliedConfiguration in myConfigurations)
        if (configuration == appliedConfiguration)
          return true;

      return false;
    }
  }

  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class ComponentExcludeConfiguration : ComponentConfiguration
  {
    private readonly string[] myConfigurations;

    public ComponentExcludeConfiguration(params string[] configurations)
    {
      if (configurations.Length == 0)
        throw new ArgumentException("configurations list must not be empty", "configurations");

      myConfigurations = configurations;
    }

    public override bool AcceptsConfiguration(string configuration)
    {
      // This is the inverse of the include check. It returns false on the first match, so ("test")
      // rejects "test" and accepts "standalone".
      foreach (string appliedConfiguration in myConfigurations)
        if (configuration == appliedConfiguration)
          return false;

      return true;
    }
  }
}
