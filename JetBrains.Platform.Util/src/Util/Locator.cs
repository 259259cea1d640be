namespace JetBrains.Util
{
  /// <summary>
  /// Tells a binary search where the item lies: negative before the target, positive after it, zero on it.
  /// </summary>
  public delegate int Locator<T>(T item);
}
