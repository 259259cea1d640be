/*
 * Exception for internal errors, whose text is built from a message or from a format string with
 * arguments.
 */
using System;
using System.Runtime.Serialization;


namespace JetBrains.Util
{
  [Serializable]
  public class InternalErrorException : ApplicationException
  {
    private string myClassName;

    public InternalErrorException(string details)
      : base(details)
    {
    }

    public InternalErrorException(string format, params object[] args)
      : this(string.Format(format, args))
    {
    }

    protected InternalErrorException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }

    public override string ToString()
    {
      string message = Message;
      if (myClassName == null)
        myClassName = GetClassName();
      // Gives "TypeName: message", or only the runtime type's short name when the message is
      // empty. The name is computed once and cached in myClassName.
      string text = string.IsNullOrEmpty(message) ? myClassName : myClassName + ": " + message;
      if (StackTrace != null)
        text = text + Environment.NewLine + StackTrace;
      return text;
    }

    private string GetClassName()
    {
      return GetType().Name;
    }
  }
}
