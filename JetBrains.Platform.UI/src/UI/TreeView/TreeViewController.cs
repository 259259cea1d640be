/*
 * Base tree view controller that most trees can use as is. Most of its virtual members return
 * inert defaults: no initial expansion, no quick-search matches, every node visible, drags
 * starting with no effect and drops that do nothing. Default is a shared instance of this base
 * class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Application;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.TreeModels;
using JetBrains.UI.Application;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.UI.TreeView
{
  public class TreeViewController : ITreeViewController
  {
    #region Static members

    public static readonly TreeViewController Default = new TreeViewController();

    #endregion

    #region Abstract

    public virtual bool ExpandNodeInitially(TreeModelNode modelNode)
    {
      return false;
    }

    public virtual bool QuickSearchMatches(TreeModelNode modelNode, string quickSearchText)
    {
      return false;
    }

    public virtual bool VisibilityState(TreeModelNode modelNode)
    {
      return true;
    }

    #endregion

    #region Properties

    public virtual bool DragDropSupported
    {
      get { return true; }
    }

    public virtual bool GuardActions
    {
      get
      {
        // The configurations are fetched from the component container on every read, so the result
        // is recomputed each time.
        var productConfigurations = PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>();
        // Guarding is off when any configuration value starts with "Test", ignoring case; for
        // example, a value of "tests" turns guarding off.
        bool isTestProcessMode = productConfigurations.Configurations.Any(
          config => ((KnownValue)config).Value.StartsWith("Test", System.StringComparison.OrdinalIgnoreCase));
        return !isTestProcessMode;
      }
    }

    #endregion

    public virtual DragDropEffects DragStarting(IList<TreeModelViewNode> selectedNodes, IDataObject dataObject)
    {
      return DragDropEffects.None;
    }

    public virtual DragResponse Dragging(TreeModelViewNode viewNode, DragEventArgs data)
    {
      return DragResponse.Empty;
    }

    public virtual void DragDrop(TreeModelViewNode viewNode, RelativeLocation location, DragEventArgs data)
    {
    }

    #region ITreeController implementation
    #region Virtual members

    public virtual bool VisibilitySupported
    {
      get { return false; }
    }

    #endregion

    public virtual bool QuickSearchSupported
    {
      get { return false; }
    }

    #region Properties

    public bool SupportMultiSelection { get; set; }

    public bool RootNodesCollapsable
    {
      get { return myRootNodesCollapsable; }
      set { myRootNodesCollapsable = value; }
    }

    public bool AutoExpandSingleChild
    {
      get { return myAutoExpandSingleChild; }
      set { myAutoExpandSingleChild = value; }
    }

    #endregion

		public virtual IEnumerable<TreeModelNode> GetDefaultNodes(TreeModel model)
    {
	    // Only the first root is returned. A model with no roots yields an empty array.
	    TreeModelNode node = model.Roots.FirstOrDefault();
			if (node == null)
				return EmptyArray<TreeModelNode>.Instance;

			return new TreeModelNode[] { node };
    }

    #endregion

    #region Implementation

    /// <summary>
    /// Both flags default to true and are plain fields behind the RootNodesCollapsable and
    /// AutoExpandSingleChild properties.
    /// </summary>
    private bool myAutoExpandSingleChild = true;
    private bool myRootNodesCollapsable = true;

    #endregion
  }
}
