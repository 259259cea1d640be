namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  /// <summary>
  /// This interface controls whether the view should operate using a new view
  /// sorting or/and filtering predicates. Descendants will be notified on column
  /// sort order change, and filtering predicate change.
  /// </summary>
  public interface IFilterSortController
  {
    /// <summary>
    /// Supports sort.
    /// </summary>
    /// <returns> <c>True </c> if sorting is enabled,
    /// <c>false </c> if there should be no interaction between the grid and this implementation. </returns>
    bool SupportsSort();

    /// <summary>
    /// Applies the sort order to the view.
    /// </summary>
    /// <param name="sortDescriptor"> The sort descriptor, containing comparators of any amount.</param>
    /// <param name="sortOrder"> The sort order (Ascending / Descending). Note that now Desceding never uses comparator, just inverted Ascending via <c>Comparer.Invert</c>-</param>
    void ApplySort(ISortDescriptor sortDescriptor, SortOrder sortOrder);

    /// <summary>
    /// Removes the sort.
    /// </summary>
    void RemoveSort();

    /// <summary>
    /// Supports filter.
    /// </summary>
    /// <returns>
    /// <c>True </c> if filtering is enabled,
    /// <c>false </c> if there should be no interaction between the grid and this implementation.
    /// </returns>
    bool SupportsFilter();

    /// <summary>
    /// Applies the filter to the view.
    /// In current implementation <paramref name="filterDescriptor"/> is not null.
    /// </summary>
    /// <param name="filterDescriptor"> The filter predicate. </param>
    void ApplyFilter(IFilterDescriptor filterDescriptor);

    /// <summary>
    /// Removes the filter.
    /// </summary>
    void RemoveFilter();
  }
}
