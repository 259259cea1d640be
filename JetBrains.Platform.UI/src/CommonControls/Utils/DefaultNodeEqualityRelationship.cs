/*
 * Treats two tree nodes as equal when their Tag objects are equal by Object.Equals, ignoring node
 * identity. Use the shared INSTANCE, since the constructor is private.
 */
using System;
using System.Collections.Generic;
using DevExpress.XtraTreeList.Nodes;
using JetBrains.Annotations;

namespace JetBrains.CommonControls.Utils
{
  public sealed class DefaultNodeEqualityRelationship : IEqualityComparer<TreeListNode>
  {
    public static readonly IEqualityComparer<TreeListNode> INSTANCE = new DefaultNodeEqualityRelationship();

    private DefaultNodeEqualityRelationship() { }

    public bool Equals(TreeListNode x, TreeListNode y)
    {
      // Null nodes are rejected outright, not treated as equal to each other.
      if (x == null) throw new ArgumentNullException("x");
      if (y == null) throw new ArgumentNullException("y");

      return Object.Equals(x.Tag, y.Tag);
    }

    public int GetHashCode(TreeListNode node)
    {
      // A node whose Tag is null hashes to zero, since Equals accepts two null Tags.
      return node.Tag == null ? 0 : node.Tag.GetHashCode();
    }
  }
}
