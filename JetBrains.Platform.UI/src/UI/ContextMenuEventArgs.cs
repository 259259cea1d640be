using System;
using System.Drawing;

namespace JetBrains.UI
{
  /// <summary>
  /// Carries where a context menu should appear and whether it came from the mouse; both values are
  /// fixed at construction.
  /// </summary>
  public class ContextMenuEventArgs : EventArgs
  {
    /// <summary>
    /// Creates new instance of context menu event arguments.
    /// </summary>
    /// <param name="location">Location on the screen where menu should be popped up.</param>
    public ContextMenuEventArgs(Point location, bool mouseEvent)
    {
      Location = location;
      MouseEvent = mouseEvent;
    }

    /// <summary>
    /// Gets location on the screen where menu should be popped up.
    /// If mouseEvent is false, this property is set to the value of the text cursor position 
    /// within the shell area, converted into the screen coordinate system.
    /// </summary>
    public Point Location
    {
      get;
      private set;
    }

    /// <summary>
    /// Returns whether context menu was invoked by mouse or keyboard.
    /// </summary>
    public bool MouseEvent
    {
      get;
      private set;
    }
  }
}
