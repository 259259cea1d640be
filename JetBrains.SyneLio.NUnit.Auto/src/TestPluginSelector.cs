/*
 * Rewrites a copy of the run arguments during construction, swapping the NUnit-Auto plugin entry
 * for a concrete runner plugin chosen from the test assemblies' references. The constructor loads
 * the NUnit arguments through the plugin type and gathers the references in separate domains. It
 * then asks each registered ITestSelector, in priority-sorted order, for a name and saves the
 * first non-null one as a new plugin entry. The runner offers no pluggable runners and one process
 * runner over the rewritten arguments.
 */
using System.Collections;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.Utils;
using log4net;

namespace JetBrains.SyneLio.NUnit.Auto
{
  public class TestPluginSelector : ITestRunner
  {
    private static readonly ILog LOG =
      LogManager.GetLogger(typeof(TestPluginSelector));

    private readonly ITestRunArguments myArgs;
    private readonly IContainer myContainer;

    public TestPluginSelector(ITestRunArguments args, IContainer container,
      NUnitAutoPluginType pluginType)
    {
      myContainer = container;
      myArgs = args.Clone();
      var nunitArguments = pluginType.Load(args);
      LOG.DebugFormat("Auto name: {0}", pluginType.PluginName);
      var name = SelectPlugin(nunitArguments);
      LOG.DebugFormat("Selected plugin name: {0}", name);
      var selectedPlugin = pluginType.Save(nunitArguments, name);
      // Only the first entry named like the auto plugin is replaced; if none matches, myArgs stays
      // as cloned.
      for (var i = 0; i < myArgs.Plugins.Length; i++)
      {
        if (myArgs.Plugins[i].EqualName(pluginType.PluginName))
        {
          //change arguments
          myArgs.Plugins[i] = selectedPlugin;
          break;
        }
      }
    }

    private string SelectPlugin(NUnitArguments args)
    {
      var references = GatherReferencesDomain.References(args);
      if (LOG.IsDebugEnabled)
      {
        foreach (var reference in references)
          LOG.DebugFormat("Name {0}", reference.FullName);
      }

      var testSelectors =
        new ArrayList(
          myContainer.GetComponents(typeof(ITestSelector)));
      // The sort fixes the order in which selectors are asked, and the first name returned wins.
      // An assembly that references both NUnit 2.4 and 2.5 therefore gets whichever selector comes
      // first.
      testSelectors.Sort(new PriorityComparer(-1));
      foreach (ITestSelector selector in testSelectors)
      {
        LOG.DebugFormat("TestSelector: {0}", selector.GetType().FullName);
        var plugin = selector.Plugin(references);
        if (plugin != null)
        {
          LOG.DebugFormat("Found runner {0}", plugin);
          return plugin;
        }
      }
      // No selector matched, so the run fails here with a message asking for an explicit runner.
      LOG.Error("No test runner plugin found");
      throw new CommandLineParseException(
        "Failed to start tests. Failed to find comatible test runner. Please specify test runner explicitly");
    }

    public IPlugableTestRunner[] PlugableRunner
    {
      get { return new IPlugableTestRunner[]{}; }
    }

    public IProcessTestRunner[] ProcessRunner
    {
      get { return new IProcessTestRunner[]{new AsProcess(myArgs)}; }
    }
  }
}
