using System.Reflection;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;

namespace JetBrains.SyneLio.NUnit.Auto.Plugins
{
  [ComponentImplementation]
  public class NUnit24
    : ITestSelector, IPriority
  {
    private const string NUNIT = "nunit.framework";

    public string Plugin(AssemblyName[] references)
    {
      foreach (var assemblyName in references)
      {
        var version = assemblyName.Version;
        // Only major 2 and minor 4 match, so any 2.4.x reference selects this runner whatever its
        // build number.
        if (assemblyName.Name == NUNIT && version.Major == 2 &&
          version.Minor == 4)
        {
          return "NUnit-2.4.8";
        }
      }

      return null;
    }

    /// <summary>
    /// Ranked between NUnit22 (100) and NUnit25 (1100) when the sort puts higher priority first.
    /// </summary>
    public int Priority
    {
      get { return 1000; }
    }
  }
}
