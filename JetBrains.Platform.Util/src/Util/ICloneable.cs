namespace JetBrains.Util
{
  /// <summary>
  /// An object that makes typed copies of itself.
  /// </summary>
  public interface ICloneable<T> : System.ICloneable
  {
    new T Clone();
  }
}
