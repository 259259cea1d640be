/*
 * A menu item descriptor that carries Executed and Expanded signals and starts out enabled. It
 * also has a factory for separators and a way to copy its presentation onto another descriptor.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;

namespace JetBrains.UI.PopupMenu
{
  /// <summary>
  /// A standard menu item with no special behavior.
  /// </summary>
  public class SimpleMenuItem : MenuItemDescriptor
  {
    [NotNull] public readonly ISimpleSignal Executed;
    [NotNull] public readonly ISignal<ItemExpandedEventArgs> Expanded;

    public SimpleMenuItem()
      : this("Menu Item", null, null)
    {}

    public SimpleMenuItem([NotNull] RichText.RichText text, [CanBeNull] Action FOnExecute)
      : this(text, null, FOnExecute)
    {}

    public SimpleMenuItem([NotNull] RichText.RichText text,
      [CanBeNull] IconId icon,
      [CanBeNull] Action FOnExecute)
      : base(text)
    {
      if (text == null)
        throw new ArgumentNullException("text");

      // The base constructor stores the text's string form; assigning the rich text back keeps its
      // styles, such as bold.
      Text = text;
      this.Icon = icon;

      // The signals and the optional handler are bound to the eternal lifetime, so no lifetime
      // ever removes the handler.
      Lifetime lifetime = EternalLifetime.Instance;
      Expanded = new Signal<ItemExpandedEventArgs>(lifetime, "Expanded");
      Executed = new SimpleSignal(lifetime, "Executed");

      if (FOnExecute != null)
        Executed.Advise(lifetime, FOnExecute);

      Style = MenuItemStyle.Enabled;
    }

    public static SimpleMenuItem CreateSeparator()
    {
      // Starts from the default item, then replaces Enabled with Separator, a pair that
      // MenuItemStyleValidator rejects together.
      return new SimpleMenuItem {Style = MenuItemStyle.Separator};
    }

    internal void Describe(IMenuItemDescriptor descriptor)
    {
      descriptor.Icon = Icon;
      descriptor.Mnemonic = Mnemonic;
      descriptor.ShortcutText = ShortcutText;
      descriptor.Style = Style;
      descriptor.Tag = Tag;
      descriptor.Text = Text;
      descriptor.Tooltip = Tooltip;
    }
  }
}
