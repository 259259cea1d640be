/*
 * DpiResolution holds a horizontal and a vertical DPI; its all-zero default stands for an unknown
 * value and reads as 96 through DpiX and DpiY. DpiUtil measures the display's logical DPI once
 * through GDI and caches it. It then derives a rounded mean and a scale factor against 96. Any
 * failure yields the default resolution, which therefore behaves as 96 by 96 everywhere.
 */
using System;
using System.ComponentModel;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Resources;

namespace JetBrains.Util.Interop
{
  public struct DpiResolution : IEquatable<DpiResolution>
  {
    /// <summary>
    /// Both this field and NotSure are left at the default. They equal each other and also new
    /// DpiResolution(96, 96), because comparison uses DpiX and DpiY.
    /// </summary>
    public static readonly DpiResolution DeviceIndependent96Dpi;

    public static readonly DpiResolution NotSure;

    /// <summary>
    /// The current device DPI.
    /// </summary>
    public static readonly DpiResolution CurrentScreenDpi = DpiUtil.ScreenDpi;

    /// <summary>
    /// Nominal DPI for logical device resolution 
    /// </summary>
    public static readonly int DeviceIndependent96DpiValue = 96;

    /// <summary>
    /// Zero only in a default value, since the constructor rejects non-positive input.
    /// </summary>
    private readonly double myDpiX;
    private readonly double myDpiY;

    /// <summary>
    /// Creates a DPI resolution of the given DPIs.
    /// </summary>
    /// <param name="dpiX">DPI in x direction</param>
    /// <param name="dpiY">DPI in Y direction</param>
    /// <exception cref="ArgumentOutOfRangeException">If values are not positive.</exception>
    public DpiResolution(double dpiX, double dpiY) {
      // Value validation
      if (dpiX <= 0.0)
        throw new ArgumentOutOfRangeException("dpiX", dpiX, "The resolution must be nonnegative.");

      if (dpiY <= 0.0)
        throw new ArgumentOutOfRangeException("dpiY", dpiY, "The resolution must be nonnegative.");

      myDpiX = dpiX;
      myDpiY = dpiY;
    }

    public double DpiX {
      // Substitutes 96 for an unset value; DpiY does the same.
      get { return myDpiX > 0.0 ? myDpiX : DeviceIndependent96DpiValue; }
    }

    public double DpiY {
      get { return myDpiY > 0.0 ? myDpiY : DeviceIndependent96DpiValue; }
    }

    public static bool operator ==(DpiResolution left, DpiResolution right) {
      return Equals(left, right);
    }

    public static bool operator !=(DpiResolution left, DpiResolution right) {
      return !Equals(left, right);
    }

    /// <summary>
    /// Null or a boxed value of another type compares unequal; otherwise the typed Equals decides.
    /// </summary>
    public override bool Equals(object obj) {
      if (ReferenceEquals(null, obj)) return false;
      if (obj.GetType() != typeof(DpiResolution)) return false;
      return Equals((DpiResolution)obj);
    }

    public override int GetHashCode() {
      // Hashes the substituted DpiX and DpiY, so values that compare equal, such as the default
      // and 96 by 96, also hash alike.
      unchecked {
        return
          (DpiX.GetHashCode()*0x18d) ^ // That's a prime number!
          (DpiY.GetHashCode());
      }
    }

    #region Implementation of IEquatable<DpiResolution>

    public bool Equals(DpiResolution other) {
      return DpiX.Equals(other.DpiX) && DpiY.Equals(other.DpiY);
    }

    #endregion
  }

  public static class DpiUtil
  {
    public static DpiResolution ScreenDpi {
      // Measured on first access. A failed measurement is cached too, as the default, so it is not
      // retried.
      get { return (ourDpi ?? (ourDpi = GetScreenDpi())).Value; }
    }

    public static int ScreenDpiMean {
      get {
        // Zero means not yet computed; 120 by 96 DPI gives (120+96)/2 = 108.
        if (ourDpiMean <= 0) {
          DpiResolution dpi = ScreenDpi;
          ourDpiMean = (int)Math.Round((dpi.DpiX + ScreenDpi.DpiY) / 2);
        }
        return ourDpiMean;
      }
    }

    /// <summary>
    /// Cached value of <see cref="ScreenDpi"/>
    /// </summary>
    private static DpiResolution? ourDpi;
    
    /// <summary>
    /// Cached value of <see cref="ScreenDpiMean"/>
    /// </summary>
    private static int ourDpiMean;

    /// <summary>
    /// Gets the current screen DPI.
    /// </summary>
    /// <returns>The directly measured DPI of the primary screen</returns>
    private static DpiResolution GetScreenDpi() {
      unsafe {
        void* hdc = null;
        try {
          // Creates a device context for the whole display; LOGPIXELSX and LOGPIXELSY then give
          // its logical pixels per inch.
          hdc = Gdi32Dll.CreateDCW("DISPLAY", null, null, null);
          if (hdc == null) {
            Logger.LogException(new Win32Exception("Could not get the display device context."));
            return default(DpiResolution);
          }
          int dpiX = Gdi32Dll.GetDeviceCaps(hdc, DeviceCaps.LOGPIXELSX);
          int dpiY = Gdi32Dll.GetDeviceCaps(hdc, DeviceCaps.LOGPIXELSY);
          // A non-positive reading falls back to the default instead of letting the constructor
          // throw.
          return (dpiX <= 0 || dpiY <= 0) ? default(DpiResolution) : new DpiResolution(dpiX, dpiY);
        } catch (Exception e) {
          Logger.LogException(e);
          return default(DpiResolution);
        } finally {
          // The DC is released on every path, including early returns and exceptions.
          if (hdc != null)
            Gdi32Dll.DeleteDC(hdc);

        }
      }
    }

    public static double DpiFactor {
      // A mean of 144 gives 1.5, and the fallback mean of 96 gives 1.0.
      get { return ScreenDpiMean / (double)DpiResolution.DeviceIndependent96DpiValue; }
    }

  }
}
