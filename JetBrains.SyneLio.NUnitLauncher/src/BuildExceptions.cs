/*
 * TryOneAssembly.Do rethrows BuildException and WarningException unchanged and turns any other
 * error into a LoggedBuildException after reporting it; being a BuildException, that one passes
 * outer Do calls unreported.
 */
using System;

namespace JetBrains.SyneLio.NUnitLauncher
{
  internal class BuildException: Exception
  {
    public BuildException(string message) : base(message) { }
    public BuildException(string message, Exception innerException) : base(message, innerException) { }
  }

  internal class WarningException: Exception
  {
    public WarningException(string message) : base(message) { }
    public WarningException(string message, Exception innerException) : base(message, innerException) { }
  }

  internal class LoggedBuildException: BuildException
  {
    public LoggedBuildException(string message) : base(message) { }
    public LoggedBuildException(string message, Exception innerException) : base(message, innerException) { }
  }
}
