namespace JetBrains.Util
{
  /// <summary>
  /// Compares two items: negative, zero or positive as x is less than, equal to or greater than y.
  /// </summary>
  public delegate int Comparator<T>(T x, T y);
}
