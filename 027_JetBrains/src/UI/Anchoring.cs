namespace JetBrains.UI
{
  /// <summary>
  /// Where an object is placed against an anchor along one dimension: at its near edge, middle or far edge,
  /// either inside the anchor (Within) or outside it (Without). Values fit in the 4 bits <see cref="Anchoring2D"/> gives each dimension; 0 is unset.
  /// </summary>
  public enum Anchoring
  {
    NotSet = 0,
    NearWithout = 1,
    NearWithin = 2,
    MiddleWithin = 3,
    FarWithin = 4,
    FarWithout = 5,
  }
}
