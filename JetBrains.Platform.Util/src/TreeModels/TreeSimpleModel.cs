/*
 * Holds a tree built only by explicit Insert and Remove calls; rebuilding does nothing, and each
 * node keeps its children in its own list.
 */
using System.Collections.Generic;

namespace JetBrains.TreeModels {

  /// <summary>
  /// Simple tree model. No groups, no special behavior.
  /// </summary>
  public class TreeSimpleModel : TreeModel {
    protected internal override TreeModelNode CreateNode(TreeModelNode parent, object value) {
      return new TreeSimpleNode(this, parent, value);
    }

    public void Insert(object parentValue, object childValue) {
      if (parentValue == null) {
        base.Insert(null, childValue);
        return;
      }

      // The child is added under every node whose value matches the parent value, so one call may
      // add several nodes, or none when nothing matches.
      foreach (TreeModelNode parentNode in GetNodes(parentValue)) {
        base.Insert(parentNode, childValue);
      }
    }

    public void Remove(object childValue) {
      base.Remove(childValue);
    }

    #region Overrides of TreeModel

    protected override void PerformUpdate() {
      // noop
    }
    #endregion

    protected class TreeSimpleNode : TreeModelNode {
      private readonly List<TreeModelNode> myChildren = new List<TreeModelNode>();


      public TreeSimpleNode(TreeSimpleModel model, TreeModelNode parent, object value) : base(model, parent, value) {
      }

      public override IList<TreeModelNode> ChildrenUnsorted {
        get { return myChildren; }
      }
    }
  }
}
