/*
 * Describes a method definition through its signature, parameters, return value and generic
 * parameters, its interop and security data, and boolean tests of its attribute and implementation
 * flags.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A method definition (MethodDef row).
  /// </summary>
  public interface IMetadataMethod : IMetadataTypeMember
  {
    IMetadataParameter[] Parameters { get; }
    IMetadataReturnValue ReturnValue { get; }
    IMetadataGenericArgument[] GenericArguments { get; }
    /// <summary>
    /// The methods this one explicitly implements or overrides, as the declaring type's MethodImpl
    /// rows name them.
    /// </summary>
    IList<MethodSpecification> ImplementedMethods { get; }
    MethodSignature Signature { get; }
    PInvokeInfo PInvokeInfo { get; }
    CorMethodImpl MethodImplFlags { get; }
    IMetadataSecurityRow[] Security { get; }
    /// <summary>
    /// Only the permission type names of the Security rows, without decoding their attributes.
    /// </summary>
    string[] SecurityAttributesTypeName { get; }
    bool IsPInvokeImpl { get; }
    bool HasSecurity { get; }
    CodeType CodeType { get; }
    bool IsForwardRef { get; }
    bool IsPreserveSig { get; }
    bool IsInternalCall { get; }
    bool IsSynchronized { get; }
    bool NoInlining { get; }
    bool NoOptimization { get; }
    bool IsAssembly { get; }
    bool IsPrivate { get; }
    bool IsPublic { get; }
    bool IsFamily { get; }
    bool IsFamilyAndAssembly { get; }
    bool IsFamilyOrAssembly { get; }
    bool IsSpecialName { get; }
    bool IsStatic { get; }
    bool IsAbstract { get; }
    bool IsVirtual { get; }
    bool IsFinal { get; }
    bool IsHideBySig { get; }
    bool IsNewSlot { get; }
    /// <summary>
    /// A vararg method carries the calling convention Prologs.MethodVarArgs in its signature's
    /// first byte.
    /// </summary>
    bool IsVarArg { get; }
    bool IsUnmanaged { get; }
  }
}
