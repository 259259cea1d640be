using System;
using System.Collections;

namespace JetBrains.Util
{
  /// <summary>
  /// Safe enumerator wrapper. Catches all exceptions while obtaining the enumerator of an <code>IEnumerable</code>.
  /// </summary>
  /// <remarks>
  /// <para>Wraps an <code>IEnumerable</code>, catching all exceptions while creating the 
  /// underlying enumerator. Exceptions are logged with <see cref="Logger.LogExceptionSilently"/>.</para>
  /// </remarks>
  public class SafeEnumerable : IEnumerable
  {
    private readonly IEnumerable myUnsafeEnumerable;

    public SafeEnumerable(IEnumerable unsafeEnumerable)
    {
      myUnsafeEnumerable = unsafeEnumerable;
    }

    public IEnumerator GetEnumerator()
    {
      // A null source enumerates as empty.
      if (myUnsafeEnumerable == null)
        return EmptyArray<object>.Instance.GetEnumerator();

      try
      {
        return myUnsafeEnumerable.GetEnumerator();
      } catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        // On failure the exception is logged and the caller sees an empty sequence.
        return EmptyArray<object>.Instance.GetEnumerator();
      }
    }
  }
}
