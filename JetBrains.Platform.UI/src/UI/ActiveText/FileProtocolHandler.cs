using System;
using System.Diagnostics;
using JetBrains.ActionManagement;
using JetBrains.CommonControls.ActiveRichText;
using JetBrains.Util;

namespace JetBrains.UI.ActiveText
{
  [ProtocolHandler(Protocol = "explorer"), ProtocolHandler(Protocol = "file")]
  public class FileProtocolHandler : IProtocolHandler
  {
    public void Navigate(string link, object host)
    {
      try
      {
        ProcessStartInfo psi;
        Uri uri = new Uri(link);
        string fragment = uri.GetComponents(UriComponents.Fragment, UriFormat.Unescaped);
        switch (fragment)
        {
          case "select":
            FileSystemPath file = new FileSystemPath(uri.LocalPath);

            psi = new ProcessStartInfo("explorer.exe",
              file.ExistsFile
                ? String.Format("/select,\"{0}\"", file)
                : String.Format("\"{0}\"", file.Directory));
            break;
          default:
            psi = new ProcessStartInfo(uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.Unescaped))
    {UseShellExecute = true, Verb = fragment};

            break;
        }
        // Do not use Tracking class, because it produces a lot of unnecessary exceptions which makes it less usable
        using (Process.Start(psi))
        {
        }
      }
        // Can throw "Windows cannot find 'shell:downloads'. Make sure you typed the name correctly, and then try again." for "shell:downloads" link
        catch (Exception ex)
      {
        // Logged silently so failed launches from the shell show no error dialog.
        Logger.LogExceptionSilently(ex);
      }
    }
  }
}
