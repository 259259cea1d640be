/*
 * An options page with no control of its own that accepts every OK, passes every validation and
 * reports the id it was built with.
 */
using JetBrains.Application;
using JetBrains.UI.CrossFramework;

namespace JetBrains.UI.Options.Helpers
{
  public class AEmptyOptionsPage : IOptionsPage
  {
    private readonly string myPid;

    public AEmptyOptionsPage(string pid)
    {
      myPid = pid;
    }

    #region IOptionsPage Members

    public bool OnOk()
    {
      return true;
    }

    public bool ValidatePage()
    {
      return true;
    }

    public EitherControl Control
    {
      get
      {
        return null;
      }
    }

    public string Id
    {
      get
      {
        return myPid;
      }
    }

    #endregion
  }
}
