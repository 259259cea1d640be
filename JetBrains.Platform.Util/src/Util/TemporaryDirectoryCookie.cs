/*
 * Creates a temporary directory on construction and deletes it on Dispose, either at once or by
 * passing the removal to a supplied handler that decides when it runs; deletion errors are logged,
 * not thrown.
 */
using System;

namespace JetBrains.Util
{
  public class TemporaryDirectoryCookie : IDisposable
  {
    private readonly Action<Action> myAsyncHandler;

    public TemporaryDirectoryCookie()
    {
      Path = FileSystemDefinition.CreateTemporaryDirectory((FileSystemPath) null);
    }

    public TemporaryDirectoryCookie(Action<Action> asyncHandler)
      : this()
    {
      myAsyncHandler = asyncHandler;
    }

    public FileSystemPath Path { get; private set; }

    public void Dispose()
    {
      if (myAsyncHandler != null) myAsyncHandler(Remove);
      else Remove();
    }

    private void Remove()
    {
      try
      {
        Path.Delete();
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }
  }
}
