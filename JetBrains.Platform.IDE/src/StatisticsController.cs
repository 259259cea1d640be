/*
 * Sets up a statistics tree view controller: root nodes can collapse, GuardActions is off, and
 * quick search is on, matching nodes whose data value is a StatisticsGroup or StatisticsNode.
 */
using JetBrains.UI.TreeView;
using JetBrains.Util;

namespace JetBrains.IDE
{
  internal class StatisticsController : TreeViewController
  {
    public StatisticsController()
    {
      RootNodesCollapsable = true;
    }

    public override bool GuardActions
    {
      get { return false; }
    }

    /// <summary>
    /// Case-sensitive substring match; groups match by key only, nodes by key or name.
    /// </summary>
    public override bool QuickSearchMatches(JetBrains.TreeModels.TreeModelNode modelNode, string quickSearchText)
    {
      var statisticsGroup = modelNode.DataValue as StatisticsGroup;
      if (statisticsGroup != null)
      {
        return statisticsGroup.Key.Contains(quickSearchText);
      }
      
      // Any data value that is neither a group nor a node never matches, so such rows are skipped
      // by quick search.
      var statisticsNode = modelNode.DataValue as StatisticsNode;
      return statisticsNode != null &&
             (statisticsNode.Key.Contains(quickSearchText) ||
              statisticsNode.Name.Contains(quickSearchText));
    }

    public override bool QuickSearchSupported
    {
      get { return true; }
    }
  }
}
