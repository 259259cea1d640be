/*
 * Extension methods for checking COM-style result codes. The Assert overloads hand an HResults
 * value to HResultHelpers. The AssertSucceeded overloads route int and uint codes into an Assert
 * call, casting uint to HResults first. Failed and Succeeded report which class of result the code
 * falls into.
 */
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;

namespace JetBrains.UI.Interop
{
  public static class HResultsEx
  {
    public static void Assert(this HResults hresult)
    {
      HResultHelpers.Assert(hresult);
    }

    public static void Assert(this HResults hresult, [NotNull] string comment)
    {
      HResultHelpers.Assert(hresult, comment);
    }

    public static void AssertSucceeded(this int hresult, [NotNull] string comment)
    {
      hresult.Assert(comment);
    }

    public static void AssertSucceeded(this uint hresult, [NotNull] string comment)
    {
      ((HResults) hresult).Assert(comment);
    }
    
    public static void AssertSucceeded(this int hresult)
    {
      hresult.Assert();
    }
  
    public static bool Failed(this HResults hresult)
    {
      return hresult.FAILED();
    }

    public static bool Succeeded(this HResults hresult)
    {
      return hresult.SUCCEEDED();
    }
  }
}
