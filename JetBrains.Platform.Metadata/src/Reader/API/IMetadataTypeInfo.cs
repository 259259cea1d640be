/*
 * Describes a type definition through its names, base type, interfaces and generic parameters, its
 * visibility, layout and interop flags, its security data, and its members and nested types.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A type definition (TypeDef row), or a placeholder for one that could not be resolved.
  /// </summary>
  public interface IMetadataTypeInfo : IMetadataEntity
  {
    string FullyQualifiedName { get; }
    string AssemblyQualifiedName { get; }
    string Name { get; }
    string NamespaceName { get; }
    string TypeName { get; }
    AssemblyNameInfo DeclaringAssemblyName { get; }
    IMetadataClassType Base { get; }
    IMetadataTypeInfo DeclaringType { get; }
    IMetadataClassType[] Interfaces { get; }
    IMetadataGenericArgument[] GenericParameters { get; }
    bool IsAbstract { get; }
    bool IsSealed { get; }
    bool IsImported { get; }
    ClassLayoutType Layout { get; }
    PInvokeInfo.CharSetSpec InteropStringFormat { get; }
    bool IsClass { get; }
    bool IsInterface { get; }
    bool IsSerializable { get; }
    bool IsWindowsRuntime { get; }
    /// <summary>
    /// IsPublic and IsNotPublic concern top-level types. A nested type's visibility shows in the
    /// IsNested… tests instead, following the visibility bits of ECMA-335 TypeAttributes.
    /// </summary>
    bool IsPublic { get; }
    bool IsNotPublic { get; }
    bool IsNested { get; }
    bool IsNestedPublic { get; }
    bool IsNestedPrivate { get; }
    bool IsNestedFamily { get; }
    bool IsNestedAssembly { get; }
    bool IsNestedFamilyAndAssembly { get; }
    bool IsNestedFamilyOrAssembly { get; }
    /// <summary>
    /// These come from the type's ClassLayout row, as IMetadataAccess.GetClassLayout reads it.
    /// </summary>
    int PackingSize { get; }
    int ClassSize { get; }
    bool IsSpecialName { get; }
    IEnumerable<MemberInfo> GetMemberInfos();
    bool HasSecurity { get; }
    IMetadataSecurityRow[] Security { get; }
    /// <summary>
    /// The permission type names of Security alone, without its decoded attributes.
    /// </summary>
    string[] SecurityAttributesTypeName { get; }
    IMetadataMethod[] GetMethods();
    bool HasExtensionMethods();
    IMetadataField[] GetFields();
    IMetadataProperty[] GetProperties();
    IMetadataEvent[] GetEvents();
    IMetadataTypeInfo[] GetNestedTypes();
  }
}
