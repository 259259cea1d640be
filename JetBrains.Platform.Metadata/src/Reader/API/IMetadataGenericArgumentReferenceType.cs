namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A use of a generic parameter as a type.
  /// </summary>
  public interface IMetadataGenericArgumentReferenceType : IMetadataType
  {
    IMetadataGenericArgument Argument { get; }
  }
}
