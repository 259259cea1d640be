using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// Checks of COM result codes: a failed code is thrown as a <see cref="COMException"/> carrying it.
  /// </summary>
  public static class HResultHelpers
  {
    public static void Assert(this int hr)
    {
      // A negative code has the severity bit set and is a failure. Positive codes such as S_FALSE
      // count as success.
      if (hr < 0)
        Marshal.ThrowExceptionForHR(hr);
    }

    public static void Assert(this int hr, string comment)
    {
      // The comment becomes the message, and the code stays in ErrorCode.
      if (hr < 0)
        throw new COMException(comment, hr);
    }

    public static void Assert(HResults hr)
    {
      // unchecked makes an enum value above int.MaxValue wrap to its negative code instead of
      // throwing in a checked build.
      Assert(unchecked((int)hr));
    }

    public static void Assert(HResults hr, string comment)
    {
      Assert(unchecked((int)hr), comment);
    }

    public static bool FAILED(this int hr)
    {
      return hr < 0;
    }

    public static bool SUCCEEDED(this int hr)
    {
      return hr >= 0;
    }

    public static bool FAILED(this HResults hr)
    {
      return FAILED(unchecked((int)hr));
    }

    public static bool SUCCEEDED(this HResults hr)
    {
      return SUCCEEDED(unchecked((int)hr));
    }
  }
}
