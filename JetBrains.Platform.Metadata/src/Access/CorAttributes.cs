/*
 * Flag enums for the metadata table columns. Each enum's underlying width matches its column: 4
 * bytes for TypeDef, ManifestResource and File, and 2 bytes for the rest. A mask selects a field
 * of several bits, which is then compared with the values listed after it rather than tested bit
 * by bit. Several of those values are zero, so testing them with HasFlag or a bitwise AND always
 * matches; compare the masked value instead.
 */
using System;

namespace JetBrains.Metadata.Access
{
  // Flag columns of the metadata tables, with the values of ECMA-335 II.23.1.

  /// <summary>TypeDef flags (II.23.1.15).</summary>
  [Flags]
  public enum CorTypeAttr : uint
  {
    /// <summary>
    /// Visibility takes the low three bits as a number from 0 to 7. For example, flags 0x00100102
    /// masked with 7 give 2, which is tdNestedPublic, and the same flags also have tdSealed set.
    /// </summary>
    tdVisibilityMask = 0x00000007,
    tdNotPublic = 0x00000000,
    tdPublic = 0x00000001,
    tdNestedPublic = 0x00000002,
    tdNestedPrivate = 0x00000003,
    tdNestedFamily = 0x00000004,
    tdNestedAssembly = 0x00000005,
    tdNestedFamANDAssem = 0x00000006,
    tdNestedFamORAssem = 0x00000007,
    /// <summary>Any of these bits set in the visibility means a nested type (visibility 2 to 7).</summary>
    tdNestedMask = 0x00000006,

    /// <summary>
    /// Layout takes two bits, with values 0, 0x8 and 0x10.
    /// </summary>
    tdLayoutMask = 0x00000018,
    tdAutoLayout = 0x00000000,
    tdSequentialLayout = 0x00000008,
    tdExplicitLayout = 0x00000010,

    /// <summary>
    /// A single bit: clear means a class, set means an interface.
    /// </summary>
    tdClassSemanticsMask = 0x00000020,
    tdClass = 0x00000000,
    tdInterface = 0x00000020,

    tdAbstract = 0x00000080,
    tdSealed = 0x00000100,
    tdSpecialName = 0x00000400,
    tdImport = 0x00001000,
    tdSerializable = 0x00002000,
    tdWindowsRuntime = 0x00004000,

    /// <summary>
    /// String format takes two bits, with values 0, 0x10000 and 0x20000.
    /// </summary>
    tdStringFormatMask = 0x00030000,
    tdAnsiClass = 0x00000000,
    tdUnicodeClass = 0x00010000,
    tdAutoClass = 0x00020000,

    tdHasSecurity = 0x00040000
  }

  /// <summary>MethodDef flags (II.23.1.10).</summary>
  [Flags]
  public enum CorMethodAttr : ushort
  {
    /// <summary>
    /// Member access is a number from 0 to 6 in the low three bits, so mdPublic (6) is not the sum
    /// of mdFamANDAssem and mdFamily.
    /// </summary>
    mdMemberAccessMask = 0x0007,
    mdPrivateScope = 0x0000,
    mdPrivate = 0x0001,
    mdFamANDAssem = 0x0002,
    mdAssem = 0x0003,
    mdFamily = 0x0004,
    mdFamORAssem = 0x0005,
    mdPublic = 0x0006,
    mdStatic = 0x0010,
    mdFinal = 0x0020,
    mdVirtual = 0x0040,
    mdHideBySig = 0x0080,
    /// <summary>
    /// A single bit: clear means the method reuses a vtable slot, set means it gets a new slot.
    /// </summary>
    mdVtableLayoutMask = 0x0100,
    mdAbstract = 0x0400,
    mdSpecialName = 0x0800,
    mdPinvokeImpl = 0x2000,
    mdHasSecurity = 0x4000
  }

