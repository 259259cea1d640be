/*
 * An exception type whose only constructor takes a message and an inner exception.
 */
using System;

namespace JetBrains.ActionManagement
{
  public class KeyboardParseException : Exception
  {
    public KeyboardParseException(String message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
