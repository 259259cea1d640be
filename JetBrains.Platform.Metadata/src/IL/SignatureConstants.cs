namespace JetBrains.Metadata.IL
{
  /// <summary>
  /// Calling conventions in the first byte of a signature blob (ECMA-335 II.23.2.1 to II.23.2.3).
  /// </summary>
  public enum SignatureConstants : byte
  {
    /// <summary>A field signature rather than a method one.</summary>
    IMAGE_CEE_CS_CALLCONV_FIELD = 0x06
  }
}
