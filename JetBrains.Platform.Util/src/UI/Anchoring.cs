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

    // The same positions under the names other callers give them: a plain side name (Near, Left,
    // Top, West, ...) is the edge inside the anchor; Outside, TopOrLeft, Opposite and the Extreme
    // far sides are out of it.
    Near = NearWithin,
    NearInside = NearWithin,
    Left = NearWithin,
    LEFT = NearWithin,
    Top = NearWithin,
    West = NearWithin,
    ExtremeLeft = NearWithin,
    ExtremeTop = NearWithin,
    Center = MiddleWithin,
    Middle = MiddleWithin,
    MIDDLE = MiddleWithin,
    Far = FarWithin,
    FarInside = FarWithin,
    Right = FarWithin,
    Bottom = FarWithin,
    East = FarWithin,
    NearOutside = NearWithout,
    TopOrLeft = NearWithout,
    BEFORE = NearWithout,
    FarOutside = FarWithout,
    Opposite = FarWithout,
    AFTER = FarWithout,
    ExtremeRight = FarWithout,
    ExtremeBottom = FarWithout,
  }
}
