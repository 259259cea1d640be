using JetBrains.UI.Application;

namespace JetBrains.UI.CommonControls
{
  /// <summary>
  /// Stub interface to support shared code.
  /// </summary>
  internal interface ITopLevelOwner
  {
    /// <summary>
    /// Tells whether the owner is a top-level window.
    /// </summary>
    bool GetTopLevel();
  }
}
