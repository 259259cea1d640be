namespace JetBrains.Metadata.Reader.API.MarshalSpec
{
  /// <summary>
  /// A decoded marshalling descriptor (FieldMarshal blob, ECMA-335 II.23.4).
  /// </summary>
  public interface IMarshalSpec
  {
    NativeType Type { get; }
  }
}
