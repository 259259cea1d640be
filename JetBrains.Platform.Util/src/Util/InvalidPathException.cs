using System;

using JetBrains.Annotations;

namespace JetBrains.Util
{
  public class InvalidPathException : Exception
  {
    /// <summary>
    /// The path is a format argument, so braces in it are not read as placeholders.
    /// </summary>
    public InvalidPathException(string path) : this("Invalid path {0}", path)
    {
    }

    /// <summary>
    /// A malformed format throws FormatException while the exception is being built.
    /// </summary>
    [StringFormatMethod("format")]
    public InvalidPathException([NotNull] string format, [NotNull] params object[] args)
      : base(string.Format(format, args))
    {
    }
  }
}
