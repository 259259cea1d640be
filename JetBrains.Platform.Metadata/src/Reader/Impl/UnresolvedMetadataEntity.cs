/*
 * Provides placeholder generic arguments and parameters for metadata that cannot be resolved,
 * returning fixed flags and generated names instead of values read from metadata. A generic
 * argument is identified by its index, its kind and whichever owner its constructor set, and
 * Equals and GetHashCode combine exactly those parts, so equal placeholders hash alike. A
 * parameter is identified by its declaring method and its generated name, and it takes that
 * method's assembly as its own. No field changes after construction.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Placeholder generic parameter for metadata that cannot be resolved; named "T&lt;n&gt;" for
  /// type parameters and "M&lt;n&gt;" otherwise, matching IL's ! and !! notation in ToString.
  /// </summary>
  public class UnresolvedGenericArgument : UnresolvedMetadataEntity, IMetadataGenericArgument
  {
    private readonly uint myIndex;
    private readonly GenericArgumentKind myKind;
    private readonly IMetadataTypeInfo myTypeOwner;
    /// <summary>
    /// Set only by the method-owner constructor; it stays null for the other two.
    /// </summary>
    private readonly IMetadataMethod myMethodOwner;


    #region IMetadataGenericArgument members

    public GenericArgumentKind Kind
    {
      get { return myKind; }
    }

    /// <summary>
    /// Unlike ToString, a kind other than Type never throws here; it simply falls to the "M"
    /// prefix.
    /// </summary>
    public string Name
    {
      get
      {
        if (myKind == GenericArgumentKind.Type)
          return "T" + Index;

        return "M" + Index;
      }
    }

    public uint Index
    {
      get { return myIndex; }
    }

    public IMetadataTypeInfo TypeOwner
    {
      get { return myTypeOwner; }
    }

    public IMetadataMethod MethodOwner
    {
      get { return myMethodOwner; }
    }

    public IMetadataType[] TypeConstraints
    {
      // Has no constraints: always an empty array.
      get { return EmptyArray<IMetadataClassType>.Instance; }
    }

    /// <summary>
    /// Fixed: a placeholder never reports co- or contravariance.
    /// </summary>
    public GenericArgumentAttributes Attributes
    {
      get { return GenericArgumentAttributes.NonVariant; }
    }

    #endregion

    /// <summary>
    /// Owner stays null; equality then relies on index and kind alone.
    /// </summary>
    public UnresolvedGenericArgument(uint index, GenericArgumentKind kind)
      : base(null)
    {
      // Kind is kept as given, so a value other than Type or Method makes ToString throw later.
      myIndex = index;
      myKind = kind;
    }

    /// <summary>
    /// The owner takes part in equality, so index 0 under two different type owners gives two
    /// unequal arguments.
    /// </summary>
    public UnresolvedGenericArgument(uint index, IMetadataTypeInfo typeOwner)
      : base(null)
    {
      myIndex = index;
      myKind = GenericArgumentKind.Type;
      myTypeOwner = typeOwner;
    }

    public UnresolvedGenericArgument(uint index, IMetadataMethod method)
      : base(null)
    {
      myIndex = index;
      myKind = GenericArgumentKind.Method;
      myMethodOwner = method;
    }

    /// <summary>
    /// Must stay in line with Equals: index, kind and whichever owners are set.
    /// </summary>
    public override int GetHashCode()
    {
      // The multiply-by-31 steps can exceed the int range; unchecked lets them wrap instead of
      // throwing in a checked build.
      unchecked
      {
        int hc = myIndex.GetHashCode();
        hc = hc*31 + myKind.GetHashCode();
        // Owners are mixed in only when set, in step with Equals, where two null owners count as
        // equal.
        if (myMethodOwner != null)
          hc = hc*31 + myMethodOwner.GetHashCode();
        if (myTypeOwner != null)
          hc = hc*31 + myTypeOwner.GetHashCode();
        return hc;
      }
    }

    public override string ToString()
    {
      switch (myKind)
      {
        case GenericArgumentKind.Method:
          // A null owner prints as nothing after "of", since string.Format writes null arguments
          // as empty.
          return string.Format("UnresolvedMethodGA(!!{0} of {1})", myIndex, myMethodOwner);
        case GenericArgumentKind.Type:
          return string.Format("UnresolvedTypeGA(!{0} of {1})", myIndex, myTypeOwner);
        default:
          // Only Type and Method kinds are expected; any other value throws here.
          throw new InvalidOperationException("Invalid generic argument kind: " + myKind);
      }
    }

    public override bool Equals(IMetadataEntity other)
    {
      var umga = other as UnresolvedGenericArgument;
      // Any other entity type, including a resolved generic argument, is never equal.
      if (umga == null)
        return false;
      return
        umga.myIndex == myIndex &&
        umga.Kind == myKind &&
        Equals(umga.myMethodOwner, myMethodOwner) &&
        Equals(umga.myTypeOwner, myTypeOwner);
    }
  }

  /// <summary>
  /// Placeholder parameter named "obj&lt;index&gt;", e.g. index 2 gives "obj2"; reports plain
  /// in-parameter defaults.
  /// </summary>
  public class UnresolvedParameter : UnresolvedMetadataEntity, IMetadataParameter
  {
    private readonly IMetadataType myType;
    private readonly IMetadataMethod myDeclaringMethod;
    /// <summary>
    /// Generated from the constructor's index; the index itself is not kept.
    /// </summary>
    private readonly string myName;

    public string Name
    {
      get { return myName; }
    }

    public IMetadataType Type
    {
      get { return myType; }
    }

    public IMetadataMethod DeclaringMethod
    {
      get { return myDeclaringMethod; }
    }

    public IBlob MarshalSpec
    {
      get { return null; }
    }

    /// <summary>
    /// Fixed flags: every placeholder is a plain in-parameter, never out, params or optional.
    /// </summary>
    public bool IsIn
    {
      get { return true; }
    }

    public bool IsOut
    {
      get { return false; }
    }

    public bool IsParamArray
    {
      get { return false; }
    }

    public bool IsOptional
    {
      get { return false; }
    }

    public bool HasMarshalSpec
    {
      get { return false; }
    }

    /// <summary>
    /// No default value is ever reported, so both default-value getters return null.
    /// </summary>
    public bool HasDefaultValue
    {
      get { return false; }
    }

    public object GetDefaultValue()
    {
      return null;
    }

    public IBlob GetDefaultValueBlob()
    {
      return null;
    }

    /// <summary>
    /// The index only feeds the generated name, so two parameters of one method with the same index
    /// compare equal whatever their types.
    /// </summary>
    public UnresolvedParameter([NotNull] IMetadataType type,
      [NotNull] IMetadataMethod declaringMethod, int index)
      : base(declaringMethod.Assembly)
    {
      if (type == null)
        throw new ArgumentNullException("type");
      if (declaringMethod == null)
        throw new ArgumentNullException("declaringMethod");

      myType = type;
      myDeclaringMethod = declaringMethod;
      myName = "obj" +  index;
    }

    /// <summary>
    /// Identity is the declaring method plus the generated name; the type does not take part.
    /// </summary>
    public override bool Equals(IMetadataEntity other)
    {
      var unresolvedParameter = other as UnresolvedParameter;
      return unresolvedParameter != null
        && myDeclaringMethod.Equals(unresolvedParameter.myDeclaringMethod)
        && myName.Equals(unresolvedParameter.myName);
    }

    /// <summary>
    /// Built from the same two parts that Equals compares, so equal parameters always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
      return myDeclaringMethod.GetHashCode()*31 + myName.GetHashCode();
    }

    public override string ToString()
    {
      return "UnresolvedParameter({0} of {1})".FormatEx(myName, myDeclaringMethod);
    }
  }
}
