using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ActivityTracking
{
  /// <summary>
  /// Collects activity into one log per session. A session starts with StartSession, which tells
  /// SessionStarted subscribers, and ends with StopSession or the lifetime, which writes the log
  /// as an XML file into the logs folder.
  /// </summary>
  public class ActivityTrackingOld
  {
    [NotNull] private readonly FileSystemPath myLogsDir;
    private readonly object myLock = new object();
    [CanBeNull] private ActivityLog myLog;
    private DateTime mySessionStart;

    public event Action<ActivityTrackingOld, ActivityLog> SessionStarted;

    public ActivityTrackingOld([NotNull] Lifetime lifetime, [NotNull] FileSystemPath logsDir, [NotNull] ActivityTrackingDefaultSettings settings)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (logsDir == null) throw new ArgumentNullException("logsDir");
      if (settings == null) throw new ArgumentNullException("settings");
      myLogsDir = logsDir;
      lifetime.AddAction(StopSession);
    }

    /// <summary>Starts a new log; does nothing while a session is on.</summary>
    public void StartSession()
    {
      ActivityLog log;
      lock (myLock)
      {
        if (myLog != null)
          return;
        myLog = log = new ActivityLog();
        mySessionStart = DateTime.UtcNow;
      }
      var handler = SessionStarted;
      if (handler != null)
        handler(this, log);
    }

    /// <summary>Ends the session and writes its log; does nothing when no session is on.</summary>
    public void StopSession()
    {
      ActivityLog log;
      DateTime start;
      lock (myLock)
      {
        log = myLog;
        start = mySessionStart;
        myLog = null;
      }
      if (log == null)
        return;
      try
      {
        Directory.CreateDirectory(myLogsDir.FullPath);
        string file = Path.Combine(myLogsDir.FullPath, "activity-" + start.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".xml");
        using (var writer = XmlWriter.Create(file, new XmlWriterSettings {Indent = true, Encoding = new UTF8Encoding(false)}))
        {
          writer.WriteStartElement("ActivityLog");
          writer.WriteAttributeString("Started", start.ToString("s", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("Stopped", DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture));
          log.WriteTo(writer);
          writer.WriteEndElement();
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>Runs F on the current session's log under the tracking lock; without a session, does nothing.</summary>
    protected void WithLock([NotNull] Action<ActivityLog> F)
    {
      lock (myLock)
      {
        if (myLog != null)
          F(myLog);
      }
    }
  }
}
