/*
 * Builds catalogue parts for types through an IPartCatalogueFactory, along two parallel paths: one
 * reads loaded System.Type objects and their CustomAttributeData, the other reads assembly
 * metadata without loading it. On both paths, a type's base types and attributes reach the factory
 * as delegates, so they are computed only when the factory invokes them. Each attribute argument
 * is converted recursively, which can create further types. IsAttributeOfType walks a finished
 * part's base types to match an attribute by name, and CreateResolver chains assembly resolvers,
 * recording the references that none of them could resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  /// <summary>
  /// Turns types into catalogue parts, from loaded types (reflection) or from assembly metadata: a
  /// part is a type marked with an attribute derived from PartAttribute. Its attributes keep their
  /// constructor arguments under the constructor's parameter names and their named arguments under
  /// their own names; a System.Type value becomes a catalogue type, an enum value its number.
  /// </summary>
  public static class PartHelpers
  {
    /// <summary>
    /// The metadata path matches PartAttribute by this full name alone, because metadata types are
    /// not System.Type objects that IsAssignableFrom could test.
    /// </summary>
    private static readonly string ourPartAttributeFullName = typeof(PartAttribute).FullName;

    #region Reflection

    /// <summary>
    /// Reads attributes as data through the declaring type of each constructor, without
    /// constructing them; the result is true if any is PartAttribute or derived from it.
    /// </summary>
    public static bool HasPartAttribute([NotNull] Type type)
    {
      if (type == null) throw new ArgumentNullException("type");
      return type.GetCustomAttributesData().Any(data => IsPartAttributeType(data.Constructor.DeclaringType));
    }

    /// <summary>
    /// A null declaring type gives false rather than an exception.
    /// </summary>
    private static bool IsPartAttributeType([CanBeNull] Type type)
    {
      return type != null && typeof(PartAttribute).IsAssignableFrom(type);
    }

    [NotNull]
    public static PartCatalogueAssembly CreateAssembly([NotNull] IPartCatalogueFactory typeFactory, [NotNull] Assembly assembly)
    {
      if (typeFactory == null) throw new ArgumentNullException("typeFactory");
      if (assembly == null) throw new ArgumentNullException("assembly");
      // An assembly that is dynamic or has an empty Location (for example, one loaded from bytes)
      // gets a null location; IsDynamic is tested first because reading Location on a dynamic
      // assembly can throw.
      string location = assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location) ? null : assembly.Location;
      // Assembly attributes are filtered to part attributes (onlyParts is true) and are built only
      // when the factory calls the delegate.
      return typeFactory.CreateAssembly(assembly.FullName, location, () => CreateAttributes(assembly.GetCustomAttributesData(), typeFactory, true));
    }

    [NotNull]
    public static PartCatalogueType CreateType([NotNull] Type type, [NotNull] IPartCatalogueFactory typeFactory)
    {
      if (type == null) throw new ArgumentNullException("type");
      // Builds the assembly part from type.Assembly on each call; base types, attribute types and
      // Type arguments all recurse through this overload, so each gets its own assembly's part.
      return CreateType(CreateAssembly(typeFactory, type.Assembly), type, typeFactory);
    }

    [NotNull]
    public static PartCatalogueType CreateType([NotNull] PartCatalogueAssembly assembly, [NotNull] Type type, [NotNull] IPartCatalogueFactory typeFactory)
    {
      if (assembly == null) throw new ArgumentNullException("assembly");
      if (type == null) throw new ArgumentNullException("type");
      if (typeFactory == null) throw new ArgumentNullException("typeFactory");
      // ToList makes each delegate return a finished list rather than a lazy query over
      // reflection.
      var part = typeFactory.CreateType(type.FullName, assembly,
        () => GetBaseTypes(type).Select(baseType => CreateType(baseType, typeFactory)).ToList(),
        () => CreateAttributes(type.GetCustomAttributesData(), typeFactory, true));
      // Called only on the reflection path; the metadata overload returns the factory's object
      // without BindTo.
      part.BindTo(type);
      return part;
    }

    /// <summary>
    /// Yields the direct base class first (there is none for System.Object or an interface), then
    /// every interface the type implements, including inherited ones, since GetInterfaces returns
    /// them all.
    /// </summary>
    private static IEnumerable<Type> GetBaseTypes(Type type)
    {
      if (type.BaseType != null)
        yield return type.BaseType;
      foreach (Type @interface in type.GetInterfaces())
        yield return @interface;
    }

    /// <summary>
    /// Both callers here pass onlyParts as true, so only PartAttribute-derived attributes become
    /// catalogue attributes.
    /// </summary>
    private static List<PartCatalogueAttribute> CreateAttributes(IEnumerable<CustomAttributeData> attributes, IPartCatalogueFactory typeFactory, bool onlyParts)
    {
      var result = new List<PartCatalogueAttribute>();
      foreach (CustomAttributeData data in attributes)
      {
        Type attributeType = data.Constructor.DeclaringType;
        if (onlyParts && !IsPartAttributeType(attributeType))
          continue;
        var properties = new List<Pair<string, object>>();
        ParameterInfo[] parameters = data.Constructor.GetParameters();
        // Positional arguments are paired with the constructor's parameters by index and kept
        // under the parameter names; bounding by both counts keeps the indexing inside both lists.
        // Example: a usage with (typeof(Bar), 3) against parameters (type, priority) gives type
        // mapped to Bar's part and priority mapped to 3.
        for (int i = 0; i < parameters.Length && i < data.ConstructorArguments.Count; i++)
          properties.Add(Pair.Of(parameters[i].Name, ToPartValue(data.ConstructorArguments[i], typeFactory)));
        // Named arguments (properties or fields set in the usage) come after, under the member
        // name, so a name equal to a parameter name appears twice.
        foreach (CustomAttributeNamedArgument named in data.NamedArguments)
          properties.Add(Pair.Of(named.MemberName, ToPartValue(named.TypedValue, typeFactory)));
        // The attribute's own type becomes a part with its base types, which is what
        // IsAttributeOfType later walks.
        result.Add(typeFactory.CreateAttribute(CreateType(attributeType, typeFactory), properties));
      }
      return result;
    }

    /// <summary>
    /// A Type value becomes a part. An array arrives as a collection of typed arguments and is
    /// converted element by element into object[]. Anything else, including an enum's underlying
    /// number and null, passes through unchanged.
    /// </summary>
    private static object ToPartValue(CustomAttributeTypedArgument argument, IPartCatalogueFactory typeFactory)
    {
      var type = argument.Value as Type;
      if (type != null)
        return CreateType(type, typeFactory);
      var array = argument.Value as IEnumerable<CustomAttributeTypedArgument>;
      if (array != null)
        return array.Select(element => ToPartValue(element, typeFactory)).ToArray();
      return argument.Value;
    }

    #endregion

    #region Metadata

    /// <summary>
    /// This is the metadata counterpart of the reflection test; an attribute whose constructor did
    /// not resolve counts as not a part.
    /// </summary>
    public static bool HasPartAttribute([NotNull] IMetadataTypeInfo type)
    {
      if (type == null) throw new ArgumentNullException("type");
      return type.CustomAttributes.Any(attribute => IsPartAttributeType(GetAttributeType(attribute)));
    }

    [CanBeNull]
    private static IMetadataTypeInfo GetAttributeType([NotNull] IMetadataCustomAttribute attribute)
    {
      // UsedConstructor is null when the constructor reference cannot be resolved; callers then
      // get null instead of an exception.
      IMetadataMethod constructor = attribute.UsedConstructor;
      return constructor == null ? null : constructor.DeclaringType;
    }

    private static bool IsPartAttributeType([CanBeNull] IMetadataTypeInfo type)
    {
      // Walks up the base classes; a chain that cannot be resolved ends the walk.
      for (int depth = 0; type != null && depth < 64; depth++)
      {
        // Matches by full name only. Example: an attribute class three levels below PartAttribute
        // matches on the fourth pass, at depth 3; after 64 passes without a match the result is
        // false.
        if (type.FullyQualifiedName == ourPartAttributeFullName)
          return true;
        // A null Base or an unresolved Type sets type to null, which ends the loop with false.
        IMetadataClassType baseType = type.Base;
        type = baseType == null ? null : baseType.Type;
      }
      return false;
    }

    [NotNull]
    public static PartCatalogueType CreateType([NotNull] IMetadataTypeInfo type, [NotNull] IPartCatalogueFactory typeFactory)
    {
      if (type == null) throw new ArgumentNullException("type");
      if (typeFactory == null) throw new ArgumentNullException("typeFactory");
      // The factory hands out one object per type, so a type met first as a base type or an
      // attribute argument must get its part attributes then too, as the reflection path does.
      return typeFactory.CreateType(type.FullyQualifiedName, CreateAssembly(type, typeFactory),
        () => GetBaseTypes(type).Select(baseType => CreateType(baseType, typeFactory)).ToList(),
        () => type.CustomAttributes.Where(attribute => IsPartAttributeType(GetAttributeType(attribute))).Select(attribute => CreatePartAttribute(attribute, typeFactory)).ToList());
    }

    /// <summary>
    /// Unlike the reflection path, the assembly part always gets an empty attribute list, so
    /// assembly-level attributes are not read from metadata.
    /// </summary>
    private static PartCatalogueAssembly CreateAssembly(IMetadataTypeInfo type, IPartCatalogueFactory typeFactory)
    {
      IMetadataAssembly assembly = type.Assembly;
      // A type of a referenced assembly that was not loaded is known by its assembly name only.
      if (assembly == null || assembly.AssemblyName == null)
        return typeFactory.CreateAssembly(type.DeclaringAssemblyName, null, () => new PartCatalogueAttribute[0]);
      // The path string is passed only when Location is known; otherwise the location is null.
      return typeFactory.CreateAssembly(assembly.AssemblyName, assembly.Location == null ? null : assembly.Location.FullPath, () => new PartCatalogueAttribute[0]);
    }

    /// <summary>
    /// Yields only what Interfaces lists for this type; an unresolved base or interface is skipped,
    /// and a null Interfaces counts as empty.
    /// </summary>
    private static IEnumerable<IMetadataTypeInfo> GetBaseTypes(IMetadataTypeInfo type)
    {
      if (type.Base != null && type.Base.Type != null)
        yield return type.Base.Type;
      foreach (IMetadataClassType @interface in type.Interfaces ?? new IMetadataClassType[0])
        if (@interface.Type != null)
          yield return @interface.Type;
    }

    [NotNull]
    public static PartCatalogueAttribute CreatePartAttribute([NotNull] IMetadataCustomAttribute attribute, [NotNull] IPartCatalogueFactory typeFactory)
    {
      if (attribute == null) throw new ArgumentNullException("attribute");
      if (typeFactory == null) throw new ArgumentNullException("typeFactory");
      // HasPartAttribute and the CreateType delegate already skip attributes with an unresolved
      // constructor, so this throw can only be reached by a direct caller.
      IMetadataTypeInfo attributeType = GetAttributeType(attribute);
      if (attributeType == null)
        throw new InvalidOperationException("The attribute's constructor could not be resolved.");

      var properties = new List<Pair<string, object>>();
      // UsedConstructor cannot be null here, because attributeType was taken from it.
      IMetadataParameter[] parameters = attribute.UsedConstructor.Parameters;
      MetadataAttributeValue[] arguments = attribute.ConstructorArguments;
      // Pairs arguments by index up to the shorter of the two arrays, as the reflection path does.
      for (int i = 0; i < parameters.Length && i < arguments.Length; i++)
        properties.Add(Pair.Of(parameters[i].Name, ToPartValue(arguments[i], typeFactory)));
      // Metadata splits named arguments into properties and fields, so properties always come
      // before fields here, whatever their order in the usage.
      foreach (IMetadataCustomAttributePropertyInitialization property in attribute.InitializedProperties)
        properties.Add(Pair.Of(property.Property.Name, ToPartValue(property.Value, typeFactory)));
      foreach (IMetadataCustomAttributeFieldInitialization field in attribute.InitializedFields)
        properties.Add(Pair.Of(field.Field.Name, ToPartValue(field.Value, typeFactory)));
      return typeFactory.CreateAttribute(CreateType(attributeType, typeFactory), properties);
    }

    /// <summary>
    /// A value the reader flags as bad becomes null; an array is converted element by element into
    /// object[].
    /// </summary>
    private static object ToPartValue(MetadataAttributeValue value, IPartCatalogueFactory typeFactory)
    {
      if (value.IsBadValue())
        return null;
      if (value.ValuesArray != null)
        return value.ValuesArray.Select(element => ToPartValue(element, typeFactory)).ToArray();
      // A System.Type argument comes as the metadata type it names.
      var classType = value.Value as IMetadataClassType;
      // A Type argument whose class type cannot be resolved becomes null rather than a part.
      if (classType != null)
        return classType.Type == null ? null : CreateType(classType.Type, typeFactory);
      var typeInfo = value.Value as IMetadataTypeInfo;
      if (typeInfo != null)
        return CreateType(typeInfo, typeFactory);
      // Remaining values, such as strings and numbers, pass through unchanged.
      return value.Value;
    }

    #endregion

    /// <summary>
    /// Whether the attribute is of the given type (named by its assembly-qualified name) or of a
    /// type derived from it.
    /// </summary>
    public static bool IsAttributeOfType([NotNull] PartCatalogueAttribute attribute, [NotNull] string assemblyQualifiedName)
    {
      if (attribute == null) throw new ArgumentNullException("attribute");
      if (assemblyQualifiedName == null) throw new ArgumentNullException("assemblyQualifiedName");
      // Splits at the first comma: the text before it is the full name, and the rest parses as an
      // assembly name. Example: "A.B, MyLib" gives "A.B" and "MyLib"; plain "A.B" gives a null
      // assembly name, which matches any assembly.
      int comma = assemblyQualifiedName.IndexOf(',');
      string fullName = (comma < 0 ? assemblyQualifiedName : assemblyQualifiedName.Substring(0, comma)).Trim();
      string assemblyName = comma < 0 ? null : new AssemblyName(assemblyQualifiedName.Substring(comma + 1).Trim()).Name;
      return IsOfType(attribute.Type, fullName, assemblyName, 0);
    }

    private static bool IsOfType(PartCatalogueType type, string fullName, string assemblyName, int depth)
    {
      // The depth limit of 64 ends the search on a base graph that repeats; beyond it the answer
      // is false.
      if (type == null || depth > 64)
        return false;
      // The assembly is compared by simple name only, so any version or key in the qualified name
      // is ignored.
      if (type.FullName == fullName && (assemblyName == null || type.Assembly.AssemblyName.Name == assemblyName))
        return true;
      // Searches depth first through whatever the base-type delegate produced, which means base
      // classes and interfaces alike.
      foreach (PartCatalogueType baseType in type.BaseTypes)
        if (IsOfType(baseType, fullName, assemblyName, depth + 1))
          return true;
      return false;
    }

    /// <summary>
    /// Resolves the references of the given assemblies: from their folders, then from the folder
    /// of the running framework, then with the additional resolvers. A reference resolved nowhere
    /// is added to <paramref name="errors"/>.
    /// </summary>
    [NotNull]
    public static IAssemblyResolver CreateResolver([NotNull] Lifetime lifetime, [NotNull] IList<FileSystemPath> locations,
      [CanBeNull] Func<Lifetime, IAssemblyResolver> FCreateAdditionalResolvers = null, [CanBeNull] CompoundException errors = null)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (locations == null) throw new ArgumentNullException("locations");
      // Takes one folder for each distinct directory of the given locations, in first-seen order;
      // the running framework's folder is appended last.
      var folders = locations.Select(location => location.Directory).Distinct().ToList();
      folders.Add(new FileSystemPath(RuntimeEnvironment.GetRuntimeDirectory()));
      // The default resolver searches those folders first; the optional additional resolver,
      // created for the given lifetime, is consulted only after it fails.
      var resolvers = new List<IAssemblyResolver> {new DefaultAssemblyResolver(folders)};
      if (FCreateAdditionalResolvers != null)
      {
        // A factory that returns null adds no resolver.
        IAssemblyResolver additional = FCreateAdditionalResolvers(lifetime);
        if (additional != null)
          resolvers.Add(additional);
      }
      return new RecordingResolver(resolvers, errors);
    }

    /// <summary>
    /// Asks each resolver in list order and returns the first non-null result. If none succeeds, it
    /// sets the location to null, adds one exception per failed request to the error list when
    /// there is one, and returns null.
    /// </summary>
    private sealed class RecordingResolver : IAssemblyResolver
    {
      private readonly IList<IAssemblyResolver> myResolvers;
      [CanBeNull] private readonly CompoundException myErrors;

      public RecordingResolver(IList<IAssemblyResolver> resolvers, CompoundException errors)
      {
        myResolvers = resolvers;
        myErrors = errors;
      }

      public IMetadataAccess ResolveAssembly(AssemblyNameInfo name, out FileSystemPath assemblyLocation)
      {
        foreach (IAssemblyResolver resolver in myResolvers)
        {
          // Each attempt overwrites assemblyLocation; only the successful resolver's value is
          // returned.
          IMetadataAccess access = resolver.ResolveAssembly(name, out assemblyLocation);
          if (access != null)
            return access;
        }
        // The out parameter must be assigned even when the list is empty.
        assemblyLocation = null;
        // A reference that fails on two requests is recorded twice.
        if (myErrors != null)
          myErrors.Exceptions.Add(new InvalidOperationException(string.Format("Could not resolve the assembly reference {0}.", name)));
        return null;
      }
    }
  }
}
