/*
 * Wraps the WinForms clipboard so that its failures do not propagate: each call catches any
 * exception, logs it silently, and returns null or nothing. SetDataObject also queues one retry
 * after 20 ms on the threading service, bound to the component's lifetime.
 */
using System;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.UI
{
  [ShellComponent]
  public class Clipboard
  {
    public Clipboard(Lifetime lifetime, IThreading threading)
    {
      myLifetime = lifetime;
      myThreading = threading;
    }

    public virtual IDataObject GetDataObject()
    {
      // The Clipboard.GetDataObject() method can throw a COMException.
      // See http://msdn.microsoft.com/library/default.asp?url=/library/en-us/vbcon98/html/vbtskHandlingClipboardErrors.asp
      try
      {
        return System.Windows.Forms.Clipboard.GetDataObject();
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
      }

      // Null means the read failed.
      return null;
    }

    public virtual string GetText()
    {
      try
      {
        return System.Windows.Forms.Clipboard.GetText();
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        // Null signals a failure, as distinct from the empty string returned when the clipboard
        // holds no text.
        return null;
      }
    }

    public virtual void SetText(string text)
    {
      try
      {
        // Stored as Unicode text format only.
        System.Windows.Forms.Clipboard.SetText(text, TextDataFormat.UnicodeText);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
      }
    }

    public virtual object GetData(string format)
    {
      try
      {
        return System.Windows.Forms.Clipboard.GetData(format);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        return null;
      }
    }

    /// <summary>
    /// Returns the clipboard content read back after a successful set, and null when the first
    /// attempt fails, even if the queued retry later succeeds.
    /// </summary>
    public virtual IDataObject SetDataObject(object data)
    {
      try
      {
        System.Windows.Forms.Clipboard.SetDataObject(data);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);

        // The retry runs once, 20 ms later, under myLifetime; if it fails it is only logged.
        myThreading.QueueAt(myLifetime, "Retrying Clipboard.SetData", TimeSpan.FromMilliseconds(20), () =>
          {
            try
            {
              System.Windows.Forms.Clipboard.SetDataObject(data);
            }
            catch (Exception e2)
            {
              Logger.LogExceptionSilently(e2);
            }
          });
       
        return null;
      }

      // The read-back can itself be null if GetDataObject fails.
      return GetDataObject();
    }

    private readonly Lifetime myLifetime;
    private readonly IThreading myThreading;
  }
}
