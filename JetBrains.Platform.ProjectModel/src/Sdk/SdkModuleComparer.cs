/*
 * Compares ISdkModule instances through the modules' own Equals and GetHashCode. Each read of
 * Instance returns a new comparer.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.ProjectModel.Sdk
{
  public class SdkModuleComparer : IEqualityComparer<ISdkModule>
  {
    public static IEqualityComparer<ISdkModule> Instance
    {
      get { return new SdkModuleComparer(); }
    }

    public bool Equals(ISdkModule x, ISdkModule y)
    {
      return x.Equals(y);
    }

    public int GetHashCode(ISdkModule obj)
    {
      return obj.GetHashCode();
    }
  }
}
