/*
 * Immutable value for one parameter's metadata: its name, index, owning method token, flags, and a
 * default value given as a raw element type byte plus its blob. Properties return the
 * constructor's arguments unchanged.
 */
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Access
{
  public struct ParamProperties
  {
    public ParamProperties(string name, uint index, MetadataToken methodToken,
      CorParamAttr paramFlags, byte valueElementType, IBlob value)
    {
      myName = name;
      myIndex = index;
      myMethodToken = methodToken;
      myParamFlags = paramFlags;
      myValueElementType = valueElementType;
      myValue = value;
    }

    public string Name
    {
      get { return myName; }
    }

    public uint Index
    {
      get { return myIndex; }
    }

    public MetadataToken MethodToken
    {
      get { return myMethodToken; }
    }

    public CorParamAttr ParamFlags
    {
      get { return myParamFlags; }
    }

    /// <summary>
    /// Raw byte, unlike FieldProperties, which takes an ElementType for its constant, so callers
    /// interpret it themselves.
    /// </summary>
    public byte ValueElementType
    {
      get { return myValueElementType; }
    }

    public IBlob Value
    {
      get { return myValue; }
    }

    private readonly uint myIndex;
    private readonly MetadataToken myMethodToken;
    private readonly string myName;
    private readonly CorParamAttr myParamFlags;
    private readonly byte myValueElementType;
    private readonly IBlob myValue;
  }
}
