using JetBrains.UI.Icons;
using JetBrains.Annotations;
using JetBrains.UI.RichText;

namespace JetBrains.UI.PopupMenu
{
  /// <summary>
  /// Presentation of one popup menu item. Only Text is non-null by contract; icon, mnemonic,
  /// shortcut, tag, tail glyph and tooltip may all be null. Style is a bitmask, e.g. Enabled |
  /// CanExpand.
  /// </summary>
  public interface IMenuItemDescriptor
  {
    /// <summary>
    /// gets or sets  menu item icon.
    /// </summary>
    [CanBeNull] IconId Icon { get; set; }

    /// <summary>
    /// gets or sets menu item mnemonics.
    /// </summary>
    [CanBeNull] string Mnemonic { get; set; }

    /// <summary>
    /// gets or sets shortcut rich text.
    /// </summary>
    [CanBeNull] RichText.RichText ShortcutText { get; set; }

    /// <summary>
    /// gets or sets the menu item style as a bitmask.
    /// </summary>
    MenuItemStyle Style { get; set; }

    /// <summary>
    /// Tagged object for the menu item
    /// </summary>
    [CanBeNull] object Tag { get; set; }

    /// <summary>
    /// Gets or sets the tail glyph
    /// </summary>
    [CanBeNull] IconId TailGlyph { get; set; }

    /// <summary>
    /// gets or sets menu item text.
    /// </summary>
    [NotNull] RichText.RichText Text { get; set; }

    /// <summary>
    /// A tooltip to be displayed when the item is active.
    /// </summary>
    [CanBeNull] RichText.RichText Tooltip { get; set; }
  }
}
