using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// What exception reports are grouped and titled by.
  /// </summary>
  public static class ExceptionHelper
  {
    /// <summary>
    /// The MD5 (hex) of the exception's kind and where it was thrown: the type names and stack
    /// frames (methods only) of it and its inner exceptions. Messages and line numbers are left out,
    /// so the same failure gives the same hash each time.
    /// </summary>
    [NotNull]
    public static string GetExceptionHash([NotNull] Exception exception)
    {
      if (exception == null) throw new ArgumentNullException("exception");
      var signature = new StringBuilder();
      for (var e = exception; e != null; e = e.InnerException)
      {
        signature.AppendLine(e.GetType().FullName);
        foreach (var frame in new StackTrace(e, false).GetFrames() ?? new StackFrame[0])
        {
          var method = frame.GetMethod();
          if (method != null)
            signature.Append(method.DeclaringType == null ? "" : method.DeclaringType.FullName).Append('.').AppendLine(method.Name);
        }
      }
      using (var md5 = MD5.Create())
      {
        var hash = new StringBuilder(32);
        foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(signature.ToString())))
          hash.Append(b.ToString("x2"));
        return hash.ToString();
      }
    }

    /// <summary>
    /// One line for a report's title: the innermost exception's type name and first message line.
    /// </summary>
    [NotNull]
    public static string GetExceptionSummary([NotNull] Exception exception)
    {
      if (exception == null) throw new ArgumentNullException("exception");
      var innermost = exception;
      while (innermost.InnerException != null)
        innermost = innermost.InnerException;
      var message = (innermost.Message ?? "").Split('\r', '\n')[0];
      return innermost.GetType().Name + ": " + message;
    }
  }
}
