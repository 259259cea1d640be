using System;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.UI.PopupMenu.Impl;

namespace JetBrains.UI.PopupMenu
{
  /// <summary>
  /// The descriptor of a menu item.
  /// </summary>
  public class MenuItemDescriptor : IMenuItemDescriptor
  {
    /// <summary>
    /// The display text falls back to the stub text when ToString yields null or empty, so an item
    /// never shows a blank label.
    /// </summary>
    public MenuItemDescriptor([NotNull] object data)
    {
      if (data == null)
        throw new ArgumentNullException("data");

      string s = data.ToString();
      Text = !string.IsNullOrEmpty(s) ? s : JetPopupMenuItem.StubText;
    }

    /// <summary>
    /// The icon to be displayed along with the menu item.
    /// </summary>
    public IconId Icon { get; set; }

    /// <summary>
    /// The mnemonic shortcut for the menu item.
    /// </summary>
    public string Mnemonic { get; set; }

    /// <summary>
    /// The text that describes the keyboard shortcut for invoking the item.
    /// </summary>
    public RichText.RichText ShortcutText { get; set; }

    /// <summary>
    /// The style of the element.
    /// </summary>
    public MenuItemStyle Style { get; set; }

    /// <summary>
    /// Miscellaneous data object.
    /// </summary>
    public object Tag { get; set; }

    /// <summary>
    /// The icon displayed at the tail of menu item, when itself is hightlighted.
    /// </summary>
    public IconId TailGlyph { get; set; }

    /// <summary>
    /// The text of menu item.
    /// </summary>
    public RichText.RichText Text { get; set; }

    /// <summary>
    /// The tooltip to be associated with the menu item.
    /// </summary>
    public RichText.RichText Tooltip { get; set; }

    /// <summary>
    /// Writes a diagnostic XML dump of this item. Missing values are written as "Null" so that an
    /// unset value can be told apart from an empty one.
    /// </summary>
    public void DumpToXaml([NotNull] XmlWriter writer)
    {
      writer.WriteStartElement("MenuItemDescriptor");
      writer.WriteAttributeString("Icon", Icon != null ? Icon.ToString() : "Null");
      writer.WriteAttributeString("Mnemonic", Mnemonic ?? "Null");
      writer.WriteAttributeString("Style", Style.ToString());
      // A Tag's ToString may be arbitrary code; a failure there is written into the dump rather
      // than aborting it.
      try
      {
        writer.WriteAttributeString("Tag", Tag != null ? Tag.ToString() : "Null");
      }
      catch (Exception e)
      {
        writer.WriteAttributeString("Tag", "EXCEPTION: " + e.RenderException().Message);
      }

      // ReSharper disable ConditionIsAlwaysTrueOrFalse
      if (Text == null)
        writer.WriteAttributeString("Text", "Null");
      // Null rich-text values become "Null" attributes. Non-null ones become child elements
      // further down, because attributes must be written before any child element starts.
      if (Tooltip == null)
        writer.WriteAttributeString("Tooltip", "Null");
      if (ShortcutText == null)
        writer.WriteAttributeString("ShortcutText", "Null");
      if (Text != null)
      {
        writer.WriteStartElement("MenuItemDescriptor.Text");
        Text.Dump(writer);
        writer.WriteEndElement();
      }
      if (Tooltip != null)
      {
        writer.WriteStartElement("MenuItemDescriptor.Tooltip");
        Tooltip.Dump(writer);
        writer.WriteEndElement();
      }
      if (ShortcutText != null)
      {
        writer.WriteStartElement("MenuItemDescriptor.ShortcutText");
        ShortcutText.Dump(writer);
        writer.WriteEndElement();
      }
      // ReSharper restore ConditionIsAlwaysTrueOrFalse
      writer.WriteEndElement();
    }

    public override string ToString()
    {
      var builder = new StringBuilder();
      // Disposing the writer flushes it, so the builder is read only after the using block ends.
      using (XmlWriter writer = XmlWriter.Create(builder, XmlWriterEx.WriterSettings))
      {
        DumpToXaml(writer);
      }
      return builder.ToString();
    }
  }
}
