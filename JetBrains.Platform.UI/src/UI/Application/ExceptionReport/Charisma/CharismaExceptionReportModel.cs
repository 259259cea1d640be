/*
 * Holds the login, proxy and texts of an exception report; the constructor fills login and
 * password with placeholder strings until real values are set.
 */
using System.ComponentModel;
using System.Net;
using JetBrains.Application;

namespace JetBrains.UI.Application.ExceptionReport.Charisma
{
  public class CharismaExceptionReportModel
  {
    public string Login { get; set; }
    public string Password { get; set; }
    public IWebProxy Proxy { get; set; }

    public string Summary { get; set; }
    public string Description { get; set; }

    public CharismaExceptionReportModel()
    {
      Login = "YOUR_LOGIN";
      Password = "YOUR_PASSWORD";
    }
  }
}
