using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// Exception thrown by JetBrains.Util.Logger class.
  /// Defines additional constructors, providing additional information for the exception
  /// </summary>
  public class LoggerException : ApplicationException
  {
    private readonly ToStringBehavior myToStringBehavior;
    private string myStackTrace;

    /// <summary>
    /// Initializes a new instance of the <see cref="LoggerException"/> class.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="innerException">The inner exception.</param>
    /// <param name="ignoreFrames">The logger stack frames to ignore.</param>
    public LoggerException(string message = null, Exception innerException = null,
                           int? ignoreFrames = 0, ToStringBehavior toStringBehavior = ToStringBehavior.RenderExceptionFullText)
      : base(ChooseMessage(message, innerException), innerException)
    {
      myToStringBehavior = toStringBehavior;
      
      // A null ignoreFrames skips capture, leaving StackTrace null until the exception is
      // deserialized.
      if (ignoreFrames != null)
        CaptureStackTrace((int) ignoreFrames);      
    }

    /// <summary>
    /// Falls back to the inner message, and with neither message nor inner exception uses the
    /// system text for a generic failure code.
    /// </summary>
    private static string ChooseMessage(string details = null, Exception innerException = null)
    {
      if (!StringUtil.IsEmpty(details))
        return details;
      if (innerException == null)
        return new Win32Exception(unchecked ((int) 0x80004005)).Message;
      else
        return innerException.Message;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LoggerException"/> class from previously serialized state
    /// </summary>
    /// <param name="info">Serialization information</param>
    /// <param name="context">Streaming context</param>
    [UsedImplicitly]
    protected LoggerException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      myStackTrace = info.GetString("StackTraceString");
    }

    /// <summary>
    /// Captures the current stack trace into the exception
    /// </summary>
    private void CaptureStackTrace(int ignoreFrames)
    {
      // The extra two frames skip this method and the constructor, so
      // ignoreFrames counts only logger frames above them.
      StackTrace stackTrace = new StackTrace(2 + ignoreFrames, true);
      myStackTrace = stackTrace.ToString();
    }

    /// <summary>
    /// When overridden in a derived class, sets the <see cref="T:System.Runtime.Serialization.SerializationInfo"></see> 
    /// with information about the exception.
    /// </summary>
    /// <param name="info">
    /// The <see cref="T:System.Runtime.Serialization.SerializationInfo"></see> 
    /// that holds the serialized object data about the exception being thrown.
    /// </param>
    /// <param name="context">
    /// The <see cref="T:System.Runtime.Serialization.StreamingContext"></see> 
    /// that contains contextual information about the source or destination.
    /// </param>
    /// <exception cref="T:System.ArgumentNullException">Thrown when <see cref="T:System.Runtime.Serialization.SerializationInfo"/> is <see langword="null"/>. </exception>
    /// <permission cref="T:System.Security.Permissions.SecurityPermission">
    /// Thrown when the calling code does not have serialization formatter permission. 
    /// For more information, see Using Libraries from Partially Trusted Code.
    /// </permission>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      // Base data goes into a scratch info first so its StackTraceString can be dropped and
      // replaced by the captured trace; adding the same name twice to info would throw.
      SerializationInfo tempInfo = new SerializationInfo(GetType(), new FormatterConverter());

      // base.GetObjectData does not fully overwrite StackTraceString 
      base.GetObjectData(tempInfo, context);
      try
      {
        foreach (SerializationEntry entry in tempInfo)
        {
          if (entry.Name != "StackTraceString")
            info.AddValue(entry.Name, entry.Value, entry.ObjectType);
        }
        // May store null when no trace was captured.
        info.AddValue("StackTraceString", myStackTrace, typeof(string));
      }
      catch (Exception ex)
      {
        // A failure here is logged rather than rethrown, so info can end up partly filled.
        Logger.DropException(ex);
      }
    }

    /// <summary>
    /// Renders the exception text to string as specified in <see cref="ToStringBehavior"/>.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.String"></see> containing the exception text.
    /// </returns>
    public override string ToString()
    {
      // The default behaviour delegates to ExceptionRenderer; the manual rendering below is used
      // only for BaseException.
      if (myToStringBehavior == ToStringBehavior.RenderExceptionFullText)
        return ExceptionRenderer.RenderException(this).FullText;

      string s = Message;
      string text = s;

      if (InnerException != null)
        text = text + " ---> " + InnerException + Environment.NewLine + "   Exception_EndOfInnerExceptionStack";
      if (StackTrace != null)
        text = text + Environment.NewLine + StackTrace;

      return text;
    }

    /// <summary>
    /// Returns the captured trace, not the throw-point trace the runtime would record.
    /// </summary>
    public override string StackTrace
    {
      [NotNull] get { return myStackTrace; }
    }

    /// <summary>
    /// Creates <see cref="LoggerException"/> around the specified exception
    /// </summary>
    /// <param name="ex">Exception to wrap</param>
    /// <param name="comment"></param>
    /// <param name="bDumpCurrentStack"> dump stack trace with current stack instead of creation point if wrapper is created </param>
    /// <returns></returns>
    [NotNull]
    public static Exception WrapException(
      [NotNull] Exception ex, [CanBeNull] string comment = null, bool bDumpCurrentStack = true)
    {
      // Null input yields null despite the NotNull annotations.
      if (ex == null)
        return null;
      // Wraps when a comment is given, or when the current stack should be recorded and ex does
      // not already carry one. Passing 1 skips this method's frame, so the trace starts at the
      // caller.
      if (!StringUtil.IsEmpty(comment) || (bDumpCurrentStack && !(ex is LoggerException)))
        return new LoggerException(StringUtil.IsEmpty(comment) ? ex.Message : comment + " " + ex.Message,
                                   ex, 1);
      return ex;
    }

    /// <summary>
    /// Stringification behavior of the exception
    /// </summary>
    public enum ToStringBehavior
    {
      /// <summary> Render exception text with all Window exception codes test etc.</summary>
      RenderExceptionFullText = 0,

      /// <summary> Use Exception.ToString()</summary>
      BaseException = 1,
    }    
  }
}
