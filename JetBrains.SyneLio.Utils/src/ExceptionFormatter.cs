using System;
using System.Text;

namespace JetBrains.SyneLio.Utils
{
  public static class ExceptionFormatter
  {
    /// <summary>
    /// Type, message and stack trace of the exception and of each inner exception, outermost
    /// first.
    /// </summary>
    public static string FormatExceptionWithMessage(Exception exception)
    {
      var sb = new StringBuilder();
      for (var e = exception; e != null; e = e.InnerException)
      {
        if (e != exception)
          sb.Append("Inner exception: ");
        sb.Append(e.GetType().FullName).Append(": ").Append(e.Message).Append(Environment.NewLine);
        if (e.StackTrace != null)
          sb.Append(e.StackTrace).Append(Environment.NewLine);
      }
      return sb.ToString();
    }
  }
}
