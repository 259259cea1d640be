using System;

namespace JetBrains.Util
{
  /// <summary>
  /// Returns the same boxed instance each time so callers avoid allocating a new box per boolean.
  /// </summary>
  public static class BooleanBoxes // Boolean.TRUE and Boolean.FALSE are not interned
  {
    public static readonly object True = true;
    public static readonly object False = false;
  }
}
