namespace JetBrains.Util
{
  /// <summary>
  /// State of a slot in an open-addressing table: never used, in use, or freed by a removal.
  /// </summary>
  public enum SlotState
  {
    FREE = 0,
    OCCUPIED = 1,
    REMOVED = 2,
    Free = FREE,
    Occupied = OCCUPIED,
    Removed = REMOVED
  }
}
