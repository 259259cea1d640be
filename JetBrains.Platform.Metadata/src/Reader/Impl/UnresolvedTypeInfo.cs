using System.Collections.Generic;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Stands for a type known only by its fully qualified name, and maybe the name of the assembly
  /// it was looked for in: it has no members and no flags. Two of them are equal when their names
  /// are.
  /// </summary>
  public class UnresolvedTypeInfo : UnresolvedMetadataEntity, IMetadataTypeInfo
  {
    private readonly string myFullyQualifiedName;
    private readonly AssemblyNameInfo myDeclaringAssemblyName;

    /// <summary>
    /// An unresolved type belongs to no loaded assembly.
    /// </summary>
    public UnresolvedTypeInfo(string fullyQualifiedName, AssemblyNameInfo declaringAssemblyName = null)
      : base(null)
    {
      myFullyQualifiedName = fullyQualifiedName;
      myDeclaringAssemblyName = declaringAssemblyName;
    }

    public string FullyQualifiedName
    {
      get { return myFullyQualifiedName; }
    }

    public string AssemblyQualifiedName
    {
      get
      {
        // For example, "N.C" with an assembly name gives "N.C, " followed by that assembly's full
        // name.
        if (myDeclaringAssemblyName != null)
          return string.Format("{0}, {1}", myFullyQualifiedName, myDeclaringAssemblyName.FullName);
        return myFullyQualifiedName;
      }
    }

    /// <summary>The part after the last dot or plus sign.</summary>
    public string Name
    {
      // "N.Outer+Inner" gives "Inner". A name with no separator is returned whole, since -1 + 1 is
      // 0.
      get { return myFullyQualifiedName.Substring(myFullyQualifiedName.LastIndexOfAny(new[] {'.', '+'}) + 1); }
    }

    /// <summary>The part before the last dot, or empty.</summary>
    public string NamespaceName
    {
      get
      {
        // Only dots count here, so "N.Outer+Inner" gives "N" and "C" gives "".
        int lastDot = myFullyQualifiedName.LastIndexOf('.');
        return lastDot < 0 ? string.Empty : myFullyQualifiedName.Substring(0, lastDot);
      }
    }

    /// <summary>The part after the last dot.</summary>
    public string TypeName
    {
      // Only dots count here, so "N.Outer+Inner" gives "Outer+Inner".
      get { return myFullyQualifiedName.Substring(myFullyQualifiedName.LastIndexOf('.') + 1); }
    }

    public AssemblyNameInfo DeclaringAssemblyName { get { return myDeclaringAssemblyName; } }
    /// <summary>
    /// Every flag is false and every list is empty, so an unresolved type looks like an empty,
    /// non-public type.
    /// </summary>
    public IMetadataClassType Base { get { return null; } }
    public IMetadataTypeInfo DeclaringType { get { return null; } }
    public IMetadataClassType[] Interfaces { get { return EmptyArray<IMetadataClassType>.Instance; } }
    public IMetadataGenericArgument[] GenericParameters { get { return EmptyArray<IMetadataGenericArgument>.Instance; } }
    public bool IsAbstract { get { return false; } }
    public bool IsSealed { get { return false; } }
    public bool IsImported { get { return false; } }
    public ClassLayoutType Layout { get { return ClassLayoutType.Auto; } }
    /// <summary>
    /// This is the enum's default value.
    /// </summary>
    public PInvokeInfo.CharSetSpec InteropStringFormat { get { return default(PInvokeInfo.CharSetSpec); } }
    public bool IsClass { get { return false; } }
    public bool IsInterface { get { return false; } }
    public bool IsSerializable { get { return false; } }
    public bool IsWindowsRuntime { get { return false; } }
    public bool IsPublic { get { return false; } }
    public bool IsNotPublic { get { return false; } }
    public bool IsNested { get { return false; } }
    public bool IsNestedPublic { get { return false; } }
    public bool IsNestedPrivate { get { return false; } }
    public bool IsNestedFamily { get { return false; } }
    public bool IsNestedAssembly { get { return false; } }
    public bool IsNestedFamilyAndAssembly { get { return false; } }
    public bool IsNestedFamilyOrAssembly { get { return false; } }
    public int PackingSize { get { return 0; } }
    public int ClassSize { get { return 0; } }
    public bool IsSpecialName { get { return false; } }
    public bool HasSecurity { get { return false; } }
    public IMetadataSecurityRow[] Security { get { return EmptyArray<IMetadataSecurityRow>.Instance; } }
    public string[] SecurityAttributesTypeName { get { return EmptyArray<string>.Instance; } }

    public IEnumerable<MemberInfo> GetMemberInfos()
    {
      return EmptyArray<MemberInfo>.Instance;
    }

    public IMetadataMethod[] GetMethods()
    {
      return EmptyArray<IMetadataMethod>.Instance;
    }

    public bool HasExtensionMethods()
    {
      return false;
    }

    public IMetadataField[] GetFields()
    {
      return EmptyArray<IMetadataField>.Instance;
    }

    public IMetadataProperty[] GetProperties()
    {
      return EmptyArray<IMetadataProperty>.Instance;
    }

    public IMetadataEvent[] GetEvents()
    {
      return EmptyArray<IMetadataEvent>.Instance;
    }

    public IMetadataTypeInfo[] GetNestedTypes()
    {
      return EmptyArray<IMetadataTypeInfo>.Instance;
    }

    public override bool Equals(IMetadataEntity other)
    {
      var typeInfo = other as UnresolvedTypeInfo;
      // Names are compared ordinally, and the assembly names must also be equal, both null
      // counting as equal. An unresolved info never equals a resolved type of the same name.
      return typeInfo != null && myFullyQualifiedName == typeInfo.myFullyQualifiedName &&
             Equals(myDeclaringAssemblyName, typeInfo.myDeclaringAssemblyName);
    }

    public override int GetHashCode()
    {
      // Only the name is hashed. Infos that are equal always have the same name, so this stays
      // consistent with Equals.
      return myFullyQualifiedName.GetHashCode();
    }

    public override string ToString()
    {
      return "UnresolvedTypeInfo(" + myFullyQualifiedName + ")";
    }
  }
}
