/*
 * Popup context with no action manager whose layouter docks the popup to a fixed anchor. That
 * anchor is taken from the mouse position at the moment CreateLayouter is called.
 */
using JetBrains.DataFlow;
using JetBrains.UI.PopupLayout;

namespace JetBrains.UI.PopupWindowManager
{
  public class EmptyPopupWindowContext : PopupWindowContext
  {
    public EmptyPopupWindowContext (Lifetime lifetime) : base (lifetime, null)
    {
    }

    public override IPopupLayouter CreateLayouter (Lifetime lifetime)
    {
      return new DockingLayouter (lifetime, StaticAnchoringRect.FromCurrentMousePosition (lifetime));
    }
  }
}