  /// <summary>MethodDef implementation flags (II.23.1.11).</summary>
  [Flags]
  public enum CorMethodImpl : ushort
  {
    /// <summary>
    /// Code type takes the two low bits, and the alias names share the same values. Masking gives a
    /// number that converts directly to CodeType.
    /// </summary>
    miCodeTypeMask = 0x0003,
    CodeTypeMask = miCodeTypeMask,
    miIL = 0x0000,
    IL = miIL,
    miNative = 0x0001,
    miOPTIL = 0x0002,
    miRuntime = 0x0003,
    /// <summary>
    /// Set means unmanaged code and clear means managed code.
    /// </summary>
    miManagedMask = 0x0004,
    miNoInlining = 0x0008,
    miForwardRef = 0x0010,
    miSynchronized = 0x0020,
    miNoOptimization = 0x0040,
    miPreserveSig = 0x0080,
    PreserveSig = miPreserveSig,
    miInternalCall = 0x1000
  }

  /// <summary>Code type of a method body: the code-type bits of <see cref="CorMethodImpl"/>.</summary>
  public enum CodeType
  {
    /// <summary>
    /// A plain enum rather than flags: its four values are the possible results of the code-type
    /// mask.
    /// </summary>
    IL = 0x0000,
    Native = 0x0001,
    OPTIL = 0x0002,
    Runtime = 0x0003
  }

  /// <summary>Field flags (II.23.1.5).</summary>
  [Flags]
  public enum CorFieldAttr : ushort
  {
    /// <summary>
    /// Field access is numbered in the low three bits in the same way as method access.
    /// </summary>
    fdFieldAccessMask = 0x0007,
    fdPrivateScope = 0x0000,
    fdPrivate = 0x0001,
    fdFamANDAssem = 0x0002,
    fdAssembly = 0x0003,
    fdFamily = 0x0004,
    fdFamORAssem = 0x0005,
    fdPublic = 0x0006,
    fdStatic = 0x0010,
    fdInitOnly = 0x0020,
    fdLiteral = 0x0040,
    fdNotSerialized = 0x0080,
    fdHasFieldRVA = 0x0100,
    fdSpecialName = 0x0200,
    fdHasFieldMarshal = 0x1000,
    fdHasDefault = 0x8000
  }

  /// <summary>Param flags (II.23.1.13).</summary>
  [Flags]
  public enum CorParamAttr : ushort
  {
    pdIn = 0x0001,
    pdOut = 0x0002,
    pdOptional = 0x0010,
    pdHasDefault = 0x1000,
    pdHasFieldMarshal = 0x2000
  }

  /// <summary>ImplMap flags (II.23.1.8).</summary>
  [Flags]
  public enum CorPInvokeMap : ushort
  {
    pmSupportsLastError = 0x0040
  }

  /// <summary>Property flags (II.23.1.14).</summary>
  [Flags]
  public enum CorPropertyAttr : ushort
  {
    prSpecialName = 0x0200,
    prRTSpecialName = 0x0400,
    prHasDefault = 0x1000
  }

  /// <summary>Event flags (II.23.1.4).</summary>
  [Flags]
  public enum CorEventAttr : ushort
  {
    evSpecialName = 0x0200,
    evRTSpecialName = 0x0400
  }

  /// <summary>GenericParam flags (II.23.1.7).</summary>
  [Flags]
  public enum CorGenericParamAttr : ushort
  {
    /// <summary>
    /// Variance is a two-bit number. The special constraints are three bits that combine, so for
    /// example 0x0014 means a reference-type constraint plus a default-constructor constraint.
    /// </summary>
    gpVarianceMask = 0x0003,
    gpNonVariant = 0x0000,
    gpCovariant = 0x0001,
    gpContravariant = 0x0002,
    gpSpecialConstraintMask = 0x001c,
    gpReferenceTypeConstraint = 0x0004,
    gpNotNullableValueTypeConstraint = 0x0008,
    gpDefaultConstructorConstraint = 0x0010
  }

  /// <summary>ManifestResource flags (II.23.1.9).</summary>
  [Flags]
  public enum ManifestResourceAttributes : uint
  {
    /// <summary>
    /// Visibility is 1 for public or 2 for private within this mask.
    /// </summary>
    VisibilityMask = 0x0007,
    Public = 0x0001,
    Private = 0x0002
  }

  /// <summary>File flags (II.23.1.6).</summary>
  [Flags]
  public enum CorFileFlags : uint
  {
    /// <summary>
    /// Containing metadata is the zero value, so check whether bit 0x1 is clear to test for it.
    /// </summary>
    ffContainsMetaData = 0x0000,
    ffContainsNoMetaData = 0x0001
  }
}
