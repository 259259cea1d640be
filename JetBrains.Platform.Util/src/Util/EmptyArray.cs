namespace JetBrains.Util
{
  /// <summary>
  /// One shared empty array per item type.
  /// </summary>
  public static class EmptyArray<T>
  {
    public static readonly T[] Instance = new T[0];
  }

  public static class EmptyArray
  {
    public static T[] GetInstance<T>()
    {
      return EmptyArray<T>.Instance;
    }
  }
}
