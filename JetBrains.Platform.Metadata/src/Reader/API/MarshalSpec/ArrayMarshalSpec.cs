namespace JetBrains.Metadata.Reader.API.MarshalSpec
{
  /// <summary>
  /// Marshal specification for arrays.
  /// </summary>
  public class ArrayMarshalSpec : MarshalSpecBase
  {
    private readonly NativeType myElementType;
    private readonly int myNumElem;
    private readonly int myParamNum;

    /// <summary>
    /// Initializes a new instance of the <see cref="T:ArrayMarshalSpec"/> class.
    /// </summary>
    /// <param name="elementType">Element type of the array.</param>
    /// <param name="paramNum">Another parameter that specifies the size of the array (optional)</param>
    /// <param name="numElem">Additional element (optional).</param>
    public ArrayMarshalSpec(NativeType elementType, int paramNum, int numElem)
      : base(NativeType.ARRAY)
    {
      myNumElem = numElem;
      myParamNum = paramNum;
      myElementType = elementType;
    }

    /// <summary>
    /// Gets the element type of the array.
    /// </summary>
    /// <value>The type of the element.</value>
    public NativeType ElementType
    {
      get { return myElementType; }
    }

    /// <summary>
    /// Gets the another parameter that specifies the size of the array (optional).
    /// </summary>
    public int ParamNum
    {
      get { return myParamNum; }
    }

    /// <summary>
    /// Gets the additional element (optional).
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
      return string.Format("ARRAY ElementType={0} ParamNum={1} NumElem={2}", myElementType, myParamNum, myNumElem);
    }
  }
}
