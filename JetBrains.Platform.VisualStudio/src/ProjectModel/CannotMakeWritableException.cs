/*
 * Exception type with a message and, optionally, an inner cause; it adds no members of its own.
 */
using System;

namespace JetBrains.VsIntegration.ProjectModel
{
  public class CannotMakeWritableException : Exception
  {
    public CannotMakeWritableException(string message) : base(message)
    {
    }

    public CannotMakeWritableException(string message, Exception exception) : base(message, exception)
    {
    }
  }
}
