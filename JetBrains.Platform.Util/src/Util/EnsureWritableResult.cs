namespace JetBrains.Util
{
  /// <summary>
  /// The outcome of making files writable before a change.
  /// </summary>
  public enum EnsureWritableResult
  {
    SUCCESS,
    FAIL,
    /// <summary>The file changed on disk while being made writable.</summary>
    FILE_MODIFIED,
    /// <summary>The change was refused and undone.</summary>
    OPERATION_UNDONE,
    AbortedByUser,
    OK = SUCCESS,
    Success = SUCCESS,
    RequestFailed = FAIL
  }
}
