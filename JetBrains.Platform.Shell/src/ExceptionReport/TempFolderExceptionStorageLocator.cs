/*
 * Points exception storage at a folder under the system temp directory, named either by the base
 * class's ExceptionStorage or by the caller. The path is fixed at construction and is never
 * created here.
 */
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  public class TempFolderExceptionStorageLocator : ExceptionStorageLocator
  {
    private readonly FileSystemPath myStoragePath;

    public TempFolderExceptionStorageLocator()
    {
      myStoragePath = FileSystemDefinition.GetTempPath().Combine(ExceptionStorage);
    }

    public TempFolderExceptionStorageLocator(string folderName)
    {
      myStoragePath = FileSystemDefinition.GetTempPath().Combine(folderName);
    }

    public override FileSystemPath GetStorageLocation()
    {
      return myStoragePath;
    }
  }
}
