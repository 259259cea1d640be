/*
 * Maps the CLI primitive element types to their System type names and loads assemblies into one
 * shared set, where metadata can be looked up by those names. Assemblies come in through
 * LoadAssemblyModule, either straight from a file or access, or by name through the resolver in
 * TryLoad. Each path first checks the loaded list by location or by name and returns the existing
 * instance if it finds one. Every new assembly then passes through RegisterAssembly, which resets
 * the other assemblies' reference caches and tries to resolve the well-known primitive types from
 * it. Dispose releases the metadata accesses this loader opened.
 */
namespace JetBrains.Metadata.Reader.API
{
  using System;
  using System.Runtime.InteropServices;
  using System.Collections.Generic;
  using System.Linq;
  using JetBrains.Annotations;
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Reader.Impl;
  using JetBrains.Metadata.Utils;
  using JetBrains.Util;

  public class MetadataLoader : IDisposable
  {
    #region Primitive Type Mapping
    [StructLayout(LayoutKind.Auto)]
    public struct ElementTypeName
    {
      public string NamespaceName;
      public string TypeName;
      public string FullName;
    }

    /// <summary>
    /// Maps a full type name to its element type and is filled once by the static constructor; its
    /// keys also drive the well-known type table of every loader instance.
    /// </summary>
    private static readonly Dictionary<string, ElementType> ElementTypes = new Dictionary<string, ElementType>(20);
    /// <summary>
    /// Indexed by the element type cast to byte, so any byte value is a valid index; slots the
    /// static constructor never sets hold a default struct whose three names are null.
    /// </summary>
    private static readonly ElementTypeName[] ElementTypeNames = new ElementTypeName[256];

    /// <summary>
    /// Each call fills both tables, so registering the same name twice would make Dictionary.Add
    /// throw during type initialization.
    /// </summary>
    static MetadataLoader()
    {
      SetElementTypeMapping(ElementType.Array, "System.Array");
      SetElementTypeMapping(ElementType.Bool, "System.Boolean");
      SetElementTypeMapping(ElementType.Char, "System.Char");
      SetElementTypeMapping(ElementType.I, "System.IntPtr");
      SetElementTypeMapping(ElementType.I1, "System.SByte");
      SetElementTypeMapping(ElementType.I2, "System.Int16");
      SetElementTypeMapping(ElementType.I4, "System.Int32");
      SetElementTypeMapping(ElementType.I8, "System.Int64");
      SetElementTypeMapping(ElementType.Object, "System.Object");
      SetElementTypeMapping(ElementType.R4, "System.Single");
      SetElementTypeMapping(ElementType.R8, "System.Double");
      SetElementTypeMapping(ElementType.String, "System.String");
      SetElementTypeMapping(ElementType.U, "System.UIntPtr");
      SetElementTypeMapping(ElementType.U1, "System.Byte");
      SetElementTypeMapping(ElementType.U2, "System.UInt16");
      SetElementTypeMapping(ElementType.U4, "System.UInt32");
      SetElementTypeMapping(ElementType.U8, "System.UInt64");
      SetElementTypeMapping(ElementType.Void, "System.Void");
      SetElementTypeMapping(ElementType.TypedByRef, "System.TypedReference");
      SetElementTypeMapping(ElementType.Type, "System.Type");
      SetElementTypeMapping(ElementType.Enum, "System.Enum");
      SetElementTypeMapping(ElementType.ValueType, "System.ValueType");
    }

    /// <summary>
    /// Element types not registered in the static constructor, such as ElementType.ByRef, come back
    /// with all three names null.
    /// </summary>
    public static ElementTypeName GetElementTypeMapping(ElementType elementType)
    {
      return ElementTypeNames[((byte) elementType)];
    }

    private static void SetElementTypeMapping(ElementType elementType, string typeName)
    {
      // Splits at the last dot, so "System.IntPtr" gives namespace "System" and type name
      // "IntPtr"; a name without a dot gets an empty namespace and the whole string as its type
      // name.
      var lastDot = typeName.LastIndexOf('.');
      var mapping = new ElementTypeName
      {
        NamespaceName = lastDot < 0 ? string.Empty : typeName.Substring(0, lastDot),
        TypeName = lastDot < 0 ? typeName : typeName.Substring(lastDot + 1),
        FullName = typeName
      };
      ElementTypeNames[(byte) elementType] = mapping;
      ElementTypes.Add(typeName, elementType);
    }
    #endregion

