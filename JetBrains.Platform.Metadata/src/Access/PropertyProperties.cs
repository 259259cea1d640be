/*
 * Immutable value holding one property's metadata: its name, declaring type token, flags,
 * signature blob, the tokens of its getter and setter, and any further associated method tokens.
 * Each property returns the matching constructor argument as is.
 */
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Access
{
  public struct PropertyProperties
  {
    public PropertyProperties(string name, MetadataToken declaringTypeToken,
                              CorPropertyAttr propertyFlags, IBlob signature,
                              MetadataToken getter, MetadataToken setter,
                              MetadataToken[] otherMethods)
    {
      myName = name;
      myDeclaringTypeToken = declaringTypeToken;
      myPropertyFlags = propertyFlags;
      mySignature = signature;
      myGetter = getter;
      mySetter = setter;
      myOtherMethods = otherMethods;
    }

    public string Name
    {
      get { return myName; }
    }

    public MetadataToken DeclaringTypeToken
    {
      get { return myDeclaringTypeToken; }
    }

    public CorPropertyAttr PropertyFlags
    {
      get { return myPropertyFlags; }
    }

    public IBlob Signature
    {
      get { return mySignature; }
    }

    public MetadataToken Getter
    {
      get { return myGetter; }
    }

    public MetadataToken Setter
    {
      get { return mySetter; }
    }

    /// <summary>
    /// Returns the stored array itself, so changes to its elements show through every copy of this
    /// struct; it is null if null was passed or if the struct is default.
    /// </summary>
    public MetadataToken[] OtherMethods
    {
      get { return myOtherMethods; }
    }

    private readonly MetadataToken myDeclaringTypeToken;
    private readonly MetadataToken myGetter;
    private readonly string myName;
    private readonly MetadataToken[] myOtherMethods;
    private readonly CorPropertyAttr myPropertyFlags;
    private readonly MetadataToken mySetter;
    private readonly IBlob mySignature;
  }
}
