using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  /// <summary> Storage locator that stores no exceptions </summary>
  public class NullExceptionStorageLocator : ExceptionStorageLocator
  {
    /// <summary>
    /// No path; ExceptionManager checks StoresExceptions first unless a storage behaviour overrides
    /// it.
    /// </summary>
    public override FileSystemPath GetStorageLocation()
    {
      return null;
    }

    public override bool StoresExceptions
    {
      get { return false; }
    }
  }
}