    private readonly IAssemblyResolver myResolver;
    private readonly IMetadataProvider myMetadataProvider;
    /// <summary>
    /// Searched linearly by location and by name; when several entries match, the order in which
    /// they were added decides which one FirstOrDefault returns.
    /// </summary>
    private readonly List<IMetadataAssembly> myLoadedAssemblies = new List<IMetadataAssembly>();
    /// <summary>
    /// Holds the accesses this loader opened itself, from a file or returned by the resolver; an
    /// access passed into LoadAssemblyModule by a caller is not added here.
    /// </summary>
    private readonly List<IMetadataAccess> myMetadataAccessToDispose = new List<IMetadataAccess>();
    /// <summary>
    /// Keyed by every name in ElementTypes and seeded with unresolved placeholders, so a lookup
    /// finds an entry even before any assembly is loaded.
    /// </summary>
    private readonly Dictionary<string, IMetadataTypeInfo> myWellKnownTypesByName = new Dictionary<string, IMetadataTypeInfo>();
    /// <summary>
    /// Becomes true once a single registered assembly resolves every well-known type; after that,
    /// new assemblies no longer replace the entries.
    /// </summary>
    private bool myWellKnownTypesResolved;

    public MetadataLoader(params FileSystemPath[] paths) : this(MetadataProviderFactory.DefaultProvider, paths)
    {
    }

    public MetadataLoader(IEnumerable<FileSystemPath> paths) : this(MetadataProviderFactory.DefaultProvider, paths)
    {
    }

    public MetadataLoader(IMetadataProvider metadataProvider, params FileSystemPath[] paths) : this(metadataProvider, new DefaultAssemblyResolver(metadataProvider, paths))
    {
    }

    public MetadataLoader(IMetadataProvider metadataProvider, IEnumerable<FileSystemPath> paths) : this(metadataProvider, new DefaultAssemblyResolver(metadataProvider, paths))
    {
    }

    public MetadataLoader(IAssemblyResolver resolver) : this(MetadataProviderFactory.DefaultProvider, resolver)
    {
    }

    public MetadataLoader(IMetadataProvider metadataProvider, IAssemblyResolver resolver)
    {
      myMetadataProvider = metadataProvider;
      myResolver = resolver;
      foreach (string elementTypeName in ElementTypes.Keys)
      {
        myWellKnownTypesByName.Add(elementTypeName, new UnresolvedTypeInfo(elementTypeName));
      }
    }

    [CanBeNull]
    public IMetadataAssembly TryLoadFrom([NotNull] FileSystemPath file, [NotNull] Func<AssemblyNameInfo, bool> predicate)
    {
      if (file == null)
        throw new ArgumentNullException("file");
      if (predicate == null)
        throw new ArgumentNullException("predicate");

      // The argument checks sit outside the try, so null arguments still throw; any failure inside
      // the load is logged and turned into a null result.
      try
      {
        return LoadAssemblyModule(file, null, MetadataToken.Nil, predicate);
      }
      catch (Exception e)
      {
        var wrapper = new Exception("Unable to load assembly via MetadataLoader.TryLoadFrom from " + file.Name, e);
        Logger.LogExceptionSilently(wrapper);
      }
      return null;
    }

    [NotNull]
    public IMetadataAssembly LoadFrom([NotNull] FileSystemPath file, [NotNull] Func<AssemblyNameInfo, bool> predicate)
    {
      if (file == null)
        throw new ArgumentNullException("file");
      if (predicate == null)
        throw new ArgumentNullException("predicate");

      return LoadAssemblyModule(file, null, MetadataToken.Nil, predicate);
    }

    [NotNull]
    public IMetadataAssembly LoadAssemblyModule([CanBeNull] FileSystemPath file, [CanBeNull] IMetadataAccess access, MetadataToken moduleToken, [NotNull] Func<AssemblyNameInfo, bool> predicate)
    {
      if (predicate == null)
        throw new ArgumentNullException("predicate");

      // If the same file is already loaded, the existing instance is returned and the predicate
      // passed to this call is not used.
      if (file != null)
      {
        var assembly = GetLoadedAssemblyByPath(file);
        if (assembly != null)
        {
          return assembly;
        }
      }

      // A nil token stands for the assembly itself, taken as row 1 of the Assembly table.
      if (moduleToken == MetadataToken.Nil)
      {
        moduleToken = new MetadataToken(MetadataTableId.Assembly, 1);
      }

      // When no access is given, the file is opened through the provider and the loader takes
      // ownership of that access for Dispose; a null file here throws ArgumentNullException.
      if (access == null)
      {
        if (file == null)
          throw new ArgumentNullException("file");

        access = myMetadataProvider.GetFromFile(file);
        myMetadataAccessToDispose.Add(access);
      }

      // Registration runs right after construction, before the caller can read any table of the
      // new assembly.
      IMetadataAssembly result = new MetadataAssembly(moduleToken, file, access, this, predicate);
      RegisterAssembly(result);
      return result;
    }

