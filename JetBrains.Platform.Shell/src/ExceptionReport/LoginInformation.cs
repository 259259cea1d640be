/*
 * Holds credentials for submitting reports; the name and password read as empty strings, never
 * null, even in a default struct.
 */
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  public struct LoginInformation
  {
    private string myUserName;
    private string myPassword;

    public bool SubmitAnonymously { get; set; }

    [NotNull]
    public string UserName
    {
      get { return myUserName ?? ""; }
      set { myUserName = value ?? ""; }
    }

    [NotNull]
    public string Password
    {
      get { return myPassword ?? ""; }
      set { myPassword = value ?? ""; }
    }

    public bool IsEmpty
    {
      // Example: SubmitAnonymously true with an empty name gives false; false with an empty name
      // gives true.
      get { return !SubmitAnonymously && StringUtil.IsEmpty(UserName); }
    }
  }
}
