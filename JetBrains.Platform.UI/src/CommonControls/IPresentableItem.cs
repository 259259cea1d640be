using JetBrains.Annotations;
using JetBrains.UI.RichText;

namespace JetBrains.CommonControls
{
  /// <summary>
  /// A single item that can be displayed in controls like lists or trees.
  /// </summary>
  public interface IPresentableItem
  {
    /// <summary>
    /// RichText and Images are marked never null, so Clear has to leave them as empty values and
    /// not null.
    /// </summary>
    void Clear();
    [NotNull]
    RichText RichText { get; set; }
    [NotNull]
    PresentableItemImageCollection Images { get; }
  }
}
