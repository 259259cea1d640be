namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// COM result codes; the high bit set means failure.
  /// </summary>
  public enum HResults : uint
  {
    S_OK = 0x00000000,
    S_FALSE = 0x00000001,
    E_NOTIMPL = 0x80004001,
    E_FAIL = 0x80004005,
    E_UNEXPECTED = 0x8000FFFF,
    E_INVALIDARG = 0x80070057,
    OLECMDERR_E_NOTSUPPORTED = 0x80040100,
    OLECMDERR_E_UNKNOWNGROUP = 0x80040104,
  }
}
