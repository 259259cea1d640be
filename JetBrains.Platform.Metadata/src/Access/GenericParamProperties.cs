/*
 * Immutable value describing one generic parameter: its name, its index, the token of its owner,
 * its attribute flags and the tokens of its constraints. Properties return the constructor's
 * arguments unchanged.
 */
namespace JetBrains.Metadata.Access
{
  public struct GenericParamProperties
  {
    public GenericParamProperties(string name, uint paramIndex, MetadataToken ownerToken, CorGenericParamAttr attributes, MetadataToken[] constraints)
    {
      myName = name;
      myParamIndex = paramIndex;
      myOwnerToken = ownerToken;
      myGenericParamAttributes = attributes;
      myConstraints = constraints;
    }

    public string Name
    {
      get { return myName; }
    }

    public uint ParamIndex
    {
      get { return myParamIndex; }
    }

    public MetadataToken OwnerToken
    {
      get { return myOwnerToken; }
    }

    public CorGenericParamAttr GenericParamAttributes
    {
      get { return myGenericParamAttributes; }
    }

    /// <summary>
    /// Returns the stored array, not a copy, so changes to its elements are visible through every
    /// copy of this struct.
    /// </summary>
    public MetadataToken[] Constraints
    {
      get { return myConstraints; }
    }

    #region Data members
    private readonly MetadataToken[] myConstraints;
    private readonly CorGenericParamAttr myGenericParamAttributes;
    private readonly string myName;
    private readonly MetadataToken myOwnerToken;
    private readonly uint myParamIndex;
    #endregion
  }
}
