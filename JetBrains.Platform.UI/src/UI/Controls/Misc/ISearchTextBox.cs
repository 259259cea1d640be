using System.Windows.Controls;

namespace JetBrains.UI.Controls.Misc {
  /// <summary>
  /// Mode determines how search is call, if instant or with delayed search interval handling. 
  /// </summary>
  public enum SearchMode {
    /// <summary>
    /// Instant searches on each change; Delayed waits for an interval before searching.
    /// </summary>
    Instant = 0,
    Delayed = 1
  }

  /// <summary>
  /// ASearchBox instant search handler event.
  /// </summary>
  public delegate void SearchEventHandler(object sender, SearchEventArgs args);
}
