using System;

namespace JetBrains.Metadata.Reader.API.MarshalSpec
{
  /// <summary>
  /// Marshal specification for marshalling with custome marshaller.
  /// </summary>
  public class CustomMarshalerMarshalSpec : MarshalSpecBase
  {
    private readonly string myCookie;
    private readonly Guid myGuid;
    private readonly string myManagedType;
    private readonly string myUnmanagedType;

    /// <summary>
    /// Initializes a new instance of the <see cref="T:CustomMarshalerMarshalSpec"/> class.
    /// </summary>
    /// <param name="guid">The GUID of the custom marshaler's implementation.</param>
    /// <param name="unmanagedType">A string containing additional information about the unmanaged type being marshalled.</param>
    /// <param name="managedType">Specifies the assembly-qualified name of the custom marshaler's implementation.</param>
    /// <param name="cookie">Another parameter passed on to the custom marshaler.</param>
    public CustomMarshalerMarshalSpec(Guid guid, string unmanagedType, string managedType, string cookie)
      : base(NativeType.CUSTOMMARSHALER)
    {
      myGuid = guid;
      myCookie = cookie;
      myManagedType = managedType;
      myUnmanagedType = unmanagedType;
    }

    /// <summary>
    /// Gets another parameter passed on to the custom marshaler.
    /// </summary>
    public string Cookie
    {
      get { return myCookie; }
    }

    /// <summary>
    /// Gets the managed type of the custom marshaler's implementation (Assembly-qualified type name).
    /// </summary>
    public string ManagedType
    {
      get { return myManagedType; }
    }

    /// <summary>
    /// Gets the unmanaged type, if any, the user has specified to further disambiguate the unmanaged type.
    /// </summary>
    public string UnmanagedType
    {
      get { return myUnmanagedType; }
    }

    /// <summary>
    /// Gets the GUID of the custom marshaler's implementation.
    /// </summary>
    public Guid Guid
    {
      get { return myGuid; }
    }

    /// <summary>
    /// Returns a <see cref="T:System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      // The "B" format prints the GUID in braces.
      return string.Format("CUSTOMMARSHALER GUID={0} UnmanagedType={1} ManagedType={2} Cookie={3}",
        myGuid.ToString("B"), myUnmanagedType, myManagedType, myCookie);
    }
  }
}
