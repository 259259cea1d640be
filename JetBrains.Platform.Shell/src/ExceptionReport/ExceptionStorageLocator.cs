using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  /// <summary> Provides the location for storage of exception data </summary>
  public abstract class ExceptionStorageLocator
  {
    protected const string ExceptionStorage = "ExceptionStorage";

    public abstract FileSystemPath GetStorageLocation();

    /// <summary>
    /// Storing is on by default; when false, ExceptionManager skips disk access.
    /// </summary>
    public virtual bool StoresExceptions 
    { 
      get { return true; }
    }
  }
}
