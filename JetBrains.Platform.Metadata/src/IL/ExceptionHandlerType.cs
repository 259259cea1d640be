namespace JetBrains.Metadata.IL
{
  /// <summary>Kind of an exception handling clause (ECMA-335 II.25.4.6).</summary>
  public enum ExceptionHandlerType
  {
    Catch = 0x0000,
    CatchWithFilter = 0x0001,
    Finally = 0x0002,
    Fault = 0x0004
  }
}
