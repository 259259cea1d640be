/*
 * Builds a tree that groups a flat item sequence. Each rebuild clears the tree and sends every
 * item that passes the optional filter through the ordered group providers. The providers create
 * or reuse group nodes level by level, and the item is then inserted as a leaf. Changing the
 * items, filter, providers or default-group flag only requests a rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.TreeModels {
  public class TreeGroupModel<TItem> : TreeModel {
    private Predicate<TItem> myFilter;
    /// <summary>
    /// Both counts are recomputed on each rebuild: with 10 items of which 3 pass the filter,
    /// TotalCount is 10 and FilteredCount is 3.
    /// </summary>
    private int myFilteredCount;
    private int myTotalCount;
    private bool mySupportDefaultGroups;

    public TreeGroupModel(IEqualityComparer<object> equalityComparer) : base(equalityComparer) {
    }

    public TreeGroupModel() {
    }

    private ICollection<ITreeGroupProvider<TItem>> myGroupProviders = EmptyList<ITreeGroupProvider<TItem>>.InstanceList;
    private IEnumerable<TItem> myItems = EmptyList<TItem>.InstanceList;
    
    [Obsolete("Do not use this weird way to add items to tree model, instead add default group items to model and provide equality on them")]
    public bool SupportDefaultGroups {
      get { return mySupportDefaultGroups; }
      set {
        mySupportDefaultGroups = value;
        NeedUpdate();
      }
    }


    public IEnumerable<TItem> Items {
      get { return myItems; }
      set {
        using (UpdateCookie()) {
          myItems = value;
          NeedUpdate();
        }
      }
    }

    public int TotalCount {
      get { return myTotalCount; }
    }

    public int FilteredCount {
      get { return myFilteredCount; }
    }

    public Predicate<TItem> Filter {
      get { return myFilter; }
      set {
        myFilter = value;
        NeedUpdate();
      }
    }

    public ICollection<ITreeGroupProvider<TItem>> GroupProviders {
      get { return myGroupProviders; }
      set {
        myGroupProviders = value;
        NeedUpdate();
      }
    }

    #region Overrides of TreeModel
    protected internal override TreeModelNode CreateNode(TreeModelNode parent, object value) {
      return new TreeGroupingNode(this, parent, value);
    }

    protected override void PerformUpdate() {
      Clear();
      myFilteredCount = 0;
      myTotalCount = 0;

      foreach (TItem item in myItems) {
        if (FilterItem(item)) {
          ProcessItem(item);
          myFilteredCount++;
        }
        myTotalCount++;
      }

      // The default item goes through the providers after all real items so that its groups exist.
      // For reference item types, the null check in ProcessItem keeps it from becoming a leaf.
      if (SupportDefaultGroups) {
        ProcessItem(default(TItem));
      }
    }

    #endregion

    #region Item processing
    private bool FilterItem(TItem item) {
      if (myFilter == null) {
        return true;
      }
      return myFilter(item);
    }

    protected virtual void ProcessItem(TItem item) {
      ICollection<ITreeGroupProvider<TItem>> groupProviders = myGroupProviders;

      // A single null entry stands for the root level, so the first provider's groups are inserted
      // as roots.
      List<TreeModelNode> currentList = new List<TreeModelNode> { null};
      foreach (ITreeGroupProvider<TItem> groupProvider in groupProviders) {
        object groupObjects = groupProvider.ExtractGroupObject(item);
        // A provider returning null adds no level for this item, and the current parents carry
        // over to the next provider.
        if (groupObjects == null) {
          continue;
        }
        IEnumerable enumerable;
        // Strings are enumerable as characters, so a string counts as one group object. Any other
        // sequence fans the item out into sibling groups: results "A" then ["x", "y"] give parents
        // A/x and A/y.
        if (groupObjects is IEnumerable && !(groupObjects is String)) {
          enumerable = groupObjects as IEnumerable;
        }
        else {
          enumerable = new[] {groupObjects};
        }

        List<TreeModelNode> resultList = new List<TreeModelNode>();
        foreach (TreeModelNode currentNode in currentList) {
          foreach (object groupObject in enumerable) {
            CascadeGroup cascadeGroup = groupObject as CascadeGroup;
            // A cascade group expands into a chain of nested groups under the current parent. A
            // group equal to the parent's value is skipped so the chain does not repeat it.
            IEnumerable groupObjects1 = cascadeGroup == null ? new[] {groupObject} : cascadeGroup.Groups;
            
            TreeModelNode currentCascadeParent = currentNode;
            foreach (object groupObject1 in groupObjects1) {
              if (groupObject1 == null) {
                Logger.LogError("groupItem should be not null");
                continue;
              }

              if (currentCascadeParent != null && groupObject1.Equals(currentCascadeParent.DataValue)) {
                continue;
              }

              IList<TreeModelNode> nodes = GetNodes(groupObject1);
              TreeModelNode currentNode1 = currentCascadeParent;
              // An existing node is reused only when it sits under the same parent, so one group
              // value may appear under several parents.
              TreeModelNode treeModelNode = nodes.FirstOrDefault(node => node.Parent == currentNode1);
              if (treeModelNode == null) {
                currentCascadeParent = Insert(currentCascadeParent, groupObject1);
              } else {
                currentCascadeParent = treeModelNode;
              }
            }
            resultList.Add(currentCascadeParent);
          }
        }
        currentList = resultList;
      }

      if (item == null) {
        return;
      }
      // The item becomes a leaf under every final parent, skipping any parent that already holds
      // it.
      foreach (TreeModelNode currentNode in currentList) {
        TreeModelNode modelNode = currentNode;
        IList<TreeModelNode> nodes = GetNodes(item);
        if (!nodes.Any(itemNode => itemNode.Parent == modelNode)) {
          Insert(modelNode, item);
        }
      }
    }

    #endregion

    protected class TreeGroupingNode : TreeModelNode {
      private readonly List<TreeModelNode> myChildren = new List<TreeModelNode>();

      public TreeGroupingNode(TreeGroupModel<TItem> model, TreeModelNode parent, object value)
        : base(model, parent, value) {
      }

      public override IList<TreeModelNode> ChildrenUnsorted {
        get { return myChildren; }
      }
    }
  }
}
