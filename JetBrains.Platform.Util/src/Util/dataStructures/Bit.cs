namespace JetBrains.Util.dataStructures
{
  /// <summary>
  /// A bit value; its number is the bit itself.
  /// </summary>
  public enum Bit
  {
    Zero = 0,
    One = 1
  }
}
