using System;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// The return value of a method whose Param table has no row of sequence 0: only its signature
  /// type is known.
  /// </summary>
  public class UnresolvedReturnValue : UnresolvedMetadataEntity, IMetadataReturnValue
  {
    private readonly IMetadataMethod myDeclaringMethod;
    private readonly IMetadataType myType;

    public UnresolvedReturnValue([NotNull] IMetadataMethod declaringMethod, [NotNull] IMetadataType type)
      : base(declaringMethod.Assembly)
    {
      // A null declaringMethod needs no check here, because reading its Assembly in the base call
      // already throws.
      if (type == null)
        throw new ArgumentNullException("type");
      myDeclaringMethod = declaringMethod;
      myType = type;
    }

    public IMetadataMethod DeclaringMethod
    {
      get { return myDeclaringMethod; }
    }

    public IMetadataType Type
    {
      get { return myType; }
    }

    public bool HasMarshalSpec
    {
      get { return false; }
    }

    public IBlob MarshalSpec
    {
      get { return null; }
    }

    /// <summary>Identity is the declaring method.</summary>
    public override bool Equals(IMetadataEntity other)
    {
      // A method has at most one return value, so the type is not compared.
      var returnValue = other as UnresolvedReturnValue;
      return returnValue != null && myDeclaringMethod.Equals(returnValue.myDeclaringMethod);
    }

    public override int GetHashCode()
    {
      // This hashes the declaring method, matching Equals.
      return myDeclaringMethod.GetHashCode();
    }

    public override string ToString()
    {
      return "UnresolvedReturnValue(" + myDeclaringMethod + ")";
    }
  }
}
