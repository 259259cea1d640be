namespace JetBrains.Util.Collections.JetBinaryTree
{
  /// <summary>
  /// Colour of a red-black tree node.
  /// </summary>
  public enum NodeColor
  {
    Red,
    Black
  }
}
