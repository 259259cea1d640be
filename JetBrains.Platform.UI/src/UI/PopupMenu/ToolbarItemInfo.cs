/*
 * Holds a toolbar item's state: presentation and checked flag in observable properties, a fixed
 * tooltip and shortcut, and a Clicked signal that carries the menu document. The constructor seeds
 * the properties and, when a handler is given, subscribes it to Clicked.
 */
using System;
using System.Windows.Forms;
using JetBrains.DataFlow;
using JetBrains.Annotations;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.CommonControls;
using JetBrains.UI.RichText;

namespace JetBrains.UI.PopupMenu
{
  public class ToolbarItemInfo : IToolBarItemInfo
  {
    private readonly Keys myShortcut;
    private readonly RichText.RichText myTooltipText;
    private readonly ISignal<JetPopupMenuDoc> myClicked = new Signal<JetPopupMenuDoc>("Clicked");
    [NotNull] private readonly IProperty<bool> myIsChecked = new Property<bool>("IsChecked");
    private readonly IProperty<IPresentableItem> myPresentation = new Property<IPresentableItem>("Presentation");

    public ToolbarItemInfo([CanBeNull] IPresentableItem presentation,
      [CanBeNull] RichText.RichText tooltiptext, Keys shortcut, bool @checked,
      [CanBeNull] Action<JetPopupMenuDoc> clickHandler)
    {
      // Presentation may be null; it is stored as the property value without checks.
      Presentation.Value = presentation;
      myTooltipText = tooltiptext;
      myShortcut = shortcut;
      IsChecked.Value = @checked;
      // The handler is advised without a lifetime argument; a null handler leaves Clicked with no
      // subscriber.
      if (clickHandler != null)
        Clicked.Advise(clickHandler);
    }

    /// <summary>
    /// Passes a null handler, so Clicked starts with no subscribers; the cast gives the null its
    /// delegate type.
    /// </summary>
    public ToolbarItemInfo([CanBeNull] IPresentableItem presentation, [CanBeNull] RichText.RichText tooltiptext, Keys shortcut, bool @checked)
      : this(presentation, tooltiptext, shortcut, @checked, (Action<JetPopupMenuDoc>) null)
    {
    }

    public ISignal<JetPopupMenuDoc> Clicked
    {
      get { return myClicked; }
    }

    public IProperty<bool> IsChecked
    {
      get { return myIsChecked; }
    }

    public IProperty<IPresentableItem> Presentation
    {
      get { return myPresentation; }
    }

    public Keys Shortcut
    {
      get { return myShortcut; }
    }

    public RichText.RichText TooltipText
    {
      get { return myTooltipText; }
    }
  }
}
