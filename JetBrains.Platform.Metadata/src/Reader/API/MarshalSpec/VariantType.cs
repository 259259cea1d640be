namespace JetBrains.Metadata.Reader.API.MarshalSpec
{
  /// <summary>
  /// Element variant types of a SAFEARRAY marshalling descriptor (the VARENUM numbers).
  /// </summary>
  public enum VariantType
  {
    NONE = 0x00,
    I2 = 0x02,
    I4 = 0x03,
    R4 = 0x04,
    R8 = 0x05,
    CY = 0x06,
    DATE = 0x07,
    BSTR = 0x08,
    DISPATCH = 0x09,
    ERROR = 0x0a,
    BOOL = 0x0b,
    VARIANT = 0x0c,
    UNKNOWN = 0x0d,
    DECIMAL = 0x0e,
    I1 = 0x10,
    UI1 = 0x11,
    UI2 = 0x12,
    UI4 = 0x13,
    INT = 0x16,
    UINT = 0x17
  }
}
