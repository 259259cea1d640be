using System.Reflection;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;

namespace JetBrains.SyneLio.NUnit.Auto.Plugins
{
  [ComponentImplementation]
  public class NUnit22
    : ITestSelector, IPriority
  {
    private const string NUNIT = "nunit.framework";

    public string Plugin(AssemblyName[] references)
    {
      foreach (var assemblyName in references)
      {
        var version = assemblyName.Version;
        // Only major 2 and minor 2 match, so build and revision numbers are ignored and any 2.2.x
        // reference selects this runner.
        if (assemblyName.Name == NUNIT && version.Major == 2 &&
          version.Minor == 2)
        {
          return "NUnit-2.2.10";
        }
      }

      return null;
    }

    /// <summary>
    /// Below NUnit24 (1000) and NUnit25 (1100), so those are asked first when the references hold
    /// several NUnit versions.
    /// </summary>
    public int Priority
    {
      get { return 100; }
    }
  }
}
