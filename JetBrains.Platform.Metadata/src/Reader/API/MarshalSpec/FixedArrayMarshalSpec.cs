namespace JetBrains.Metadata.Reader.API.MarshalSpec
{
  /// <summary>
  /// Marshal specification for fixed size arrays.
  /// </summary>
  public class FixedArrayMarshalSpec : MarshalSpecBase
  {
    private readonly NativeType myElementType;
    private readonly int myNumElem;

    /// <summary>
    /// Initializes a new instance of the <see cref="T:FixedArrayMarshalSpec"/> class.
    /// </summary>
    /// <param name="elementType">Element type.</param>
    /// <param name="numElem">The number elements in the array.</param>
    public FixedArrayMarshalSpec(NativeType elementType, int numElem)
      : base(NativeType.FIXEDARRAY)
    {
      myNumElem = numElem;
      myElementType = elementType;
    }

    /// <summary>
    /// Gets the element type.
    /// </summary>
    /// <value>The type of the element.</value>
    public NativeType ElementType
    {
      get { return myElementType; }
    }

    /// <summary>
    /// Gets the number elements in the array.
    /// </summary>
    public int NumElem
    {
      get { return myNumElem; }
    }

    /// <summary>
    /// Returns a <see cref="T:System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      return string.Format("FIXEDARRAY ElementType={0} NumElem={1}", myElementType, myNumElem);
    }
  }
}
