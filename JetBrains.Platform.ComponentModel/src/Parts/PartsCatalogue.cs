/*
 * Describes assemblies and part types by name, so they can be catalogued before any runtime Type
 * exists. A PartCatalogueType holds its name, name qualifier, owning PartCatalogueAssembly, base
 * types and attributes. Its Bind asks the assembly to load itself, then caches the resulting Type.
 * PartCatalogueAssembly loads by full name once, hooking AppDomain.AssemblyResolve during that
 * load so a request for its name can be served from the recorded file. Equality for both classes
 * rests on names and assembly identity only, not on attributes or bound types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class PartCatalogueAssembly : IEquatable<PartCatalogueAssembly>
  {
    [NotNull]
    private readonly AssemblyNameInfo myAssemblyName;

    [CanBeNull]
    private readonly FileSystemPath myLocation;

    /// <summary>
    /// Attributes placed on the assembly itself, appended by AddAttributes. Duplicates are kept.
    /// </summary>
    private readonly List<PartCatalogueAttribute> myAttributes;
    /// <summary>
    /// Stays null until a Load succeeds. Later Bind calls then skip both the load and the resolve
    /// hook.
    /// </summary>
    private Assembly myLoadedAssembly;

    public PartCatalogueAssembly([NotNull] AssemblyNameInfo assemblyName, FileSystemPath location)
    {
      if (assemblyName == null)
        throw new ArgumentNullException(nameof(assemblyName));

      myAssemblyName = assemblyName;
      myAttributes = new List<PartCatalogueAttribute>();
      myLocation = location;
    }

    [NotNull]
    public AssemblyNameInfo AssemblyName => myAssemblyName;

    [CanBeNull]
    public FileSystemPath Location => myLocation;

    /// <summary>
    /// Loads the assembly at most once, then looks up type.FullName. Because throwOnError is true,
    /// a type that isn't there throws instead of returning null. Any exception reaches the caller
    /// unchanged.
    /// </summary>
    public Type Bind(PartCatalogueType type)
    {
      try
      {
        if (myLoadedAssembly == null)
        {
          ResolveEventHandler assemblyResolve = null;
          if (myLocation != null)
          {
            // Answers only when the Name parsed from the request equals this assembly's Name. For
            // other requests it returns null, leaving them to other handlers and normal probing.
            assemblyResolve = (sender, args) =>
            {
              var referencedAssembly = AssemblyNameExtensions.ParseAssemblyName(args.Name);
              if (referencedAssembly == null || referencedAssembly.Name != myAssemblyName.Name)
                return null;

              return Assembly.LoadFrom(myLocation.FullPath);
            };
          }

          // The handler is registered only around this Load and removed in finally, even if Load
          // throws, so later loads of other assemblies never see it.
          if (assemblyResolve != null)
            AppDomain.CurrentDomain.AssemblyResolve += assemblyResolve;
          try
          {
            // NOTE: We cannot do dynamic load, because our assemblies are loaded in dynamic domain only
            myLoadedAssembly = Assembly.Load(myAssemblyName.FullName);
          }
          finally
          {
            if (assemblyResolve != null)
              AppDomain.CurrentDomain.AssemblyResolve -= assemblyResolve;
          }
        }

        return myLoadedAssembly?.GetType(type.FullName, true);
      }
      catch (Exception)
      {
        throw;
      }
    }

    public void AddAttributes(IEnumerable<PartCatalogueAttribute> attributes)
    {
      myAttributes.AddRange(attributes);
    }

    /// <summary>
    /// Matches by the attribute type's assembly-qualified name through
    /// PartHelpers.IsAttributeOfType, not by Type identity.
    /// </summary>
    public IEnumerable<PartCatalogueAttribute> GetAttributes(Type attributeType)
    {
      return myAttributes.Where(attribute => PartHelpers.IsAttributeOfType(attribute, attributeType.AssemblyQualifiedName));
    }

    public IEnumerable<PartCatalogueAttribute> GetAttributes<TAttributeType>()
      where TAttributeType : Attribute
    {
      return GetAttributes(typeof(TAttributeType));
    }

    public IEnumerable<PartCatalogueAttribute> GetAttributes()
    {
      return myAttributes;
    }

    #region Equality members

    public bool Equals(PartCatalogueAssembly other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // Identity is name plus location. The same name at two locations gives two distinct
      // assemblies, and a null location matches only another null.
      return other.myAssemblyName.Equals(myAssemblyName) && Equals(other.myLocation, myLocation);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == typeof(PartCatalogueAssembly) && Equals((PartCatalogueAssembly) obj);
    }

    public override int GetHashCode()
    {
      // Consistent with Equals: a null location contributes 0.
      return (myAssemblyName.GetHashCode()*397) ^ (myLocation != null ? myLocation.GetHashCode() : 0);
    }

    public static bool operator ==(PartCatalogueAssembly left, PartCatalogueAssembly right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(PartCatalogueAssembly left, PartCatalogueAssembly right)
    {
      return !Equals(left, right);
    }

    #endregion

    public override string ToString()
    {
      return $"Assembly: {myAssemblyName}";
    }
  }

  /// <summary>
  ///   Describes a part.
  /// </summary>
  public class PartCatalogueType : IEquatable<PartCatalogueType>
  {
    private readonly string myName;
    /// <summary>
    /// Must be non-null, because FullName, AssemblyQualifiedName and GetHashCode all dereference
    /// it. An empty qualifier means the type name stands alone.
    /// </summary>
    private readonly string myNameQualifier;
    private readonly PartCatalogueAssembly myAssembly;
    private readonly BaseTypesCollection myBaseTypes;
    private readonly List<PartCatalogueAttribute> myAttributes;
    private Type myBoundType;
    /// <summary>
    /// Filled the first time LocalName is read, then reused.
    /// </summary>
    private string myLocalName;

    /// <exception cref="System.ArgumentNullException"><paramref name="name"/> is <see langword="null"/> or empty.</exception>
    public PartCatalogueType(string name, string nameQualifier, PartCatalogueAssembly assembly, IEnumerable<PartCatalogueType> baseTypes)
    {
      if (name.IsEmpty())
        throw new ArgumentNullException(nameof(name));

      myName = name;
      myNameQualifier = nameQualifier;
      myAssembly = assembly;
      myAttributes = new List<PartCatalogueAttribute>();
      // A null baseTypes gives a collection that enumerates nothing.
      myBaseTypes = new BaseTypesCollection(baseTypes);
    }

    public BaseTypesCollection BaseTypes => myBaseTypes;

    public string ShortName => myName;

    public string NameQualifier => myNameQualifier;

    /// <summary>
    /// Qualifier "N.S" with name "T" gives "N.S.T". An empty qualifier gives just "T".
    /// </summary>
    public string FullName => myNameQualifier.Length <= 0 ? myName : myNameQualifier + "." + myName;

    public string LocalName => myLocalName ?? (myLocalName = FullName.GetLocalNameFromFullTypeName());

    /// <summary>
    /// Gives the full name, a comma and the assembly name's string form. myAssembly must be
    /// non-null.
    /// </summary>
    public string AssemblyQualifiedName
      => myNameQualifier.Length <= 0 ? $"{myName}, {myAssembly.AssemblyName}"
        : $"{myNameQualifier}.{myName}, {myAssembly.AssemblyName}";

    public PartCatalogueAssembly Assembly => myAssembly;

    public void AddAttributes(IEnumerable<PartCatalogueAttribute> attributes)
    {
      myAttributes.AddRange(attributes);
    }

    public IEnumerable<PartCatalogueAttribute> GetAttributes(Type attributeType)
    {
      return myAttributes.Where(attribute => PartHelpers.IsAttributeOfType(attribute, attributeType.AssemblyQualifiedName));
    }

    public IEnumerable<PartCatalogueAttribute> GetAttributes<TAttribute>()
      where TAttribute : Attribute
    {
      return GetAttributes(typeof(TAttribute));
    }

    public IEnumerable<PartCatalogueAttribute> GetAttributes()
    {
      return myAttributes;
    }

    /// <summary>
    /// If myAssembly.Bind throws, nothing is cached, so the next call tries the load again.
    /// </summary>
    public Type Bind()
    {
      // The type can be bound to the catalogue lazyly, if it can't be bound when the catalogue is opened.
      // This happens, e.g. for types that reference external assemblies.
      // The call to Bind() can fail with exception!
      return myBoundType ?? (myBoundType = myAssembly.Bind(this));
    }

    /// <summary>
    /// Presets the cache, so later Bind calls return this type without asking the assembly to load.
    /// </summary>
    internal void BindTo(Type type)
    {
      myBoundType = type;
    }

    #region Equality members

    /// <summary>
    /// Attributes, base types and the bound type are ignored too, so two descriptions that differ
    /// only in those are equal.
    /// </summary>
    public bool Equals(PartCatalogueType other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // NOTE: LocalName and AssemblyQualifiedName are not checked!!

      return Equals(other.myName, myName) 
        && Equals(other.myNameQualifier, myNameQualifier) 
        && Equals(other.myAssembly, myAssembly);
      
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != typeof(PartCatalogueType)) return false;
      return Equals((PartCatalogueType) obj);
    }

    public override int GetHashCode()
    {
      // NOTE: LocalName and AssemblyQualifiedName are not included!

      unchecked
      {
        // unchecked lets the multiplications wrap on overflow. myNameQualifier and myAssembly must
        // be non-null.
        int result = myName.GetHashCode();
        result = (result * 397) ^ myNameQualifier.GetHashCode();
        result = (result * 397) ^ myAssembly.GetHashCode();
        return result;
      }
    }

    public static bool operator ==(PartCatalogueType left, PartCatalogueType right)
    {
      return Equals(left, right);
    }

    public override string ToString()
    {
      // Always inserts the dot, so an empty qualifier prints as ".T", unlike FullName.
      return $"CatalogType: {myNameQualifier}.{myName}";
    }

    public static bool operator !=(PartCatalogueType left, PartCatalogueType right)
    {
      return !Equals(left, right);
    }

    #endregion

    public void AddExceptionData(Exception ex)
    {
    }

    /// <summary>
    /// A struct holding null when no base types are given, the single PartCatalogueType when there
    /// is exactly one, and otherwise an array, which is empty when an empty sequence was passed. A
    /// default instance holds null and enumerates nothing.
    /// </summary>
    public struct BaseTypesCollection : IEnumerable<PartCatalogueType>
    {
      private readonly object myBaseTypes;

      public BaseTypesCollection(IEnumerable<PartCatalogueType> baseTypes)
      {
        if (baseTypes != null)
        {
          // ToArray reads the source sequence once, here. Later changes to that source are not
          // seen.
          var baseTypesArray = baseTypes.ToArray();
          if (baseTypesArray.Length == 1)
            myBaseTypes = baseTypesArray[0];
          else
            myBaseTypes = baseTypesArray;
        }
        else
          myBaseTypes = null;
      }

      /// <summary>
      /// foreach on the struct uses this struct Enumerator directly. The interface methods below
      /// return it boxed.
      /// </summary>
      public Enumerator GetEnumerator()
      {
        return new Enumerator(myBaseTypes);
      }

      IEnumerator<PartCatalogueType> IEnumerable<PartCatalogueType>.GetEnumerator()
      {
        return GetEnumerator();
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      public struct Enumerator : IEnumerator<PartCatalogueType>
      {
        private readonly object myBaseTypes;
        /// <summary>
        /// Starts at -1, so Current has no valid position until MoveNext returns true.
        /// </summary>
        private int myIndex;

        public Enumerator(object baseTypes)
        {
          myBaseTypes = baseTypes;
          myIndex = -1;
        }

        public void Dispose()
        {
        }

        public bool MoveNext()
        {
          if (myBaseTypes == null)
            return false;

          var asCatalogueType = myBaseTypes as PartCatalogueType;
          if (asCatalogueType != null)
          {
            // With one base type, the first call moves to 0 and returns true. The second moves to
            // 1 and returns false, and so does every call after it.
            myIndex++;
            return myIndex == 0;
          }

          var asCatalogueTypeArray = myBaseTypes as PartCatalogueType[];
          if (asCatalogueTypeArray != null)
          {
            myIndex++;
            // For an array of length 2, calls return true at index 0 and 1, then false at 2.
            return asCatalogueTypeArray.Length > myIndex;
          }

          return false;
        }

        /// <summary>
        /// Does nothing, so the position can't be rewound. Call GetEnumerator again to restart.
        /// </summary>
        public void Reset()
        {
        }

        public PartCatalogueType Current
        {
          get
          {
            if (myBaseTypes == null)
              return null;

            var asCatalogueType = myBaseTypes as PartCatalogueType;
            // In the single case the element is returned whatever the index, even before MoveNext.
            if (asCatalogueType != null)
              return asCatalogueType;

            var asCatalogueTypeArray = myBaseTypes as PartCatalogueType[];
            // In the array case, reading before the first MoveNext or after the end throws
            // IndexOutOfRangeException.
            if (asCatalogueTypeArray != null)
              return asCatalogueTypeArray[myIndex];

            return null;
          }
        }

        object System.Collections.IEnumerator.Current => Current;
      }
    }
  }
}
