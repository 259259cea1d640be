namespace JetBrains.Util
{
  /// <summary>
  /// The outcome of an operation.
  /// </summary>
  public enum OperationResultType
  {
    Success,
    Fail
  }
}
