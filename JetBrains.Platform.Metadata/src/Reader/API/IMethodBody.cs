using JetBrains.Metadata.IL;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// The decoded IL body of a method.
  /// </summary>
  public interface IMethodBody
  {
    IMetadataMethod Method { get; }
    Instruction[] Instructions { get; }
    IMethodBodyExceptionHandler[] ExceptionHandlers { get; }
    IMethodBodyLocalVariable[] LocalVariables { get; }
    int MaxStack { get; }
  }
}
