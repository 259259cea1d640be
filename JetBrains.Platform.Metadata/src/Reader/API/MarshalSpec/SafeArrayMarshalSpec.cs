namespace JetBrains.Metadata.Reader.API.MarshalSpec
{
  /// <summary>
  /// Marshal specification for safe arrays.
  /// </summary>
  public class SafeArrayMarshalSpec : MarshalSpecBase
  {
    private readonly VariantType myElementType;

    /// <summary>
    /// Initializes a new instance of the <see cref="T:SafeArrayMarshalSpec"/> class.
    /// </summary>
    /// <param name="elementType">Type of the element.</param>
    public SafeArrayMarshalSpec(VariantType elementType)
      : base(NativeType.SAFEARRAY)
    {
      myElementType = elementType;
    }

    /// <summary>
    /// Gets the type of the element.
    /// </summary>
    public VariantType ElementType
    {
      get { return myElementType; }
    }

    /// <summary>
    /// Returns a <see cref="T:System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      return string.Format("SAFEARRAY ElementType={0}", myElementType);
    }
  }
}
