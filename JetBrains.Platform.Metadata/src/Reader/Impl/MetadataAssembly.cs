/*
 * Reads one assembly's metadata through an IMetadataAccess and turns its tokens into type, method,
 * field and resource objects. Type infos are cached per token, so repeated lookups return one
 * object. TypeRefs, TypeSpecs and exported types are followed through resolution scopes into
 * referenced assemblies or sibling modules. A referenced assembly is loaded only when the
 * predicate accepts its name, and the outcome, null included, is cached per AssemblyRef token
 * until reset. Members are found by scanning the declaring type's members, either by token or by
 * name and decoded signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// One assembly read through a <see cref="MetadataLoader"/>. Type infos are made once per
  /// TypeDef token and shared, so entities compare by reference. References to other assemblies are
  /// resolved through the loader, and only for names the predicate accepts.
  /// </summary>
  public class MetadataAssembly : MetadataEntity, IMetadataAssembly, IMetadataAssemblyInternals, ITypeInfoByNameProvider
  {
    /// <summary>
    /// Null for an assembly with no file; modules beside it and embedded resources then cannot be
    /// reached.
    /// </summary>
    private readonly FileSystemPath myLocation;
    private readonly IMetadataAccess myMetadataAccess;
    private readonly MetadataLoader myLoader;
    /// <summary>
    /// Checked before every load from here, and passed on to the loader so assemblies loaded
    /// further along use the same filter.
    /// </summary>
    private readonly Func<AssemblyNameInfo, bool> myPredicate;

    /// <summary>
    /// Keyed by any type token (TypeDef, TypeRef or TypeSpec), not only definitions; every access
    /// locks the dictionary itself.
    /// </summary>
    private readonly Dictionary<MetadataToken, IMetadataTypeInfo> myTypeInfos = new Dictionary<MetadataToken, IMetadataTypeInfo>();
    /// <summary>
    /// Null values are stored too, so a refused or unloadable reference is not retried until
    /// ResetReferencedAssembliesCache.
    /// </summary>
    private readonly Dictionary<MetadataToken, IMetadataAssembly> myReferencedAssemblies = new Dictionary<MetadataToken, IMetadataAssembly>();
    private IEntityPresentations myEntityPresentations;

    public MetadataAssembly(MetadataToken moduleToken, [CanBeNull] FileSystemPath location, [NotNull] IMetadataAccess metadataAccess,
                            [NotNull] MetadataLoader loader, [NotNull] Func<AssemblyNameInfo, bool> predicate)
      : base(moduleToken, null)
    {
      // The base constructor was given null, so the inherited myAssembly is pointed at this
      // instance here.
      myAssembly = this;
      myLocation = location;
      myMetadataAccess = metadataAccess;
      myLoader = loader;
      myPredicate = predicate;
    }

    public IMetadataAccess MetadataAccess
    {
      get { return myMetadataAccess; }
    }

    public IMetadataAssemblyInternals Internals
    {
      get { return this; }
    }

    public MetadataLoader Loader
    {
      get { return myLoader; }
    }

    public AssemblyNameInfo AssemblyName
    {
      // Read from the metadata on every call; nothing is cached.
      get { return myMetadataAccess.GetAssemblyInfo().GetAssemblyName(); }
    }

    public FileSystemPath Location
    {
      get { return myLocation; }
    }

    public IEntityPresentations EntityPresentations
    {
      // Created on first use.
      get { return myEntityPresentations ?? (myEntityPresentations = new EntityPresentations(this)); }
    }

    public IEnumerable<AssemblyNameInfo> ReferencedAssembliesNames
    {
      get { return ReferencedAssemblies.Select(reference => reference.AssemblyName); }
    }

    public IEnumerable<AssemblyReference> ReferencedAssemblies
    {
      get { return myMetadataAccess.GetAssemblyInfo().GetReferencedAssembliesNames().Values; }
    }

    #region Referenced assemblies

    public IMetadataAssembly GetReferencedAssembly(AssemblyReference reference)
    {
      // The lock is held across loading, so each token is loaded once; a load that re-enters on
      // the same thread takes the lock again, as Monitor locks are reentrant.
      lock (myReferencedAssemblies)
      {
        IMetadataAssembly assembly;
        if (!myReferencedAssemblies.TryGetValue(reference.AssemblyReferenceToken, out assembly))
        {
          // A reference the predicate refuses is not loaded; its types stay unresolved.
          assembly = myPredicate(reference.AssemblyName) ? myLoader.TryLoad(reference.AssemblyName, myPredicate) : null;
          myReferencedAssemblies[reference.AssemblyReferenceToken] = assembly;
        }
        return assembly;
      }
    }

    public void ResetReferencedAssembliesCache()
    {
      // Drops refused entries as well as loaded ones, so the next lookup asks the predicate and
      // the loader again.
      lock (myReferencedAssemblies)
        myReferencedAssemblies.Clear();
    }

    [CanBeNull]
    private IMetadataAssembly GetReferencedAssembly(MetadataToken assemblyRefToken)
    {
      AssemblyReference reference;
      // An AssemblyRef token missing from the table gives null, just as a refused or unloadable
      // reference does.
      if (!myMetadataAccess.GetAssemblyInfo().GetReferencedAssembliesNames().TryGetValue(assemblyRefToken, out reference))
        return null;
      return GetReferencedAssembly(reference);
    }

    #endregion

    #region Types

    public IMetadataTypeInfo GetTypeInfoFromToken(MetadataToken token)
    {
      // The lock is released while the info is built, because resolution can call back into this
      // method for an enclosing type or into other assemblies.
      lock (myTypeInfos)
      {
        IMetadataTypeInfo typeInfo;
        if (myTypeInfos.TryGetValue(token, out typeInfo))
          return typeInfo;
      }

      IMetadataTypeInfo result;
      switch (token.TableId)
      {
        case MetadataTableId.TypeDef:
          result = new MetadataTypeInfo(token, this);
          break;
        case MetadataTableId.TypeRef:
          result = ResolveTypeRef(token);
          break;
        case MetadataTableId.TypeSpec:
          // A type specification stands for the type it instantiates.
          var classType = GetTypeFromToken(token) as IMetadataClassType;
          // A TypeSpec that does not decode to a class type gets an unresolved info named by its
          // token.
          result = classType != null ? classType.Type : new UnresolvedTypeInfo(token.ToString());
          break;
        default:
          throw new ArgumentException(string.Format("Token {0} is no type token in {1}", token, myLocation));
      }

      // Two threads may build the same token at once; this second check keeps whichever result was
      // stored first, so all callers share one object.
      lock (myTypeInfos)
      {
        IMetadataTypeInfo typeInfo;
        if (myTypeInfos.TryGetValue(token, out typeInfo))
          return typeInfo;
        myTypeInfos[token] = result;
        return result;
      }
    }

    /// <summary>
    /// The resolution scope says where the referenced type lives: another assembly, the enclosing
    /// type of a nested type, or this module.
    /// </summary>
    private IMetadataTypeInfo ResolveTypeRef(MetadataToken typeRef)
    {
      TypeRefProperties properties = myMetadataAccess.GetTypeRefProperties(typeRef);
      MetadataToken scope = properties.ResolutionScope;
      switch (scope.TableId)
      {
        case MetadataTableId.AssemblyRef:
          IMetadataAssembly referencedAssembly = GetReferencedAssembly(scope);
          // A referenced assembly that is refused or fails to load yields an unresolved info under
          // the TypeRef's full name.
          return referencedAssembly != null
                   ? referencedAssembly.GetTypeInfoFromQualifiedName(properties.FullName, false)
                   : new UnresolvedTypeInfo(properties.FullName);

        case MetadataTableId.TypeRef:
          IMetadataTypeInfo enclosingType = GetTypeInfoFromToken(scope);
          // Nested types are named with a plus sign: enclosing Outer with TypeName Inner is looked
          // up as Outer+Inner in the enclosing type's assembly.
          string nestedName = enclosingType.FullyQualifiedName + "+" + properties.TypeName;
          return enclosingType.Assembly != null
                   ? enclosingType.Assembly.GetTypeInfoFromQualifiedName(nestedName, false)
                   : new UnresolvedTypeInfo(nestedName);

        default:
          // This module (or another module of this assembly).
          return GetTypeInfoFromQualifiedName(properties.FullName, false);
      }
    }

    public IMetadataTypeInfo GetTypeInfoFromQualifiedName(string qualifiedName, bool searchReferencedAssemblies = true)
    {
      return GetTypeInfoFromQualifiedName(qualifiedName, null, searchReferencedAssemblies);
    }

    private IMetadataTypeInfo GetOwnTypeInfo(string qualifiedName)
    {
      MetadataToken token;
      // Types defined in this module are found first, through the name-to-token map.
      if (myMetadataAccess.TypeName2TokenMapping.TryGetValue(qualifiedName, out token))
        return GetTypeInfoFromToken(token);

      // A type forwarded to another assembly, or exported from another module of this one.
      foreach (ExportedTypeProperty exportedType in myMetadataAccess.GetAssemblyInfo().GetExportedTypes())
      {
        // Every ExportedType row with this name is tried in order; a row whose target assembly or
        // module cannot be loaded falls through to the next, and then to an unresolved info.
        if (exportedType.ClrName != qualifiedName)
          continue;
        MetadataToken implementation = exportedType.Implementation;
        if (implementation.TableId == MetadataTableId.AssemblyRef)
        {
          IMetadataAssembly target = GetReferencedAssembly(implementation);
          if (target != null)
            return target.GetTypeInfoFromQualifiedName(qualifiedName, false);
        }
        else if (implementation.TableId == MetadataTableId.File)
        {
          IMetadataAssembly module = GetModule(implementation);
          if (module != null)
            return module.GetTypeInfoFromQualifiedName(qualifiedName, false);
        }
      }

      return new UnresolvedTypeInfo(qualifiedName);
    }

    public IMetadataTypeInfo GetTypeInfoFromQualifiedName(string name, string assemblyFullName, bool searchReferencedAssemblies)
    {
      // A null or empty assembly name means any assembly. A name differing from this one in name
      // or version sends the lookup to that assembly, behind the same predicate.
      AssemblyNameInfo assemblyName = string.IsNullOrEmpty(assemblyFullName) ? null : AssemblyNameExtensions.ParseAssemblyName(assemblyFullName);
      if (assemblyName != null && !assemblyName.CompareNameAndVersion(AssemblyName))
      {
        IMetadataAssembly assembly = myPredicate(assemblyName) ? myLoader.TryLoad(assemblyName, myPredicate) : null;
        return assembly != null ? assembly.GetTypeInfoFromQualifiedName(name, false) : new UnresolvedTypeInfo(name, assemblyName);
      }

      IMetadataTypeInfo typeInfo = GetOwnTypeInfo(name);
      // An explicit assembly name matching this one, or a caller that turns the search off, ends
      // the lookup here even when the type is unresolved.
      if (typeInfo.IsResolved || assemblyName != null || !searchReferencedAssemblies)
        return typeInfo;

      // A name without an assembly may also be a type of a referenced assembly, such as the core
      // library's.
      foreach (AssemblyReference reference in ReferencedAssemblies)
      {
        IMetadataAssembly referencedAssembly = GetReferencedAssembly(reference);
        if (referencedAssembly == null)
          continue;
        // Passing false stops referenced assemblies from searching their own references, so the
        // search goes only one level deep; the first resolved match wins.
        IMetadataTypeInfo referencedType = referencedAssembly.GetTypeInfoFromQualifiedName(name, false);
        if (referencedType.IsResolved)
          return referencedType;
      }
      // Nothing matched, so this assembly's own unresolved info is returned.
      return typeInfo;
    }

    public IMetadataType GetTypeFromQualifiedName(string qualifiedName, bool searchInReferencedAssemblies)
    {
      return new MetadataSpecificTypeNameParser(qualifiedName, this, searchInReferencedAssemblies).Parse();
    }

    public IMetadataType GetTypeFromToken(MetadataToken token, TypeDecodeContext context = null)
    {
      // A TypeSpec is decoded from its signature blob; TypeDef and TypeRef tokens go through the
      // per-token cache and are wrapped as class types.
      if (token.TableId == MetadataTableId.TypeSpec)
        return DecodeType(myMetadataAccess.GetTypeSpecBlob(token).CreateReader(0), context);
      return MetadataTypeFactory.CreateClassType(GetTypeInfoFromToken(token));
    }

    public IMetadataType DecodeType(IBinaryReader reader, TypeDecodeContext context)
    {
      return TypeBlobDecoder.DecodeType(reader, new MetadataTypeBuilder(this, context));
    }

    public IMetadataTypeInfo[] GetTypes()
    {
      var result = new List<IMetadataTypeInfo>();
      foreach (MetadataToken token in myMetadataAccess.GetTypeDefs())
      {
        IMetadataTypeInfo typeInfo = GetTypeInfoFromToken(token);
        // The first row is the module's own pseudo-type (ECMA-335 II.10.8), not a declared type.
        if (typeInfo.FullyQualifiedName != "<Module>")
          result.Add(typeInfo);
      }
      return result.ToArray();
    }

    public IEnumerable<IMetadataTypeInfo> GetExportedTypes()
    {
      foreach (ExportedTypeProperty exportedType in myMetadataAccess.GetAssemblyInfo().GetExportedTypes())
      {
        // Only types exported from other modules of this assembly are listed here; AssemblyRef
        // rows are forwarders, which GetForwardedTypes reports.
        if (exportedType.Implementation.TableId != MetadataTableId.File)
          continue;
        IMetadataAssembly module = GetModule(exportedType.Implementation);
        yield return module != null
                       ? module.GetTypeInfoFromQualifiedName(exportedType.ClrName, false)
                       : new UnresolvedTypeInfo(exportedType.ClrName);
      }
    }

    public IEnumerable<IMetadataForwardedTypeInfo> GetForwardedTypes()
    {
      Dictionary<MetadataToken, AssemblyReference> references = myMetadataAccess.GetAssemblyInfo().GetReferencedAssembliesNames();
      foreach (ExportedTypeProperty exportedType in myMetadataAccess.GetAssemblyInfo().GetExportedTypes())
      {
        AssemblyReference reference;
        // Rows whose AssemblyRef token has no entry in the reference table are skipped.
        if (exportedType.Implementation.TableId == MetadataTableId.AssemblyRef &&
            references.TryGetValue(exportedType.Implementation, out reference))
          yield return new MetadataForwardedTypeInfo(exportedType.ClrName, reference.AssemblyName);
      }
    }

    /// <summary>
    /// Another module of this assembly, named by a File row and lying beside this one.
    /// </summary>
    [CanBeNull]
    private IMetadataAssembly GetModule(MetadataToken fileToken)
    {
      if (myLocation == null)
        return null;
      // When no File row has this token, the entry FirstOrDefault returns has a null Name and the
      // next check returns null.
      FileReference file = myMetadataAccess.GetAssemblyInfo().GetReferencedFiles().FirstOrDefault(reference => reference.Token == fileToken);
      if (file.Name == null)
        return null;
      // Sibling modules are looked for in this assembly's directory under the File row's name.
      return myLoader.LoadAssemblyModule(myLocation.Directory.Combine(file.Name), null, fileToken, myPredicate);
    }

    #endregion

    #region Members

    public MethodSpecification GetMethodFromToken(MetadataToken token, TypeDecodeContext context = null)
    {
      switch (token.TableId)
      {
        case MetadataTableId.MethodDef:
          IMetadataMethod method = GetMethodDef(token);
          return method != null ? new MethodSpecification(method) : MethodSpecification.Null;

        case MetadataTableId.MemberRef:
          return ResolveMethodRef(token, context);

        case MetadataTableId.MethodSpec:
          // A MethodSpec is followed to the MethodDef or MemberRef it instantiates, with the same
          // context.
          return GetMethodFromToken(myMetadataAccess.GetMethodSpecProperties(token).MethodDefOrRef, context);

        default:
          // Any other table gives Null rather than throwing.
          return MethodSpecification.Null;
      }
    }

    public FieldSpecification GetFieldFromToken(MetadataToken token, TypeDecodeContext context = null)
    {
      if (token.TableId == MetadataTableId.FieldDef)
      {
        IMetadataTypeInfo declaringType = GetTypeInfoFromToken(myMetadataAccess.GetFieldProperties(token).DeclaringTypeToken);
        // The declaring type's fields are scanned for the one with this exact token.
        IMetadataField field = declaringType.GetFields().FirstOrDefault(candidate => candidate.Token == token);
        return field != null ? new FieldSpecification(field) : FieldSpecification.Null;
      }

      if (token.TableId == MetadataTableId.MemberRef)
      {
        MemberReferenceProperties properties = myMetadataAccess.GetMemberReferenceProperties(token);
        var ownerType = GetTypeFromToken(properties.OwnerToken, context) as IMetadataClassType;
        if (ownerType == null)
          return FieldSpecification.Null;
        // A field reference is matched by name alone; its signature blob is not consulted.
        IMetadataField field = ownerType.Type.GetFields().FirstOrDefault(candidate => candidate.Name == properties.Name);
        // The owner type is kept with the field, so an instantiated generic owner travels with it.
        return field != null ? new FieldSpecification(field, ownerType) : FieldSpecification.Null;
      }

      return FieldSpecification.Null;
    }

    [CanBeNull]
    private IMetadataMethod GetMethodDef(MetadataToken token)
    {
      IMetadataTypeInfo declaringType = GetTypeInfoFromToken(myMetadataAccess.GetMethodProperties(token).DeclaringTypeToken);
      return declaringType.GetMethods().FirstOrDefault(candidate => candidate.Token == token);
    }

    /// <summary>
    /// A method reference names its owner, the method name and the signature; overloads are told
    /// apart by the signature, decoded against the owner's generic parameters.
    /// </summary>
    private MethodSpecification ResolveMethodRef(MetadataToken memberRef, TypeDecodeContext context)
    {
      MemberReferenceProperties properties = myMetadataAccess.GetMemberReferenceProperties(memberRef);
      MetadataToken owner = properties.OwnerToken;

      if (owner.TableId == MetadataTableId.MethodDef)
      {
        // A call site of a vararg method defined in this module.
        IMetadataMethod method = GetMethodDef(owner);
        if (method == null)
          return MethodSpecification.Null;
        // The call-site signature carries the extra vararg argument types, which are attached to
        // the defined method.
        MethodSignature callSignature = DecodeMethodSignature(properties, method.DeclaringType);
        return new MethodSpecification(method, callSignature.VarargParameterTypes);
      }

      if (owner.TableId == MetadataTableId.ModuleRef)
        return MethodSpecification.Null;

      var ownerType = GetTypeFromToken(owner, context) as IMetadataClassType;
      // An unresolved owner has no methods to match, so Null is returned at once.
      if (ownerType == null || !ownerType.Type.IsResolved)
        return MethodSpecification.Null;

      // The signature is decoded against the owner's generic parameters, so type parameter
      // references in it map to the owner's parameters.
      MethodSignature signature = DecodeMethodSignature(properties, ownerType.Type);
      foreach (IMetadataMethod candidate in ownerType.Type.GetMethods())
      {
        // The first method in GetMethods order whose name matches and which can be called with
        // this signature wins.
        if (candidate.Name == properties.Name && candidate.Signature.CanBeCalledBy(signature))
          return new MethodSpecification(candidate, ownerType, signature.VarargParameterTypes);
      }
      return MethodSpecification.Null;
    }

    private MethodSignature DecodeMethodSignature(MemberReferenceProperties properties, IMetadataTypeInfo ownerTypeInfo)
    {
      // The blob is read from its start.
      return MethodSignatureBlobDecoder.DecodeBlob<IMetadataType, MethodSignature>(
        properties.SignatureBlob.CreateReader(0),
        new MetadataMethodSignatureBuilder(this, ownerTypeInfo.GenericParameters));
    }

    #endregion

    #region Manifest resources

    public IMetadataManifestResource[] GetManifestResources()
    {
      var result = new List<IMetadataManifestResource>();
      foreach (MetadataToken token in myMetadataAccess.GetManifestResources())
        result.Add(new MetadataManifestResource(this, myMetadataAccess.GetManifestResourceProperties(token)));
      return result.ToArray();
    }

    /// <summary>
    /// A resource lies in this file (no implementation), in a file beside it, or in a referenced
    /// assembly under the same name.
    /// </summary>
    [CanBeNull]
    private IManifestResourceDisposition GetDisposition(ManifestResourceProperties properties)
    {
      MetadataToken implementation = properties.Implementation;
      if (implementation.IsNil)
      {
        // A negative offset, or an assembly with no location, gives no disposition.
        long offset = myMetadataAccess.GetEmbeddedResourceOffset(properties.Offset);
        return myLocation != null && offset >= 0 ? new EmbeddedManifestResourceDisposition(properties.Name, myLocation, offset) : null;
      }
      if (implementation.TableId == MetadataTableId.File)
      {
        FileReference file = myMetadataAccess.GetAssemblyInfo().GetReferencedFiles().FirstOrDefault(reference => reference.Token == implementation);
        // A resource in a sibling file is opened from this assembly's directory under the File
        // row's name.
        return myLocation != null && file.Name != null ? new FileManifestResourceDisposition(properties.Name, myLocation.Directory.Combine(file.Name)) : null;
      }
      // Any other implementation is taken as an assembly reference. The resource is looked up
      // there by name and its disposition is resolved by that assembly in turn.
      IMetadataAssembly assembly = GetReferencedAssembly(implementation);
      if (assembly == null)
        return null;
      IMetadataManifestResource resource = assembly.GetManifestResources().FirstOrDefault(candidate => candidate.Name == properties.Name);
      return resource != null ? resource.GetDisposition() : null;
    }

    private sealed class MetadataManifestResource : IMetadataManifestResource
    {
      private readonly MetadataAssembly myAssembly;
      private readonly ManifestResourceProperties myProperties;

      public MetadataManifestResource(MetadataAssembly assembly, ManifestResourceProperties properties)
      {
        myAssembly = assembly;
        myProperties = properties;
      }

      public string Name
      {
        get { return myProperties.Name; }
      }

      public IManifestResourceDisposition GetDisposition()
      {
        // The disposition is worked out again on each call rather than stored.
        return myAssembly.GetDisposition(myProperties);
      }
    }

    #endregion

    public IMethodBodyReader CreateMethodBodyReader()
    {
      // A new reader is made on each call.
      return new ImageBodyReader(this);
    }

    public IMethodBodyUsagesFinder CreateUsagesFinder()
    {
      return new MethodBodyUsagesFinder(this);
    }

    public override string ToString()
    {
      // An assembly with no location is shown as "(memory)".
      return "MetadataAssembly(" + (myLocation != null ? myLocation.FullPath : "(memory)") + ")";
    }

    private sealed class MetadataForwardedTypeInfo : IMetadataForwardedTypeInfo
    {
      private readonly string myFullName;
      private readonly AssemblyNameInfo myAssemblyName;

      public MetadataForwardedTypeInfo(string fullName, AssemblyNameInfo assemblyName)
      {
        myFullName = fullName;
        myAssemblyName = assemblyName;
      }

      public string FullName
      {
        get { return myFullName; }
      }

      public AssemblyNameInfo AssemblyName
      {
        get { return myAssemblyName; }
      }
    }
  }
}
