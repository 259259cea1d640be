/*
 * Reading goes by metadata tokens. Calls without an owner cover a whole table, and calls that take
 * an owner cover the rows it owns. The Get…Properties, blob and name calls turn a token into that
 * row's columns. Reading runs from owners down, such as GetTypeDefs, then GetMethods of a type,
 * then GetParameters of a method. IMetadataProvider hands instances out and takes them back
 * through DisposeMetadataAccess.
 */
using System;
using JetBrains.Metadata.Access.ILReader.StreamsAccess;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;

namespace JetBrains.Metadata.Access
{
  /// <summary>
  /// Row-level reading of the metadata tables and heaps of one assembly image.
  /// </summary>
  public interface IMetadataAccess
  {
    IMetadataProvider MetadataProvider { get; }
    IMetadataAssemblyInfo GetAssemblyInfo();
    /// <summary>
    /// The module version GUID held in the image's Module row.
    /// </summary>
    Guid Mvid { get; }
    TargetPlatform TargetPlatform { get; }
    MetadataTokenRange GetModuleRefs();
    MetadataTokenRange GetTypeDefs();
    TypeDefProperties GetTypeDefProperties(MetadataToken typeDef);
    TypeRefProperties GetTypeRefProperties(MetadataToken typeRef);
    IBlob GetTypeSpecBlob(MetadataToken typeSpec);
    IBlob GetStandaloneSignatureBlob(MetadataToken standaloneSig);
    MethodSpecProperties GetMethodSpecProperties(MetadataToken methodSpec);
    /// <summary>
    /// Every MethodSpec that instantiates the given MethodDef or MemberRef, returned as an array
    /// rather than a token range.
    /// </summary>
    MetadataToken[] FindMethodSpecs(MetadataToken methodDefOrRef);
    /// <summary>
    /// The owner is a TypeDef or a MethodDef token, the two kinds of the TypeOrMethodDef coded
    /// index.
    /// </summary>
    MetadataTokenRange GetGenericParameters(MetadataToken ownerToken);
    GenericParamProperties GetGenericParamProperties(MetadataToken gpToken);
    MetadataToken[] GetInterfaceImplementations(MetadataToken typeToken);
    string GetMemberName(MetadataToken memberToken);
    MetadataTokenRange GetFields(MetadataToken typeToken);
    FieldProperties GetFieldProperties(MetadataToken fieldToken);
    MetadataTokenRange GetMethods(MetadataToken typeToken);
    MethodProperties GetMethodProperties(MetadataToken methodToken);
    MetadataTokenRange GetParameters(MetadataToken methodToken);
    MetadataToken GetParameterByIndex(MetadataToken methodToken, uint paramIndex);
    ParamProperties GetParameterProperties(MetadataToken paramToken);
    MetadataTokenRange GetProperties(MetadataToken typeToken);
    PropertyProperties GetPropertyProperties(MetadataToken propertyToken);
    MetadataTokenRange GetEvents(MetadataToken typeToken);
    EventProperties GetEventProperties(MetadataToken eventToken);
    MetadataToken GetEnclosingType(MetadataToken typeToken);
    MetadataTokenRange GetCustomAttributes(MetadataToken parentToken);
    CustomAttributeProperties GetCustomAttributeProperties(MetadataToken customAttributeToken);
    MetadataTypeReference GetCustomAttributeTypeName(MetadataToken customAttributeToken);
    string GetModuleRefProperties(MetadataToken token);
    MemberReferenceProperties GetMemberReferenceProperties(MetadataToken memberReferenceToken);
    ManifestResourceProperties GetManifestResourceProperties(MetadataToken manifestResourceToken);
    MethodImplementationProperties[] GetMethodImplementationProperties(MetadataToken typeToken);
    PInvokeProperties GetPInvokeProperties(MetadataToken methodToken);
    /// <summary>
    /// The FieldMarshal blob of a field or parameter, the owners that the HasFieldMarshal coded
    /// index allows.
    /// </summary>
    IBlob GetMarshalSpec(MetadataToken token);
    MetadataTokenRange GetTypeRefs();
    ClassLayout GetClassLayout(MetadataToken typeToken);
    /// <summary>
    /// Takes a user string token, the kind an ldstr operand carries (OperandType.String).
    /// </summary>
    string GetUserstring(MetadataToken pointer);
    MetadataTokenRange GetDeclSecurity(MetadataToken owner);
    DeclSecurityProperties GetDeclSecurityProperties(MetadataToken token);
    string[] GetDeclSecurityTypeNames(MetadataToken token);
    /// <summary>
    /// Looks up a TypeRef by its resolution scope (module, module ref, assembly ref or enclosing
    /// type ref) together with its name.
    /// </summary>
    MetadataToken FindTypeRef(MetadataToken resolutionScope, string qualifiedName);
    MetadataTokenRange GetTypeSpecs();
    MetadataTokenRange GetMethodSpecs();
    MetadataTokenRange GetStandaloneSigs();
    MetadataTokenRange GetMethods();
    MetadataTokenRange GetManifestResources();
    MetadataToken[] FindMemberRefs(MetadataToken typeToken);
    OneToSetMap<MetadataToken, MetadataToken> NestedTypeMap { get; }
    ReadOnlyDictionary<string, MetadataToken> TypeName2TokenMapping { get; }
    ReadOnlyList<uint> GetMethodRvaMap();
    /// <summary>
    /// Takes a ManifestResource row's offset, which ECMA-335 counts from the start of the CLI
    /// resources, and gives a long offset for reading the embedded bytes.
    /// </summary>
    long GetEmbeddedResourceOffset(long resourceOffset);
  }
}
