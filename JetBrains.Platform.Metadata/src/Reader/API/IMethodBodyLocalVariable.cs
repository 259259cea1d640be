namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A local variable of a method body.
  /// </summary>
  public interface IMethodBodyLocalVariable
  {
    IMetadataMethod Method { get; }
    int Index { get; }
    IMetadataType Type { get; }
    bool Pinned { get; }
  }
}
