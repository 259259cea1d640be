using System;
using System.Text;

namespace JetBrains.Util.Text
{
  public class EncodingUtil
  {
    /// <summary>
    /// Mutable and process-wide, so a cookie's change is seen by every thread until disposed.
    /// </summary>
    public static Encoding DefaultEncoding = Encoding.Default;
    /// <summary>
    /// Represents Cyrillic (Windows) character set.
    /// </summary>
    public static readonly Encoding CP1251 = Encoding.GetEncoding(1251);

    /// <summary>
    /// Each cookie restores the encoding it replaced, so nested cookies must be disposed innermost
    /// first; disposing out of order leaves the inner cookie's saved value in place.
    /// </summary>
    public class DefaultEncodingCookie : IDisposable
    {
      private readonly Encoding myOldEncoding;

      public DefaultEncodingCookie(Encoding encoding)
      {
        myOldEncoding = DefaultEncoding;
        DefaultEncoding = encoding;
      }

      #region Implementation of IDisposable

      /// <summary>
      /// Выполняет определяемые приложением задачи, связанные с удалением, высвобождением или сбросом неуправляемых ресурсов.
      /// </summary>
      public void Dispose()
      {
        DefaultEncoding = myOldEncoding;
      }

      #endregion
    }
  }
}
