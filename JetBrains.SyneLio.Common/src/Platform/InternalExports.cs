/*
 * Gathers shared platform pieces: fixed product strings, abstract helpers for activating the main
 * window and for Visual Studio integration, an exception type, and version constants for the
 * Visual Studio releases listed here. The helpers declare only abstract members, so all of their
 * behavior comes from subclasses. The integration helper covers document reloading, file-watch
 * suspension, command execution, object lookup and registry and install-directory paths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

using JetBrains.Annotations;

namespace JetBrains.Platform
{
  internal class ProductInformation
  {
    public const string Product       = "JetBrains Platform";
    public const string Copyright     = "Copyright © 2007 JetBrains s.r.o. All rights reserved.";
    public const string Company       = "JetBrains s.r.o.";
    public const string Configuration = "Visual Studio 2005";
    public const string Version       = "3.0.0";
    public const string FileVersion   = "3.0.0";
  }
}

namespace JetBrains.SyneLio.Common
{
  public abstract class MainWindowHelper
  {
    public abstract void Activate();
  }
}

namespace JetBrains.SyneLio.Common.ErrorHandling
{
  // The base exception for SyneLio.
  public class SyneLioException : ApplicationException
  {
    public SyneLioException(string message)
      : base(message)
    {
    }

    /// <summary>
    /// The message is built by string.Format before the base constructor runs, so a format string
    /// that does not match the arguments throws FormatException from this constructor.
    /// </summary>
    public SyneLioException(string messageFormat, params object[] args)
      : this(string.Format(messageFormat, args))
    {
    }

    public SyneLioException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public SyneLioException(SerializationInfo message, StreamingContext context)
      : base(message, context)
    {
    }

    protected SyneLioException()
    {
    }

    public override string Message
    {
      get
      {
        // The result is the base message plus a line break, then "Caused by: " and the inner
        // message. For example, "Save failed" with inner "Disk full" gives "Save failed", a line
        // break, then "Caused by: Disk full". When there is no inner exception, the result still
        // ends with that line break. If the inner exception is also a SyneLioException, its own
        // Message is called, so the causes chain recursively.
        StringBuilder builder = new StringBuilder();
        builder.AppendLine(base.Message);
        if (InnerException != null)
          builder.AppendFormat("Caused by: {0}", InnerException.Message);
        return builder.ToString();
      }
    }
  }
}

namespace JetBrains.SyneLio.Common
{
  public static class SupportedVsVersions
  {
    public static readonly Version VS71   = new Version(7,1,0,0);
    public static readonly Version VS80   = new Version(8,0,0,0);
    public static readonly Version VS90   = new Version(9,0,0,0);
    public static readonly Version VS10_0 = new Version(10,0,0,0);
    public static readonly Version VS11_0 = new Version(11,0,0,0);
  }
}

namespace JetBrains.SyneLio.Common
{
  public abstract class VsIntegrationHelper
  {
    public abstract Version VsVersion2 { get; }

    public abstract string GetVsVersionString();

    /// <summary>
    /// Marked CanBeNull, so callers must handle a null result for the given package GUID.
    /// </summary>
    [CanBeNull]
    public abstract Version GetPackageVersion(Guid packageGuid);

    public abstract void ReloadDocuments(IEnumerable<string> paths);

    public abstract IDisposable GetScheduleReloadCookie(IEnumerable<string> paths);

    public abstract IDisposable GetSuspendWatchFilesCookie(params string[] files);

    public abstract IDisposable GetSuspendWatchFilesCookie(IEnumerable<string> files);

    public abstract void ExecuteCommand(string cmdName, string parameters);

    public abstract object GetObject(string name);

    public abstract string LocateFileInVSInstallDir(string fileName);

    public abstract string GetRegistryPath();
  }
}
