using System;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>Whether a generic parameter belongs to a type or to a method.</summary>
  public enum GenericArgumentKind
  {
    Type,
    Method
  }

  /// <summary>
  /// Flags of a generic parameter: the GenericParam flags (ECMA-335 II.23.1.7) as they are.
  /// </summary>
  [Flags]
  public enum GenericArgumentAttributes
  {
    NonVariant = 0x0000,
    Covariant = 0x0001,
    Contravariant = 0x0002,
    VarianceMask = 0x0003,
    ReferenceTypeConstraint = 0x0004,
    ValueTypeConstraint = 0x0008,
    DefaultConstructorConstraint = 0x0010
  }

  /// <summary>A required (modreq) or optional (modopt) custom modifier.</summary>
  public enum MetadataModifierKind
  {
    Required,
    Optional
  }

  /// <summary>Layout of a type: the layout bits of its TypeDef flags (ECMA-335 II.23.1.15).</summary>
  public enum ClassLayoutType
  {
    Auto = 0x00,
    Sequential = 0x08,
    Explicit = 0x10
  }
}
