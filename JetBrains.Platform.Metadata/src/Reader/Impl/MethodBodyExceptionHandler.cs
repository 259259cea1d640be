/*
 * Holds one exception-handling clause of a method body as immutable data: the kind, the protected
 * try range, the handler range, a filter offset and the caught type. Each value is given by the
 * caller and returned unchanged.
 */
namespace JetBrains.Metadata.Reader.Impl
{
  using System.Diagnostics;

  using JetBrains.Annotations;
  using JetBrains.Metadata.IL;
  using JetBrains.Metadata.Reader.API;

  /// <summary>
  /// The debugger view shows the kind followed by the try and handler ranges as offset:length
  /// pairs.
  /// </summary>
  [DebuggerDisplay("{myType} {myTryOffset}:{myTryLength} {myHandlerOffset}:{myHandlerLength}")]
  internal class MethodBodyExceptionHandler : IMethodBodyExceptionHandler
  {
    /// <summary>
    /// Declared non-null, so consumers may read it without a null check for any clause kind.
    /// </summary>
    [NotNull] private readonly IMetadataType myCatchType;

    private readonly int myFilterOffset;
    private readonly int myTryLength;
    private readonly int myTryOffset;
    private readonly ExceptionHandlerType myType;
    private readonly int myHandlerLength;
    private readonly int myHandlerOffset;

    public MethodBodyExceptionHandler(ExceptionHandlerType type,
                                      int tryOffset,
                                      int tryLength,
                                      int filterOffset,
                                      [NotNull] IMetadataType catchType,
                                      int handlerOffset,
                                      int handlerLength)
    {
      myType = type;
      myHandlerLength = handlerLength;
      myHandlerOffset = handlerOffset;
      myCatchType = catchType;
      myFilterOffset = filterOffset;
      myTryLength = tryLength;
      myTryOffset = tryOffset;
    }

    public ExceptionHandlerType Type
    {
      get { return myType; }
    }

    public int HandlerLength
    {
      get { return myHandlerLength; }
    }

    public int HandlerOffset
    {
      get { return myHandlerOffset; }
    }

    public IMetadataType CatchType
    {
      get { return myCatchType; }
    }

    /// <summary>
    /// Stored for every clause kind; its meaning depends on the handler type.
    /// </summary>
    public int FilterOffset
    {
      get { return myFilterOffset; }
    }

    public int TryLength
    {
      get { return myTryLength; }
    }

    public int TryOffset
    {
      get { return myTryOffset; }
    }
  }
}
