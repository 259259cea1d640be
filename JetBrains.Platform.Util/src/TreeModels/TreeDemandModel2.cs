using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.TreeModels {
  /// <summary> A tree model that demands children of tree nodes via events.</summary>
  public class TreeDemandModel2 : TreeDemandModel {
    public TreeDemandModel2() {}
    public TreeDemandModel2([NotNull]Func<object, IEnumerable> children) : this(children, 0) {
    }
    
    public TreeDemandModel2([NotNull]Func<object, IEnumerable> children, int expandToLevel) {
      // The handler is attached before Update so the first build already receives children from
      // the given function.
      ChildrenWanted += (sender, e) => { e.Children = children(e.DataValue); };
      Update();
      Expand(expandToLevel);
    }

    /// <summary> Occurs when model needs children.</summary>
    public event EventHandler<ChildrenWantedEventArgs> ChildrenWanted;

    /// <summary> Expands owned nodes to a specific depth.</summary>
    public void Expand(int levels) {
      if (levels < 0) {
        throw new ArgumentOutOfRangeException("levels", levels, "Nonnegative number expected.");
      }


      // The loop body is empty on purpose: enumerating the nodes is what forces each level's
      // children to be demanded.
      foreach (TreeModelNode node in GetAllNodes(levels)) {
      }
    }

    /// <summary> Implemenation of <see cref="TreeDemandModel.GetChildren"/>.</summary>
    protected override IEnumerable GetChildren(TreeModelNode modelNode) {
      // A null node stands for the invisible root, so the handler receives a null data value when
      // roots are wanted.
      return FireChildrenWanted(modelNode != null ? modelNode.DataValue : null);
    }

    /// <summary> Fires <see cref="ChildrenWanted"/> event.</summary>
    protected IEnumerable FireChildrenWanted(object dataValue) {
      ChildrenWantedEventArgs args = new ChildrenWantedEventArgs(dataValue);
      // Handler exceptions are logged and swallowed, so the caller gets whatever Children held
      // before the failure, possibly the empty default.
      try {
        if (ChildrenWanted != null) {
          ChildrenWanted(this, args);
        }
      } catch (Exception e) {
        Logger.LogException(e);
      }

      return args.Children;
    }

    /// <summary>
    /// Yields nodes of the first levels-1 levels only; for levels 0 or 1 nothing is yielded, and
    /// with levels 2 only the roots come back.
    /// </summary>
    public IEnumerable<TreeModelNode> GetAllNodes(int levels) {

      ICollection<TreeModelNode> arThisLevel = Roots;
      for (int i = 0; i < levels - 1; i++) {
        List<TreeModelNode> arNextLevel = new List<TreeModelNode>();
        foreach (TreeModelNode node in arThisLevel) {
          yield return node;
          // Reading Children here is what triggers the demand for the next level.
          arNextLevel.AddRange(node.Children);
        }
        arThisLevel = arNextLevel;
      }
    }
    protected override bool HasChildren(TreeModelNode modelNode) {
      // Reading Children forces the demand, so asking whether a node has children loads them.
      return modelNode.Children.Count > 0;
    }
    
    /// <summary> <see cref="EventArgs"/> for <see cref="ChildrenWanted"/> event.</summary>
    public class ChildrenWantedEventArgs : EventArgs {
      private IEnumerable myChildren = EmptyList<object>.InstanceList;
      /// <summary>
      /// The initializer is always overwritten by the constructor, so a null data value can still
      /// end up here.
      /// </summary>
      [NotNull] private readonly object myDataValue = EmptyList<object>.InstanceList;

      public ChildrenWantedEventArgs(object dataValue) {
        myDataValue = dataValue;
      }

      /// <summary> Gets and set children enumerator.</summary>
      /// <exception cref="ArgumentNullException"><paramref name="value"/> is <c>null</c>.</exception>
      [NotNull]
      public IEnumerable Children {
        get {
          return myChildren;
        }
        set {
          // Handlers may not clear Children; leaving it unset is the only way to report no
          // children.
          if (value == null) {
            throw new ArgumentNullException("value");
          }
          myChildren = value;
        }
      }

      /// <summary> Gets model's node data value.</summary>
      public object DataValue {
        get {
          return myDataValue;
        }
      }
    }
  }
}
