namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  /// <summary>
  /// It seems that Desceding never uses provided comparator. Just inverted Ascending via <code>Comparer.Inverse</code>
  /// </summary>
  public enum SortOrder
  {
    /// <summary>
    /// The values +1 and -1 can multiply a comparison result to reverse the order.
    /// </summary>
    Ascending = 1,
    Descending = -1,
  }
}
