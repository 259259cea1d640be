using System.Reflection;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;

namespace JetBrains.SyneLio.NUnit.Auto.Plugins
{
  [ComponentImplementation]
  public class NUnit22VSTS
    : ITestSelector, IPriority
  {
    const string VSTS =
      "Microsoft.VisualStudio.QualityTools.UnitTestFramework, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";


    /// <summary>
    /// The full name must match exactly, so another version or public key token of this assembly is
    /// not matched.
    /// </summary>
    public string Plugin(AssemblyName[] references)
    {
      foreach (var assemblyName in references)
        if (assemblyName.FullName == VSTS) return "NUnit-2.2.9-VSTS";
      return null;
    }

    /// <summary>
    /// Highest priority of the selectors shown, so a test using this framework gets this runner
    /// even if it also references NUnit.
    /// </summary>
    public int Priority
    {
      get { return 10000; }
    }
  }
}
