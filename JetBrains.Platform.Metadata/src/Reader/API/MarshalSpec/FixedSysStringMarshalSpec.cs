namespace JetBrains.Metadata.Reader.API.MarshalSpec
{
  /// <summary>
  /// Marshal specification for marshalling fixed size sys-strings.
  /// </summary>
  public class FixedSysStringMarshalSpec : MarshalSpecBase
  {
    private readonly int mySize;

    /// <summary>
    /// Initializes a new instance of the <see cref="T:FixedSysStringMarshalSpec"/> class.
    /// </summary>
    /// <param name="size">The size.</param>
    public FixedSysStringMarshalSpec(int size)
      : base(NativeType.FIXEDSYSSTRING)
    {
      mySize = size;
    }

    /// <summary>
    /// Gets the size in bytes.
    /// </summary>
    public int Size
    {
      get { return mySize; }
    }

    /// <summary>
    /// Returns a <see cref="T:System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      // The text shows the size exactly as it was stored.
      return string.Format("FIXEDSYSSTRING Size={0}", mySize);
    }
  }
}
