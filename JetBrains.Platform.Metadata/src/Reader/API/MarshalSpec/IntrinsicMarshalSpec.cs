namespace JetBrains.Metadata.Reader.API.MarshalSpec
{
  /// <summary>
  /// Marshal specification for <see cref="T:NativeType"/> members which doesn't need any additional parameters.
  /// </summary>
  public class IntrinsicMarshalSpec : MarshalSpecBase
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="T:IntrinsicMarshalSpec"/> class.
    /// </summary>
    /// <param name="type">The native type to be marshalled.</param>
    public IntrinsicMarshalSpec(NativeType type)
      : base(type)
    {
    }

    /// <summary>
    /// Returns a <see cref="T:System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      // The text is just the native type name, since this spec has no parameters.
      return Type.ToString();
    }
  }
}
