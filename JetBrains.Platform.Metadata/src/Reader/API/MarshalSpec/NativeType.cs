namespace JetBrains.Metadata.Reader.API.MarshalSpec
{
  /// <summary>
  /// Native types of a marshalling descriptor (ECMA-335 II.23.4; the same numbers as
  /// System.Runtime.InteropServices.UnmanagedType).
  /// </summary>
  public enum NativeType : byte
  {
    BOOLEAN = 0x02,
    I1 = 0x03,
    U1 = 0x04,
    I2 = 0x05,
    U2 = 0x06,
    I4 = 0x07,
    U4 = 0x08,
    I8 = 0x09,
    U8 = 0x0a,
    R4 = 0x0b,
    R8 = 0x0c,
    CURRENCY = 0x0f,
    BSTR = 0x13,
    LPSTR = 0x14,
    LPWSTR = 0x15,
    LPTSTR = 0x16,
    FIXEDSYSSTRING = 0x17,
    IUNKNOWN = 0x19,
    IDISPATCH = 0x1a,
    STRUCT = 0x1b,
    INTF = 0x1c,
    SAFEARRAY = 0x1d,
    FIXEDARRAY = 0x1e,
    INT = 0x1f,
    UINT = 0x20,
    BYVALSTR = 0x22,
    ANSIBSTR = 0x23,
    TBSTR = 0x24,
    VARIANTBOOL = 0x25,
    FUNC = 0x26,
    ASANY = 0x28,
    ARRAY = 0x2a,
    LPSTRUCT = 0x2b,
    CUSTOMMARSHALER = 0x2c,
    ERROR = 0x2d,
    /// <summary>NATIVE_TYPE_MAX: no native type given.</summary>
    NONE = 0x50
  }
}
