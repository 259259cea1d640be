namespace JetBrains.Metadata.Reader.API
{
  public static class ElementTypeExtensions
  {
    /// <summary>
    /// Returns size of unmanaged equivalent of the given element type
    /// (value types, primitive types, strings, etc.).
    /// </summary>
    /// <param name="elementType">The element type.</param>
    /// <returns>Size.</returns>
    public static int GetSize(this ElementType elementType)
    {
      switch (elementType)
      {
        case ElementType.I1:
        case ElementType.U1:
        case ElementType.Bool:
          return 1;
        case ElementType.I2:
        case ElementType.U2:
        case ElementType.Char:
          return 2;
        case ElementType.I4:
        case ElementType.U4:
        case ElementType.R4:
          return 4;
        case ElementType.I8:
        case ElementType.U8:
        case ElementType.R8:
          return 8;
        default:
          // Zero means the element type has no fixed unmanaged size here, for example strings or
          // references.
          return 0;
      }
    }
  }
}
