/*
 * Represents a TreeModel node holding its model, parent and data value. Subclasses supply the raw
 * child list through ChildrenUnsorted. Children returns a list the model sorts, rebuilt when
 * missing or when the model has flagged this node after an insert or removal.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.TreeModels
{
  public abstract class TreeModelNode : IPresentableStructureElement
  {
    private readonly TreeModel myModel;
    private readonly TreeModelNode myParent;
    private readonly object myDataValue;
    private List<TreeModelNode> myChildren;

    protected TreeModelNode(TreeModel model, TreeModelNode parent, object dataValue)
    {
      myModel = model;
      myParent = parent;
      myDataValue = dataValue;
    }

    public TreeModel Model
    {
      get { return myModel; }
    }

    public TreeModelNode Parent
    {
      get { return myParent; }
    }

    public object DataValue
    {
      get { return myDataValue; }
    }

    public virtual IList<TreeModelNode> Children
    {
      get
      {
        if (myChildren == null || Model.NeedUpdateChildren(this))
        {
          IList<TreeModelNode> children = ChildrenUnsorted;
          // When the raw list is already a List it is reused, so the model's in-place sort also
          // reorders ChildrenUnsorted.
          myChildren = children as List<TreeModelNode> ?? new List<TreeModelNode>(children);
          Model.UpdateChildren(this, myChildren);
        }
        return myChildren;
      }
    }

    public abstract IList<TreeModelNode> ChildrenUnsorted { get; }

    public virtual bool HasChildren
    {
      get { return ChildrenUnsorted.Count>0; }
    }

    public TreeModelNodeModifiers Modifiers { get; set; }

    public virtual int GetItemCount()
    {
      int count = 0;
      // Counts leaves only: a node with children X (holding a and b) and a leaf Y gives 3, with X
      // itself not counted.
      foreach (TreeModelNode node in ChildrenUnsorted)
        if (node.HasChildren)
          count += node.GetItemCount();
        else
          count++;
      return count;
    }

    public virtual int GetItemCount<T>()
    {
      int count = 0;
      foreach (TreeModelNode node in ChildrenUnsorted)
      {
        // Unlike GetItemCount, inner nodes whose data is T are counted along with their
        // descendants.
        if (node.DataValue is T)
          count++;
        if (node.HasChildren)
          count += node.GetItemCount<T>();
      }
      return count;
    }

    public virtual IEnumerable<TreeModelNode> GetDescendants()
    {
      foreach (var child in ChildrenUnsorted)
      {
        yield return child;
        if (child.HasChildren)
          foreach (var descendant in child.GetDescendants())
            yield return descendant;
      }
    }

    object IPresentableStructureElement.PresentationObject
    {
      get { return DataValue; }
    }
  }
}
