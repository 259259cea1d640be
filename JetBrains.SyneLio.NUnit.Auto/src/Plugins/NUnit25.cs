using System.Reflection;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;

namespace JetBrains.SyneLio.NUnit.Auto.Plugins
{
  [ComponentImplementation]
  public class NUnit25
    : ITestSelector, IPriority
  {
    private const string NUNIT = "nunit.framework";

    public string Plugin(AssemblyName[] references)
    {
      foreach (var assemblyName in references)
      {
        var version = assemblyName.Version;
        // Only major 2 and minor 5 match, so any 2.5.x reference selects this runner whatever its
        // build number.
        if (assemblyName.Name == NUNIT && version.Major == 2 &&
          version.Minor == 5)
        {
          return "NUnit-2.5.7";
        }
      }

      return null;
    }

    /// <summary>
    /// Outranks NUnit24 (1000), so with both 2.4 and 2.5 references the 2.5 runner is chosen.
    /// </summary>
    public int Priority
    {
      get { return 1100; }
    }
  }
}
