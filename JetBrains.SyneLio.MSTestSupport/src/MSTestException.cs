/*
 * Exception for MSTest plugin errors. The second constructor builds its message with
 * string.Format, so the placeholders must match the arguments.
 */
using System;

namespace JetBrains.SyneLio.MSTestSupport
{
  public class MSTestException : ApplicationException
  {
    public MSTestException(string message)
      : base(message)
    {
    }

    public MSTestException(string messageFormat, params object[] args)
      : this(string.Format(messageFormat, args))
    {
    }
  }
}