    [CanBeNull]
    // Occasionally resolving might fail due to absence of assemblies.
    public IMetadataAssembly TryLoad(AssemblyNameInfo assemblyName, [NotNull] Func<AssemblyNameInfo, bool> predicate)
    {
      if (assemblyName == null)
        throw new ArgumentNullException("assemblyName");
      if (predicate == null)
        throw new ArgumentNullException("predicate");

      // An assembly already loaded with a matching name and version is returned before the
      // resolver is asked.
      var assembly = GetLoadedAssemblyByName(assemblyName);
      if (assembly != null)
      {
        return assembly;
      }

      try
      {
        FileSystemPath location;
        IMetadataAccess metadataAccess = myResolver.ResolveAssembly(assemblyName, out location);
        // The resolver may return an access, a location or both; with neither, the name cannot be
        // loaded and null is returned without logging anything.
        if (metadataAccess == null && location == null)
        {
          return null;
        }
        // From here the loader owns the access the resolver returned; when only a location comes
        // back, LoadAssemblyModule opens the file and takes ownership instead.
        if (metadataAccess != null)
          myMetadataAccessToDispose.Add(metadataAccess);

        return LoadAssemblyModule(location, metadataAccess, MetadataToken.Nil, predicate);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(new Exception("Unable to load assembly via MetadataLoader.TryLoad by name " + assemblyName.FullName, e));
      }
      return null;
    }

    private IMetadataAssembly GetLoadedAssemblyByName(AssemblyNameInfo name)
    {
      return myLoadedAssemblies.FirstOrDefault(loadedAssembly => loadedAssembly.AssemblyName.CompareNameAndVersion(name));
    }

    private IMetadataAssembly GetLoadedAssemblyByPath(FileSystemPath path)
    {
      return myLoadedAssemblies.FirstOrDefault(loadedAssembly => path.Equals(loadedAssembly.Location));
    }

    // WARNING: Should be called before metadata table accesses that reflects the registered assembly.
    private void RegisterAssembly(IMetadataAssembly assembly)
    {
      // Every previously loaded assembly drops its cached referenced assemblies before the new one
      // joins the list.
      foreach (var alreadyLoadedAssembly in myLoadedAssemblies)
      {
        alreadyLoadedAssembly.Internals.ResetReferencedAssembliesCache();
      }

      myLoadedAssemblies.Add(assembly);

      // Until one assembly resolves them all, each registration replaces every entry with that
      // assembly's lookup, and the flag is set only when every entry from that lookup reports
      // IsResolved.
      if (!myWellKnownTypesResolved)
      {
        foreach (var elementTypeName in ElementTypes.Keys)
        {
          myWellKnownTypesByName[elementTypeName] = assembly.GetTypeInfoFromQualifiedName(elementTypeName);
        }
        myWellKnownTypesResolved = myWellKnownTypesByName.Values.All(type => type.IsResolved);
      }
    }

    private IMetadataTypeInfo GetWellKnownType(string fqn)
    {
      IMetadataTypeInfo result = myWellKnownTypesByName[fqn];
      if (result == null)
        Assertion.Fail("typeInfo not found for {0}", fqn);
      return result;
    }

    /// <summary>
    /// Only element types registered by the static constructor have a full name, and the result
    /// stays an unresolved placeholder until some registered assembly resolves that type.
    /// </summary>
    public IMetadataTypeInfo GetWellKnownType(ElementType elementType)
    {
      return GetWellKnownType(ElementTypeNames[(byte) elementType].FullName);
    }

    /// <summary>
    /// Matches by fully qualified name only, so a type named "System.Int32" in any assembly maps to
    /// I4; a null type or an unknown name gives ElementType.End.
    /// </summary>
    internal static ElementType FindElementType(IMetadataTypeInfo metadataTypeInfo)
    {
      ElementType result;
      if (metadataTypeInfo != null && ElementTypes.TryGetValue(metadataTypeInfo.FullyQualifiedName, out result))
      {
        return result;
      }
      return ElementType.End;
    }

    /// <summary>
    /// Class types are matched by name, while by-ref, pointer and array types map to their kind;
    /// every other type gives End.
    /// </summary>
    public static ElementType FindElementType(IMetadataType metadataType)
    {
      if (metadataType is IMetadataClassType)
      {
        return FindElementType(((IMetadataClassType) metadataType).Type);
      }
      if (metadataType is IMetadataReferenceType)
      {
        return ElementType.ByRef;
      }
      if (metadataType is IMetadataPointerType)
      {
        return ElementType.Ptr;
      }
      if (metadataType is IMetadataArrayType)
      {
        return ElementType.Array;
      }
      return ElementType.End;
    }

    /// <summary>
    /// Each access is released through its own provider, and clearing the list makes a second call
    /// do nothing; the loaded assemblies stay in their list.
    /// </summary>
    public void Dispose()
    {
      myMetadataAccessToDispose.ForEach(ma => ma.MetadataProvider.DisposeMetadataAccess(ma));
      myMetadataAccessToDispose.Clear();
    }
  }
}
