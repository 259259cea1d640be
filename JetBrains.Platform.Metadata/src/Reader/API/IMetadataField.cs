/*
 * Describes a field through its signature type, its layout, constant and data columns, and its
 * flag tests.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A field definition (Field row).
  /// </summary>
  public interface IMetadataField : IMetadataTypeMember
  {
    IMetadataType Type { get; }
    IBlob MarshalSpec { get; }
    /// <summary>
    /// Decodes the field's Constant row; GetLiteralValueBlob gives the raw bytes instead.
    /// </summary>
    object GetLiteralValue();
    IBlob GetLiteralValueBlob();
    /// <summary>
    /// The byte offset from the field's FieldLayout row, used under explicit layout.
    /// </summary>
    int Offset { get; }
    FieldSignature Signature { get; }
    /// <summary>
    /// The RVA of the field's initial data, from its FieldRVA row.
    /// </summary>
    uint InitialValueRva { get; }
    bool IsAssembly { get; }
    bool IsPrivate { get; }
    bool IsPublic { get; }
    bool IsFamily { get; }
    bool IsFamilyAndAssembly { get; }
    bool IsFamilyOrAssembly { get; }
    bool IsSpecialName { get; }
    bool IsStatic { get; }
    bool IsInitOnly { get; }
    bool IsLiteral { get; }
    bool HasMarshalSpec { get; }
    bool NotSerialized { get; }
  }
}
