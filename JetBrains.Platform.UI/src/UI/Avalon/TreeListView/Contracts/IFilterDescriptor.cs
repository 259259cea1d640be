using JetBrains.Annotations;

// ReSharper disable InheritdocConsiderUsage
namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  /// <summary>
  /// This interface describes filter implementation. It can be lightweight lambda,
  /// filter with UI or another sophisticated stuff.
  /// </summary>
  /// <remarks>
  /// No need to implement it from scratch. Check derivatives first.
  /// </remarks>
  public interface IFilterDescriptor
  {
    /// <summary>
    /// This method must answer whether this<paramref name="target"/> must be filtered out.
    /// </summary>
    /// <param name="target">An item to tell filter passability of.</param>
    /// <returns><c>true</c> if the target passes the filter.</returns>
    bool PassesFilter([NotNull] object target);
  }
}
