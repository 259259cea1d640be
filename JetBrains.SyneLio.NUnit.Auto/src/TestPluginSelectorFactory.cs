/*
 * Creates a TestPluginSelector only for runs whose arguments load under the NUnit-Auto plugin
 * type. When Load returns null, CreateRunner returns null instead.
 */
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnit.Auto
{
  [ComponentImplementation]
  public class TestPluginSelectorFactory
    : ITestRunnerFactory, IPriority
  {
    private readonly IContainer myContainer;
    private readonly NUnitAutoPluginType myPluginType;

    public TestPluginSelectorFactory(IContainer container,
      NUnitAutoPluginType pluginType)
    {
      myContainer = container;
      myPluginType = pluginType;
    }


    public int Priority
    {
      get { return 100; }
    }

    public ITestRunner CreateRunner(ITestRunArguments myArguments)
    {
      if (myPluginType.Load(myArguments) == null) return null;
      // The selector chooses the plugin in its constructor, so references are gathered at this
      // point.
      return new TestPluginSelector(myArguments, myContainer, myPluginType);
    }
  }
}
