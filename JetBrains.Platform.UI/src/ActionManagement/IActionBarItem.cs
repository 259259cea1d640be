using System;
using JetBrains.Application.DataContext;
using JetBrains.UI.CrossFramework;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// Items are created per action and parent, so one action on two bars yields two items.
  /// </summary>
  public interface IActionBarItem
  {
    IActionBase Action { get; }

    /// <summary>
    /// The preferred display style of the action on this action bar.
    /// </summary>
    /// <value>The preferred display style.</value>
    /// <remarks>
    /// The method can be used by the action updater to indicate if the action
    /// should only be displayed with a text label, only with an image or with
    /// both a text label and an image. Note that this property can also be changed
    /// after the initial update. This is useful when some functionality cannot be
    /// displayed as an image and is instead displayed as a combo box on the toolbar.
    /// </remarks>
    [Obsolete(
      "Set ActionPresentation::DisplayStyle in action updater, or better (when implemented) define this in Actions.XML.")
    ]
    ActionBarItemDisplayStyle? PreferredDisplayStyle { get; set; }

    void Update(IDataContext context);
  }

  internal interface IActionBarItemFactory
  {
    /// <summary>
    /// The parent supplies PreferMenuItems and ShowDisabledItems. A bar can be the parent because
    /// IActionBar extends IActionItemParent.
    /// </summary>
    IActionBarItem CreateItem(ActionBarManager manager, IActionBar actionBar, IActionItemParent parent, IActionBase action);
  }
}
