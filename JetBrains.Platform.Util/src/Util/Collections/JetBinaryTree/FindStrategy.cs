namespace JetBrains.Util.Collections.JetBinaryTree
{
  /// <summary>
  /// Which key a tree search accepts: the key itself, or the nearest below or above it.
  /// </summary>
  public enum FindStrategy
  {
    Exactly,
    NearestBelow,
    NearestAbove
  }
}
