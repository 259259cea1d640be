namespace JetBrains.Metadata.Access
{
  /// <summary>
  /// Kind of a token column in a table row. Values up to 44 are the table numbers of simple
  /// indexes; from 64 on they are the coded index kinds of <see cref="JetBrains.Metadata.Access.ILReader.EncodedTokenType"/>
  /// (ECMA-335 II.24.2.6).
  /// </summary>
  public enum MetadataTokenType
  {
    Module = 0x00,
    TypeRef = 0x01,
    TypeDef = 0x02,
    Field = 0x04,
    MethodDef = 0x06,
    Param = 0x08,
    Event = 0x14,
    Property = 0x17,
    ModuleRef = 0x1a,
    TypeSpec = 0x1b,
    AssemblyRef = 0x23,
    GenericParam = 0x2a,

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
    TypeOrMethodDef = 76,

    /// <summary>Token type of a MethodDef token (table 0x06 in the top byte).</summary>
    mdtMethodDef = 0x06000000
  }
}
