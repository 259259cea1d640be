/*
 * Placeholder field and property entities for members that could not be resolved. They keep only a
 * declaring type and a name. Each reports IsResolved as false, a nil token and no custom
 * attributes, and returns null, false, zero or empty from every other member. Equality and hashing
 * use only the name and the declaring type, so two placeholders for the same member compare equal
 * and can serve as dictionary keys.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// The base class supplies the assembly and the shared "nothing known" answers. Subclasses supply
  /// identity through Equals, GetHashCode and ToString.
  /// </summary>
  public abstract class UnresolvedMetadataEntity : IMetadataEntity, IEquatable<IMetadataEntity>
  {
    private readonly IMetadataAssembly myAssembly;

    protected UnresolvedMetadataEntity(IMetadataAssembly assembly)
    {
      myAssembly = assembly;
    }

    public IMetadataAssembly Assembly
    {
      [DebuggerStepThrough]
      get { return myAssembly; }
    }

    /// <summary>
    /// There is no metadata row behind a placeholder, so the token is always Nil.
    /// </summary>
    public Access.MetadataToken Token
    {
      get { return Access.MetadataToken.Nil; }
    }

    public IMetadataCustomAttribute[] CustomAttributes
    {
      get { return EmptyArray<IMetadataCustomAttribute>.Instance; }
    }

    public MetadataTypeReference[] CustomAttributesTypeNames
    {
      [DebuggerStepThrough]
      get { return EmptyArray<MetadataTypeReference>.Instance; }
    }

    public System.Collections.Generic.IList<IMetadataCustomAttribute> GetCustomAttributes(string attributeClassFullyQualifiedName)
    {
      return EmptyList<IMetadataCustomAttribute>.InstanceList;
    }

    public bool HasCustomAttribute(string attributeClassFullyQualifiedName)
    {
      return false;
    }

    public bool IsResolved
    {
      [DebuggerStepThrough] get { return false; }
    }

    /// <summary>
    /// Object equality goes to the typed overload. A non-entity argument becomes null there, and
    /// both subclasses return false for null.
    /// </summary>
    public override bool Equals(object obj)
    {
      return Equals(obj as IMetadataEntity);
    }

    public abstract bool Equals(IMetadataEntity other);

    public abstract override int GetHashCode();
    public abstract override string ToString();
  }

  public class UnresolvedField : UnresolvedMetadataEntity, IMetadataField
  {
    private readonly IMetadataTypeInfo myDeclaringType;
    private readonly string myName;

    public UnresolvedField([NotNull] IMetadataTypeInfo declaringType, string name)
      : base(declaringType.Assembly)
    {
      if (declaringType == null)
        throw new ArgumentNullException("declaringType");
      myDeclaringType = declaringType;
      myName = name;
    }

    public string Name
    {
      [DebuggerStepThrough] get { return myName; }
    }

    public IMetadataType Type
    {
      [DebuggerStepThrough] get { return null; }
    }

    public IMetadataTypeInfo DeclaringType
    {
      [DebuggerStepThrough] get { return myDeclaringType; }
    }

    public Utils.IBlob MarshalSpec
    {
      [DebuggerStepThrough] get { return null; }
    }

    public object GetLiteralValue()
    {
      return null;
    }

    public Utils.IBlob GetLiteralValueBlob()
    {
      return null;
    }

    /// <summary>
    /// -1 stands in for "no layout offset", since no field layout is known.
    /// </summary>
    public int Offset
    {
      [DebuggerStepThrough] get { return -1; }
    }

    public FieldSignature Signature
    {
      [DebuggerStepThrough] get { return null; }
    }

    public uint InitialValueRva
    {
      [DebuggerStepThrough] get { return 0; }
    }

    public bool IsAssembly
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool IsPrivate
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool IsPublic
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool IsFamily
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool IsFamilyAndAssembly
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool IsFamilyOrAssembly
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool IsSpecialName
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool IsStatic
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool IsInitOnly
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool IsLiteral
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool HasMarshalSpec
    {
      [DebuggerStepThrough] get { return false; }
    }

    public bool NotSerialized
    {
      [DebuggerStepThrough] get { return false; }
    }

    public override int GetHashCode()
    {
      // The hash is built from the same two parts that Equals compares, which keeps equal
      // placeholders in the same hash bucket.
      return myName.GetHashCode()*31 + myDeclaringType.GetHashCode();
    }

    public override string ToString()
    {
      // The text has the form "UnresolvedField(Ns.T::F)".
      return "UnresolvedField(" + myDeclaringType.FullyQualifiedName + "::" + myName + ")";
    }

    /// <summary>
    /// Only another UnresolvedField can be equal. A resolved field with the same name and declaring
    /// type is not equal to it.
    /// </summary>
    public override bool Equals(IMetadataEntity other)
    {
      var t = other as UnresolvedField;
      if (t == null)
      {
        return false;
      }
      // Declaring types are compared through their own Equals, so two distinct objects for the
      // same type still match if that Equals says so.
      return myName == t.myName && myDeclaringType.Equals(t.DeclaringType);
    }
  }


  public class UnresolvedProperty : UnresolvedMetadataEntity, IMetadataProperty
  {
    private readonly IMetadataTypeInfo myDeclaringType;
    private readonly string myName;

    /// <summary>
    /// Both arguments are rejected when null, so Name, GetHashCode and ToString can rely on them.
    /// </summary>
    public UnresolvedProperty([NotNull] IMetadataTypeInfo declaringType, [NotNull] string name)
      : base(declaringType.Assembly)
    {
      if (declaringType == null)
        throw new ArgumentNullException("declaringType");
      if (name == null)
        throw new ArgumentNullException("name");
      myDeclaringType = declaringType;
      myName = name;
    }

    /// <summary>
    /// The rule is the same as for fields: only another UnresolvedProperty with the same name and
    /// declaring type is equal. A field and a property with matching names never compare equal.
    /// </summary>
    public override bool Equals(IMetadataEntity other)
    {
      var t = other as UnresolvedProperty;
      if (t == null)
      {
        return false;
      }
      return t.myName == myName && t.myDeclaringType.Equals(myDeclaringType);
    }

    public override int GetHashCode()
    {
      // The terms are combined in a different order than in UnresolvedField. It is still
      // consistent with this class's own Equals.
      return myDeclaringType.GetHashCode()*31 + myName.GetHashCode();
    }

    public string Name
    {
      [DebuggerStepThrough] get { return myName; }
    }

    public IMetadataType Type
    {
      [DebuggerStepThrough] get { return null; }
    }

    public IMetadataTypeInfo DeclaringType
    {
      [DebuggerStepThrough] get { return myDeclaringType; }
    }

    /// <summary>
    /// No accessor is known, so Getter and Setter return null and OtherAccessors returns an empty
    /// array instead of null.
    /// </summary>
    public IMetadataMethod Getter
    {
      [DebuggerStepThrough] get { return null; }
    }

    public IMetadataMethod Setter
    {
      [DebuggerStepThrough] get { return null; }
    }

    public IMetadataMethod[] OtherAccessors
    {
      [DebuggerStepThrough] get { return EmptyArray<IMetadataMethod>.Instance; }
    }

    public bool IsSpecialName
    {
      [DebuggerStepThrough] get { return false; }
    }

    public override string ToString()
    {
      // The text has the form "UnresolvedMetadataProperty(Ns.T::P)".
      return "UnresolvedMetadataProperty(" + DeclaringType.FullyQualifiedName + "::" + Name + ")";
    }
  }
}
