/*
 * Adapts a TreeModel to the WPF tree list view contracts. The TreeModel object serves as the root,
 * whose children are the model's Roots; every other node is a TreeModelNode. The model's Updating
 * event becomes ModelChanging, and Updated becomes a subtree reset of the root followed by
 * ModelChanged. The same instance also serves as change tracker and as both state-restore
 * supports. A node's identity is its DataValue when it has one, and FromIdentity maps an identity
 * back to nodes, so state can be matched to rebuilt nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.TreeModels;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;

namespace JetBrains.IDE.TreeBrowser.WPF
{
  /// <summary>
  /// Tree model provider based on JetBrains.TreeModels.TreeModel object
  /// </summary>
  public class TreeModelProviderFromTreeModel : ITreeModelProvider, ITreeModelChangeTracker, ITreeStateRestoreSupportSimple, ITreeStateRestoreSupportAdvanced
  {
    /// <summary>
    /// Tree model instance
    /// </summary>
    private readonly TreeModel myTreeModel;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="treeModel"></param>
    public TreeModelProviderFromTreeModel(TreeModel treeModel)
    {
      myTreeModel = treeModel;
      myTreeModel.Updating += TreeModelOnUpdating;
      myTreeModel.Updated += TreeModelOnUpdated;
    }

    private void TreeModelOnUpdating(object sender, EventArgs eventArgs)
    {
      ModelChanging.Invoke(this);
    }

    private void TreeModelOnUpdated(object sender, EventArgs eventArgs)
    {
      // The reset targets the root, so the view reloads the whole tree before ModelChanged is
      // raised.
      NotifyReset.Invoke(this, myTreeModel, ResetType.ResetSubtree);
      ModelChanged.Invoke(this);
    }

    #region ITreeModelProvider implementation

    /// <summary>
    /// Provide root of tree model
    /// </summary>
    public object Root
    {
      get { return myTreeModel; }
    }

    public bool HasChildren(object model)
    {
      // The root always reports children, even when Roots is empty.
      if (model == myTreeModel)
        return true;
      // Anything other than the root is expected to be a TreeModelNode.
      var node = model as TreeModelNode;
      return node.HasChildren;
    }

    /// <summary>
    /// Return children fo given model node
    /// </summary>
    public IList GetChildren(object parent)
    {
      if (parent == myTreeModel)
        return (IList) myTreeModel.Roots;
      var node = parent as TreeModelNode;
      return (IList) node.Children;
    }

    /// <summary>
    /// Provide tracker for model changes
    /// </summary>
    public ITreeModelChangeTracker GetChangeTracker()
    {
      return this;
    }

    public IEqualityComparer<object> GetCustomComparer()
    {
      return null;
    }

    /// <summary>
    /// Return state restore support implementation if it can be provided
    /// </summary>
    /// <returns></returns>
    public ITreeStateRestoreSupportSimple GetStateRestoreSupport()
    {
      return this;
    }
    
    public object GetIdentity(object model)
    {
      var mn = model as TreeModelNode;
      // A node without a DataValue is identified by itself, so only that same instance matches it.
      if (mn != null && mn.DataValue != null)
        return mn.DataValue;
      return model;
    }

    public ITreeStateRestoreSupportAdvanced GetAdvanced()
    {
      return this;
    }

    /// <summary>
    /// The events start with empty handlers, so Invoke works even with no subscribers.
    /// </summary>
    public event Action<ITreeModelChangeTracker> ModelChanging = param0 => {};
    public event ResetChangeDelegate NotifyReset = delegate { };
    public event Action<ITreeModelChangeTracker> ModelChanged = param0 => { };

    public IEnumerable<object> FromIdentity(object identity)
    {
      // One identity can match several nodes; the result is copied into an array.
      return myTreeModel.GetNodes(identity).ToArray();
    }

    public object GetParent(object model)
    {
      var modelNode = model as TreeModelNode;
      if (modelNode != null) 
        return myTreeModel.GetNodeContainer(modelNode);

      // Any argument that is not a TreeModelNode, including the root, fails the assertion.
      Assertion.Fail("Unxpected element " + model + " passed to GetParent");
      return null;
    }

    #endregion
  }
}
