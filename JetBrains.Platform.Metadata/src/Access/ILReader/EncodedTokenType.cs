namespace JetBrains.Metadata.Access.ILReader
{
  /// <summary>
  /// Coded index kinds (ECMA-335 II.24.2.6), numbered like the coded values of MetadataTokenType.
  /// </summary>
  public enum EncodedTokenType
  {
    TypeDefOrRef = 64,
    HasConstant = 65,
    HasCustomAttribute = 66,
    HasFieldMarshal = 67,
    HasDeclSecurity = 68,
    MemberRefParent = 69,
    HasSemantics = 70,
    MethodDefOrRef = 71,
    MemberForwarded = 72,
    Implementation = 73,
    CustomAttributeType = 74,
    ResolutionScope = 75,
    TypeOrMethodDef = 76
  }
}
