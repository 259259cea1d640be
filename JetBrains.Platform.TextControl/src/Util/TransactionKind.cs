namespace JetBrains.TextControl.Util
{
  /// <summary>
  /// Scope of a transaction on the text control.
  /// </summary>
  public enum TransactionKind
  {
    /// <summary>
    /// Default transaction.
    /// </summary>
    Default,
    /// <summary>
    /// Stricter transaction than the default.
    /// </summary>
    Strict,
    /// <summary>
    /// Global transaction.
    /// </summary>
    Global
  }
}
