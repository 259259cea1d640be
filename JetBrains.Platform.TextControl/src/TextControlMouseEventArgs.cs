/*
 * Carries a mouse event's text control, screen point and key-and-button mask, plus an IsHandled
 * flag that handlers can set. When no mask is passed, the constructor samples the live state of
 * Ctrl, Shift and the three mouse buttons. One factory builds arguments from the current cursor
 * position. The other returns them only if that position lies inside the control's viewport, and
 * otherwise null.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.CrossFramework;

namespace JetBrains.TextControl
{
  public class TextControlMouseEventArgs : EventArgs
  {
    public bool IsHandled;
    public readonly KeyStateMasks KeysAndButtons;
    public readonly System.Drawing.Point ScreenPosition;
    [NotNull]
    public readonly ITextControl TextControl;


    public TextControlMouseEventArgs([NotNull]ITextControl textcontrol, System.Drawing.Point ptScreen)
      :this(textcontrol, null,ptScreen)
    {}

    public  TextControlMouseEventArgs([NotNull]ITextControl textcontrol, KeyStateMasks? keysnbuttons, System.Drawing.Point ptScreen)
    {
      if (textcontrol == null) throw new ArgumentNullException("textcontrol");
      TextControl = textcontrol;
      ScreenPosition = ptScreen;
      if (keysnbuttons == null)
      {
        var keyStates = default(KeyStateMasks);
        // GetKeyState returns a negative value while a key is down, so each pressed key sets its
        // flag; e.g. holding Ctrl and the left button gives MK_CONTROL | MK_LBUTTON.
        if (User32Dll.GetKeyState(VirtualKeys.VK_CONTROL) < 0)      keyStates |= KeyStateMasks.MK_CONTROL;
        if (User32Dll.GetKeyState(VirtualKeys.VK_SHIFT) < 0)        keyStates |= KeyStateMasks.MK_SHIFT;
        if (User32Dll.GetKeyState(VirtualKeys.VK_LBUTTON) < 0)      keyStates |= KeyStateMasks.MK_LBUTTON;
        if (User32Dll.GetKeyState(VirtualKeys.VK_RBUTTON) < 0)      keyStates |= KeyStateMasks.MK_RBUTTON;
        if (User32Dll.GetKeyState(VirtualKeys.VK_MBUTTON) < 0)      keyStates |= KeyStateMasks.MK_MBUTTON;

        KeysAndButtons = keyStates;
      }
      else KeysAndButtons = (KeyStateMasks)keysnbuttons;
    }

    [NotNull]
    public static TextControlMouseEventArgs FromCurrentPositionAndState([NotNull] ITextControl tc)
    {
      if (tc == null)
        throw new ArgumentNullException("tc");
      POINT point = User32Dll.Helpers.GetCursorInfo();
      return new TextControlMouseEventArgs(tc, point);
    }
    [CanBeNull]
    public static TextControlMouseEventArgs FromCurrentPositionAndStateIfOverTextControl([NotNull] ITextControl tc)
    {
      if (tc == null)
        throw new ArgumentNullException("tc");

      var args = FromCurrentPositionAndState(tc);
      return Lifetimes.Using(lifetime =>
      {
        // The viewport anchor lives only inside Lifetimes.Using, so it is released once the test
        // returns.
        var rect = tc.Window.CreateViewportAnchor(lifetime).Rectangle.Value;
        return rect.Contains(args.ScreenPosition.ToAvalonPoint96()) ?  args : null;
      });
    }
  }
}
