namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// System error codes (winerror.h), as returned by GetLastError and the registry functions.
  /// </summary>
  public enum WinError
  {
    ERROR_SUCCESS = 0,
    NO_ERROR = 0,
    ERROR_FILE_NOT_FOUND = 2,
    ERROR_PATH_NOT_FOUND = 3,
    ERROR_ACCESS_DENIED = 5,
    ERROR_NO_MORE_FILES = 18,
    ERROR_NOT_READY = 21,
    ERROR_ALREADY_EXISTS = 183,
    ERROR_MORE_DATA = 234,
    // The COM results that winerror.h defines beside the system error codes.
    S_OK = 0,
    E_NOINTERFACE = unchecked((int)0x80004002),
  }
}
