using System;
using System.Globalization;
using System.Threading;
using JetBrains.DataFlow;

namespace JetBrains.Util
{
  /// <summary>
  /// Implements the cookie pattern for culture switching. Create a CultureCookie class to temporarily
  /// change System.Threading.Thread.CurrentCulture:
  /// CultureCookie.SetCulture(new CultureInfo("de-DE"));
  /// CultureCookie.SetInvariantCulture();
  /// CultureCookie.SetCulture(CultureInfo.InvariantCulture)
  /// 
  /// In a using block, the cultrue is reset on block exit:
  /// using (CultureCookie.SetCulture(new CultureInfo("de-DE")))
  /// {
  ///    // debug assert in DEBUG mode if not existing
  ///    SomeCallbacks.TraceDebug("Text", "SomeFile.resx");
  /// }
  /// </summary>
  public class CultureCookie : IDisposable
  {
    #region Public members

    public static readonly CultureInfo TURKISH =
      CultureInfo.CreateSpecificCulture("tr-TR");

    /// <summary>
    /// The caller must dispose the cookie on the same thread. Nested cookies must be disposed in
    /// reverse order, or a stale culture is restored.
    /// </summary>
    public static IDisposable SetCulture(CultureInfo newCulture)
    {
      return new CultureCookie(newCulture);
    }

    public static IDisposable SetInvariantCulture()
    {
      return SetCulture(CultureInfo.InvariantCulture);
    }

    public static void SetInvariantCulture(Lifetime lifetime)
    {
      // The culture is restored when the lifetime terminates, so termination must happen on this
      // thread.
      lifetime.AddDispose(SetCulture(CultureInfo.InvariantCulture));
    }

    public void Dispose()
    {
      // restore old culture at block exit
      Thread.CurrentThread.CurrentCulture = myOldCulture;
    }

    #endregion

    #region Non-public code

    private readonly CultureInfo myOldCulture;

    private CultureCookie(CultureInfo newCulture)
    {
      // The previous culture is captured before switching so that Dispose can restore it.
      myOldCulture = Thread.CurrentThread.CurrentCulture;
      Thread.CurrentThread.CurrentCulture = newCulture;
    }
    
    #endregion
  }
}
