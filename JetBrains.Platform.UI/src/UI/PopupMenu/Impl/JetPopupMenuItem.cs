/*
 * Wraps an `IMenuItemDescriptor` as a popup menu item identified by a fixed key. The constructor
 * checks its arguments, stores the key, then calls `Init`. `Init` normalizes the descriptor's
 * values: text falls back to a stub, tooltip and shortcut default to empty, and expandable items
 * get a default tail glyph. Most state is exposed as read-only properties; `Mnemonic` is the one
 * settable value. `ToString` serializes the item as XML through `DumpToXaml`.
 */
using System;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.UI.Resources;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.UI.PopupMenu.Impl
{
  public class JetPopupMenuItem
  {
    /// <summary>
    /// Default tail glyph that `Init` gives expandable items whose descriptor supplies no tail
    /// glyph of its own.
    /// </summary>
    private static readonly IconId ourExpandableMenuItemTailGlyph = CommonThemedIcons.ExpandableMenuItemTailGlyph.Id;
    /// <summary>
    /// Copied from the descriptor's `Mnemonic`, separate from `myMnemonic`, which only the
    /// `Mnemonic` setter assigns.
    /// </summary>
    [CanBeNull]
    private string myManualMnemonic;
    protected RichText.RichText myDisplayName;
    protected IconId myIcon;
    protected readonly object myKey;
    protected char? myMnemonic;
    protected RichText.RichText myShortcutText;
    protected MenuItemStyle myStyle;
    protected object myTag;
    protected IconId myTailGlyph;
    protected RichText.RichText myTooltipText = "";

    /// <summary>
    /// The key is readonly and is later written by `DumpToXaml` without a null check, so it is
    /// rejected here when null.
    /// </summary>
    public JetPopupMenuItem([NotNull]object key, [NotNull]IMenuItemDescriptor descriptor)
    {
      if (key == null) throw new ArgumentNullException("key");
      if (descriptor == null) throw new ArgumentNullException("descriptor");
      myKey = key;
      Init(descriptor);
    }

    /// <summary>
    /// Replaces descriptor text that is null or has zero length, so `DisplayName` is never empty
    /// after `Init`.
    /// </summary>
    public static string StubText
    {
      get
      {
        return "Unnamed";
      }
    }

    public RichText.RichText DisplayName
    {
      get
      {
        return myDisplayName;
      }
    }

    public IconId Icon
    {
      get
      {
        return myIcon;
      }
    }

    public bool IsEnabled
    {
      get
      {
        return (Style & MenuItemStyle.Enabled) != 0;
      }
    }

    /// <summary>
    /// Expandable items count as actionable even when disabled, e.g. a disabled submenu header can
    /// still open.
    /// </summary>
    public bool IsWithActions
    {
      get
      {
        return IsEnabled || IsExpandable;
      }
    }

    public bool IsExpandable
    {
      get
      {
        return (Style & MenuItemStyle.CanExpand) != 0;
      }
    }

    public bool IsGroupHeader
    {
      get
      {
        return (Style & MenuItemStyle.GroupHeader) != 0;
      }
    }

    public bool IsSeparator
    {
      get
      {
        return (Style & MenuItemStyle.Separator) != 0;
      }
    }

    public object Key
    {
      get
      {
        return myKey;
      }
    }

    [CanBeNull]
    public string ManualMnemonic
    {
      get
      {
        return myManualMnemonic;
      }
    }

    public char? Mnemonic
    {
      get
      {
        return myMnemonic;
      }
      set
      {
        // Null clears the mnemonic. A character that `PreprocessMnemonic` would change is
        // rejected, so only already-normalized characters are stored.
        if (value != null && MnemonicStore.PreprocessMnemonic(value.Value) != value.Value)
        {
          throw new ArgumentOutOfRangeException("value", "The mnemonic character must be uppercase in the current UI culture.");
        }
        myMnemonic = value;
      }
    }

    public RichText.RichText ShortcutText
    {
      get
      {
        return myShortcutText;
      }
    }

    public MenuItemStyle Style
    {
      get
      {
        return myStyle;
      }
    }

    public object Tag
    {
      get
      {
        return myTag;
      }
    }

    public IconId TailGlyph
    {
      get
      {
        return myTailGlyph;
      }
    }

    public RichText.RichText TooltipText
    {
      get
      {
        return myTooltipText;
      }
    }

    /// <summary>
    /// Null mnemonic and icon are written as the literal "Null". The three rich texts go into
    /// nested child elements, each closed before the outer element.
    /// </summary>
    public void DumpToXaml(XmlWriter writer)
    {
      writer.WriteStartElement("JetPopupMenuItem");
      writer.WriteAttributeString("Mnemonic", Mnemonic != null ? Mnemonic.ToString() : "Null");
      writer.WriteAttributeString("Style", Style.ToString());
      writer.WriteAttributeString("Icon", Icon != null ? Icon.ToString() : "Null");
      writer.WriteAttributeString("Key", Key.ToString());
      writer.WriteStartElement("JetPopupMenuItem.DisplayName");
      DisplayName.Dump(writer);
      writer.WriteEndElement();
      writer.WriteStartElement("JetPopupMenuItem.ShortcutText");
      ShortcutText.Dump(writer);
      writer.WriteEndElement();
      writer.WriteStartElement("JetPopupMenuItem.TooltipText");
      TooltipText.Dump(writer);
      writer.WriteEndElement();
      writer.WriteEndElement();
    }

    protected void Init(IMenuItemDescriptor descriptor)
    {
      if (descriptor == null) throw new ArgumentNullException("descriptor");
      // Style is validated before any field is assigned, so an invalid style leaves the item's
      // fields as they were.
      MenuItemStyleValidator.AssertValid(descriptor.Style);
      myDisplayName = descriptor.Text ?? StubText;
      myStyle = descriptor.Style;
      myIcon = descriptor.Icon;
      myTailGlyph = descriptor.TailGlyph;
      myTooltipText = descriptor.Tooltip ?? "";
      myShortcutText = descriptor.ShortcutText ?? "";
      myManualMnemonic = descriptor.Mnemonic;
      // Covers text that is non-null but empty; the null case was handled by the `??` above.
      if (DisplayName.Length == 0)
      {
        myDisplayName = StubText;
      }

      myDisplayName = myDisplayName.Clone();
      myShortcutText = myShortcutText.Clone();

      // A custom tail glyph wins over the default one; the conflict is only logged. At this point
      // `myTag` is not yet assigned, so the logged dump is produced mid-initialization.
      if ((myStyle & MenuItemStyle.CanExpand) != 0)
      {
        if (myTailGlyph == null)
        {
          myTailGlyph = ourExpandableMenuItemTailGlyph;
        }
        else
        {
          Logger.LogError("Could not set the dropdown glyph for an expandable menu item because it already has a custom tail glyph. {0}", ToString());
        }
      }
      myTag = descriptor.Tag;
    }
    
    public override string ToString()
    {
      var result = new System.Text.StringBuilder();
      // Disposing the writer flushes it, so `result` is complete only after the `using` block
      // ends.
      using (var xmlWriter = XmlWriter.Create(result, XmlWriterEx.WriterSettings))
      {
        DumpToXaml(xmlWriter);    
      }
      return result.ToString();
    }
  }
}
