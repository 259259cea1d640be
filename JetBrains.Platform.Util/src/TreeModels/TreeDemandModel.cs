/*
 * Implements a tree model whose roots are rebuilt on each update, while a node's children are
 * built only when its child list is first read; both come from the subclass's GetChildren. With
 * recursion prevention on, a child whose value already appears on the path from the expanding node
 * up to the root is inserted once as a node marked Recursive. Later repeats of that value are
 * dropped. StopOnOccurence also keeps such marked nodes from expanding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.TreeModels
{
  /// <summary>
  /// Base for treemodels that generate their children on demand 
  /// also provides support for handling recursion
  /// </summary>
  public abstract class TreeDemandModel : TreeModel
  {
    protected TreeDemandModel()
    {
    }

    protected abstract bool HasChildren([NotNull] TreeModelNode modelNode);

    protected abstract IEnumerable GetChildren([CanBeNull] TreeModelNode modelNode);

    public RecursionPreventionStyle RecursionPrevention { get; set; }
    protected internal override TreeModelNode CreateNode(TreeModelNode parent, object value)
    {
      return new TreeDemandNode(this, parent, value);
    }

    protected override void PerformUpdate()
    {
      // Rebuilds from scratch: Clear drops every node, the roots are fetched again, and children
      // are rebuilt only when read.
      Clear();
      BuildRoots();
    }

    protected void BuildRoots()
    {
      IEnumerable enumerable = GetChildren(null);
      foreach (object childData in enumerable)
        Insert(null, childData);
    }

    private void BuildChildren(TreeDemandNode node)
    {
      if ((node.Modifiers & TreeModelNodeModifiers.Recursive) != 0 && RecursionPrevention == RecursionPreventionStyle.StopOnOccurence)
        return;

      IEnumerable enumChildren = GetChildren(node);
      foreach (object childData in enumChildren)
      {
        if (RecursionPrevention != RecursionPreventionStyle.None)
        {
          TreeModelNode parent = node;
          int occurrences = 0;
          while (parent != null)
          {
            // Compares with Equals on the data, not with the model's EqualityComparer, walking
            // from the expanding node itself up through GetNodeContainer. For a path A, B that
            // gets child A, the count is 1 and A becomes a Recursive placeholder; a further repeat
            // below it counts 2 and is skipped.
            if (parent.DataValue.Equals(childData))
              occurrences++;
            parent = GetNodeContainer(parent);
          }
          if (occurrences > 1)
            continue;
          if (occurrences == 1)
          {
            // create node as placeholder
            TreeModelNode childNode = Insert(node, childData);
            childNode.Modifiers |= TreeModelNodeModifiers.Recursive;
            continue;
          }
        }
        Insert(node, childData);
      }
    }

    protected class TreeDemandNode : TreeModelNode
    {
      private List<TreeModelNode> myChildren;

      public TreeDemandNode(TreeDemandModel model, TreeModelNode parent, object dataValue)
        : base(model, parent, dataValue)
      {
      }

      public override IList<TreeModelNode> ChildrenUnsorted
      {
        get
        {
          if (myChildren == null)
          {
            // The list is assigned before BuildChildren because each Insert adds to this getter's
            // list; building first would re-enter the getter and recurse.
            myChildren = new List<TreeModelNode>();
            ((TreeDemandModel)Model).BuildChildren(this);
          }
          return myChildren;
        }
      }

      public override bool HasChildren
      {
        get { return ((TreeDemandModel)Model).HasChildren(this); }
      }

      public bool HasAnyCachedChildren
      {
        get { return myChildren != null && myChildren.Any(); }
      }
    }
  }
}
