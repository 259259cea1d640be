/*
 * Exception types the assembly actions use to tell build failures and warnings apart from
 * unexpected errors.
 */
using System;

namespace JetBrains.SyneLio.NUnitLauncher
{
  internal class BuildException : Exception
  {
    public BuildException(string message)
      : base(message)
    {
    }

    public BuildException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }

  /// <summary>
  /// Build failure whose details have already been reported, as TryOneAssembly.Do throws it after
  /// logging. Being a BuildException, it passes through Do unchanged.
  /// </summary>
  internal class LoggedBuildException : BuildException
  {
    public LoggedBuildException(string message)
      : base(message)
    {
    }

    public LoggedBuildException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }

  internal class WarningException : Exception
  {
    public WarningException(string message)
      : base(message)
    {
    }

    public WarningException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
