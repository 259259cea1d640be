namespace JetBrains.Metadata
{
  /// <summary>
  /// Element types of signatures and constants (ECMA-335 II.23.1.16). End also stands for "no
  /// element type": FindElementType returns it for any type that is not a primitive.
  /// </summary>
  public enum ElementType : byte
  {
    End = 0x00,
    END = End,
    None = End,
    Unknown = End,
    /// <summary>No value: a null constant, as a serialized part catalogue writes it.</summary>
    NULL = End,
    Void = 0x01,
    ELEMENT_TYPE_VOID = Void,
    Bool = 0x02,
    BOOL = Bool,
    Char = 0x03,
    CHAR = Char,
    I1 = 0x04,
    U1 = 0x05,
    I2 = 0x06,
    U2 = 0x07,
    I4 = 0x08,
    U4 = 0x09,
    I8 = 0x0a,
    U8 = 0x0b,
    R4 = 0x0c,
    R8 = 0x0d,
    String = 0x0e,
    STRING = String,
    Ptr = 0x0f,
    ByRef = 0x10,
    ValueType = 0x11,
    Class = 0x12,
    Var = 0x13,
    Array = 0x14,
    GenericInst = 0x15,
    TypedByRef = 0x16,
    I = 0x18,
    U = 0x19,
    FnPtr = 0x1b,
    Object = 0x1c,
    OBJECT = Object,
    SzArray = 0x1d,
    SZARRAY = SzArray,
    MVar = 0x1e,
    CmodReqd = 0x1f,
    CmodOpt = 0x20,
    Internal = 0x21,
    Modifier = 0x40,
    Sentinel = 0x41,
    Pinned = 0x45,
    // Custom attribute blobs only (II.23.3)
    Type = 0x50,
    Boxed = 0x51,
    Field = 0x53,
    Property = 0x54,
    Enum = 0x55
  }
}
