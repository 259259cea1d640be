/*
 * Plugin type named NUnit-Auto, whose entry in the run arguments gets replaced by an automatically
 * chosen runner.
 */
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.SyneLio.NUnit.Auto
{
  [ComponentImplementation]
  public class NUnitAutoPluginType : NUnitPluginTypeBase
  {
    public override string PluginName
    {
      get { return "NUnit-Auto"; }
    }
  }
}
