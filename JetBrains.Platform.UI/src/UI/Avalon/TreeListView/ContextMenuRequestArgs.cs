/*
 * Carries the point, relative to the element that raised it, where a context menu was requested.
 */
using System.Windows;
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class ContextMenuRequestArgs
  {
    public ContextMenuRequestArgs(Point positionRelativeToSender)
    {
      LocationRelativeToSender = positionRelativeToSender;
    }

    public Point LocationRelativeToSender { get; private set; }
  }
}
