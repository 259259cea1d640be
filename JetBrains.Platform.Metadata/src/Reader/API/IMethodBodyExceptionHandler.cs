using JetBrains.Metadata.IL;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// An exception handling clause of a method body.
  /// </summary>
  public interface IMethodBodyExceptionHandler
  {
    ExceptionHandlerType Type { get; }
    int HandlerLength { get; }
    int HandlerOffset { get; }
    IMetadataType CatchType { get; }
    int FilterOffset { get; }
    int TryLength { get; }
    int TryOffset { get; }
  }
}
