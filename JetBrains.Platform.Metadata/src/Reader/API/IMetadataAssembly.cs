using System.Collections.Generic;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// One assembly (or module) read by a <see cref="MetadataLoader"/>: its types by token or name,
  /// its references, and the assembly-level custom attributes.
  /// </summary>
  public interface IMetadataAssembly : IMetadataEntity, ITypeInfoByNameProvider
  {
    IMetadataAccess MetadataAccess { get; }
    /// <summary>Members meant for the reader itself: token decoding and the loader.</summary>
    IMetadataAssemblyInternals Internals { get; }

    AssemblyNameInfo AssemblyName { get; }
    /// <summary>The file the assembly was read from; null for an image in memory.</summary>
    FileSystemPath Location { get; }
    /// <summary>The names of the assemblies this one references (the references with their tokens are in <see cref="IMetadataAssemblyInternals.ReferencedAssemblies"/>).</summary>
    IEnumerable<AssemblyNameInfo> ReferencedAssembliesNames { get; }

    /// <summary>A TypeDef, or the type a TypeRef points to; an unresolved placeholder when it cannot be found.</summary>
    IMetadataTypeInfo GetTypeInfoFromToken(MetadataToken token);
    /// <summary>
    /// The type of this assembly with that name ("Ns.Outer+Inner"), following type forwarders, and
    /// then, unless told not to, of the referenced assemblies (so the loader finds the core library's
    /// well-known types through the first assembly it registers); an unresolved placeholder when there is none.
    /// </summary>
    IMetadataTypeInfo GetTypeInfoFromQualifiedName(string qualifiedName, bool searchReferencedAssemblies = true);
    /// <summary>Parses a type name as custom attribute blobs write it (II.23.3), assembly-qualified or not.</summary>
    IMetadataType GetTypeFromQualifiedName(string qualifiedName, bool searchInReferencedAssemblies);

    /// <summary>The types defined in this module, the module type excepted.</summary>
    IMetadataTypeInfo[] GetTypes();
    /// <summary>Types of the other modules of this assembly that it exports.</summary>
    IEnumerable<IMetadataTypeInfo> GetExportedTypes();
    IEnumerable<IMetadataForwardedTypeInfo> GetForwardedTypes();
    IMetadataManifestResource[] GetManifestResources();

    IMethodBodyReader CreateMethodBodyReader();
    IMethodBodyUsagesFinder CreateUsagesFinder();
  }

  /// <summary>
  /// The decoding side of an assembly, used by the entities it creates.
  /// </summary>
  public interface IMetadataAssemblyInternals
  {
    MetadataLoader Loader { get; }
    IEntityPresentations EntityPresentations { get; }
    IEnumerable<AssemblyReference> ReferencedAssemblies { get; }

    /// <summary>The assembly the reference resolves to through the loader, or null.</summary>
    IMetadataAssembly GetReferencedAssembly(AssemblyReference reference);
    /// <summary>Forgets the assemblies resolved for references, so a later call asks the loader again.</summary>
    void ResetReferencedAssembliesCache();

    IMetadataType GetTypeFromToken(MetadataToken token, TypeDecodeContext context = null);
    MethodSpecification GetMethodFromToken(MetadataToken token, TypeDecodeContext context = null);
    FieldSpecification GetFieldFromToken(MetadataToken token, TypeDecodeContext context = null);
    IMetadataType DecodeType(IBinaryReader reader, TypeDecodeContext context);
  }
}
