using System;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Util;

namespace JetBrains.UI.Application
{
  /// <summary>
  /// Opens addresses in the shell's default handler; virtual so it can be overridden.
  /// </summary>
  [EnvironmentComponent(Sharing.Common)]
  public class OpensUri
  {
    /// <summary>
    /// Opens an <paramref name="uri"/> via appropriate application using "Process start" feature
    /// </summary>
    /// <param name="uri">The uri to open</param>
    public virtual void OpenUri([NotNull] Uri uri)
    {
      if (uri == null)
        throw new ArgumentNullException("uri");

      // A relative URI is logged but not rejected; AbsoluteUri will then throw, and that exception
      // is logged silently below.
      if (!uri.IsAbsoluteUri)
        Logger.LogException(new InvalidOperationException("Relative URIs could not be opened."));

      try
      {
        var startInfo = new ProcessStartInfo(uri.AbsoluteUri) {UseShellExecute = true};
        // Disposes the Process object right away; the launched program keeps running.
        using (Process.Start(startInfo)) {}
      }
      catch (Exception exception)
      {
        Logger.LogExceptionSilently(exception);
      }
    }
  }
}
