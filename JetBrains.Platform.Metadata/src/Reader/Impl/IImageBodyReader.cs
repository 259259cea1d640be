using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Reads method bodies and field initial data from the image of an assembly.
  /// </summary>
  public interface IImageBodyReader : IMethodBodyReader
  {
    byte[] GetFieldInitialValue(IMetadataField field);
  }
}
