/*
 * Finds the tokens inside one assembly's metadata that stand for a given type, field or method,
 * whether that entity is defined there or referenced from another assembly. GetTokenFromTypeInfo
 * yields a TypeDef for a local type. For any other type it yields a TypeRef, reached through the
 * matching AssemblyRef or through the declaring type's TypeRef. TypeSpecs that instantiate that
 * token are then added. Field and method lookups start from these type tokens and collect either
 * the member's own token for definitions or the matching MemberRefs for references. Assemblies are
 * compared by Mvid.
 */
namespace JetBrains.Metadata.Reader.Impl
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using JetBrains.Annotations;
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Metadata.Utils;
  using JetBrains.Util;

  public class EntityPresentations : IEntityPresentations
  {
    private readonly IMetadataAssembly myAssembly;

    public EntityPresentations(IMetadataAssembly assembly)
    {
      myAssembly = assembly;
    }

    public MetadataToken[] GetFieldPresentations(IMetadataField field)
    {
      if (field == null)
        throw new ArgumentNullException("field");
      // For a TypeDef the field's own token is taken; for any other type token, the MemberRefs
      // whose parent it is are filtered instead.
      var types = GetTypePresentations(field.DeclaringType);
      var result = new List<MetadataToken>();
      foreach (var type in types)
      {
        if (type.IsTypeDef)
        {
          result.Add(field.Token);
        }
        else
        {
          foreach (var memberRef in myAssembly.MetadataAccess.FindMemberRefs(type))
          {
            var memberRefProperties = myAssembly.MetadataAccess.GetMemberReferenceProperties(memberRef);
            // A first signature byte of 0x6 marks the entries this code treats as field
            // references, and the method search excludes that same value; the names must match as
            // well.
            if (memberRefProperties.SignatureBlob.ReadByte(0) != 0x6 || memberRefProperties.Name != field.Name)
              continue;

            result.Add(memberRef);
          }
        }
      }

      return result.ToArray();
    }

    public MetadataToken[] GetTypePresentations(IMetadataTypeInfo typeInfo)
    {
      var typeToken = GetTokenFromTypeInfo(typeInfo);
      // A type that this assembly neither defines nor references yields an empty array.
      if (typeToken.IsNil)
      {
        return EmptyArray<MetadataToken>.Instance;
      }

      // The plain type token comes first, followed by each TypeSpec that instantiates it.
      return new[] {typeToken}.Concat(FindTypeSpec(typeToken)).ToArray();
    }

    public MetadataToken GetTokenFromTypeInfo(IMetadataTypeInfo typeInfo)
    {
      if (typeInfo == null)
        throw new ArgumentNullException("typeInfo");

      // An equal Mvid means the type belongs to this assembly, so its TypeDef is looked up by
      // qualified name.
      if (typeInfo.Assembly.MetadataAccess.Mvid == myAssembly.MetadataAccess.Mvid)
        return myAssembly.GetTypeInfoFromQualifiedName(typeInfo.FullyQualifiedName, false).Token;

      // A nested type is referenced through its declaring type's token using its simple name; if
      // the declaring token is missing, the result is a typed nil TypeRef.
      if (typeInfo.DeclaringType != null)
      {
        var declaringToken = GetTokenFromTypeInfo(typeInfo.DeclaringType);
        if (declaringToken.IsNil)
          return MetadataToken.MakeTypedNil(MetadataTableId.TypeRef);
        return myAssembly.MetadataAccess.FindTypeRef(declaringToken, typeInfo.Name);
      }
      var assemblyRefToken = FindAssemblyRef(typeInfo.Assembly);
      if (assemblyRefToken.IsNil)
        return MetadataToken.MakeTypedNil(MetadataTableId.TypeRef);
      return myAssembly.MetadataAccess.FindTypeRef(assemblyRefToken, typeInfo.FullyQualifiedName);
    }

    public MetadataToken[] GetMethodPresentations(IMetadataMethod method)
    {
      if (method == null)
        throw new ArgumentNullException("method");

      var types = GetTypePresentations(method.DeclaringType);
      var result = new List<MetadataToken>();
      foreach (var type in types)
      {
        // Definitions also collect the MethodSpecs that instantiate the method.
        if (type.IsTypeDef)
        {
          result.Add(method.Token);
          result.AddRange(myAssembly.MetadataAccess.FindMethodSpecs(method.Token));
        }
        else
        {
          foreach (var memberRef in myAssembly.MetadataAccess.FindMemberRefs(type))
          {
            var memberRefProperties = myAssembly.MetadataAccess.GetMemberReferenceProperties(memberRef);
            if (memberRefProperties.Name != method.Name || memberRefProperties.SignatureBlob.ReadByte(0) == 0x6)
              continue;

            MethodSignature methodSignature;
            try
            {
              // The MemberRef signature is decoded with the declaring type's generic parameters in
              // scope and must equal the method's own signature, which separates overloads that
              // share a name.
              methodSignature = MethodSignatureBlobDecoder.DecodeBlob<IMetadataType, MethodSignature>(
                memberRefProperties.SignatureBlob.CreateReader(0),
                new MetadataMethodSignatureBuilder(myAssembly, method.DeclaringType.GenericParameters));
              if (!methodSignature.Equals(method.Signature))
              {
                continue;
              }
            }
            catch
            {
              // user can load invalid dlls without signatures, so suppress errors
              continue;
            }

            result.Add(memberRef);
            result.AddRange(myAssembly.MetadataAccess.FindMethodSpecs(memberRef));
          }
        }
      }

      return result.ToArray();
    }

    /// <summary>
    /// Scans every TypeSpec of the assembly lazily, again each time the result is enumerated.
    /// </summary>
    private IEnumerable<MetadataToken> FindTypeSpec(MetadataToken typeToken)
    {
      foreach (var token in myAssembly.MetadataAccess.GetTypeSpecs())
      {
        if (!MetadataHelpers.TypeSpecIsInstantiationOf(myAssembly, token, typeToken))
          continue;
        yield return token;
      }
    }

    /// <summary>
    /// Unresolved references are skipped, and the first AssemblyRef whose assembly has the same
    /// Mvid wins; otherwise a typed nil AssemblyRef is returned.
    /// </summary>
    private MetadataToken FindAssemblyRef(IMetadataAssembly assembly)
    {
      foreach (var assemblyRef in myAssembly.Internals.ReferencedAssemblies)
      {
        var asm = myAssembly.Internals.GetReferencedAssembly(assemblyRef);
        if (asm != null && asm.MetadataAccess.Mvid == assembly.MetadataAccess.Mvid)
        {
          return assemblyRef.AssemblyReferenceToken;
        }
      }
      return MetadataToken.MakeTypedNil(MetadataTableId.AssemblyRef);
    }
  }
}
