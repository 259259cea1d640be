using System;
using System.Runtime.ExceptionServices;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// General validation.  Used for example by the GUI input controls.
  /// </summary>
  public class ValidationException : ApplicationException
  {
    /// <summary>
    /// Deriving from ApplicationException separates validation failures from exceptions raised by
    /// the system.
    /// </summary>
    public ValidationException(string message) : base(message) {}
  }
}
