using System;

namespace JetBrains.Util.Collections.JetBinaryTree
{
  /// <summary>
  /// What a tree walk does at a node: take its data, go left, go right, any mix or nothing.
  /// </summary>
  [Flags]
  public enum AdvancedMatchingResults
  {
    NoAction = 0,
    Match = 1,
    VisitLeft = 2,
    VisitRight = 4
  }
}
