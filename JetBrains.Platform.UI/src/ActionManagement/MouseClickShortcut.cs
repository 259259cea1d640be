/*
 * Immutable mouse-click shortcut that pairs KeyboardModifiers with MouseButtons. It has value
 * equality, parses text such as "Control+Shift+Left", and its ToString output follows the same
 * modifiers-then-buttons shape. It reports no keyboard chords.
 */
using System;
using System.Windows.Forms;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  public class MouseClickShortcut : ActionShortcut
  {
    private readonly KeyboardModifiers myModifiers;
    private readonly MouseButtons myButtons;

    public KeyboardModifiers Modifiers
    {
      get { return myModifiers; }
    }

    public MouseButtons Buttons
    {
      get { return myButtons; }
    }

    public MouseClickShortcut(KeyboardModifiers modifiers, MouseButtons buttons)
    {
      myModifiers = modifiers;
      myButtons = buttons;
    }

    public override bool Equals(object obj)
    {
      if (this == obj)
        return true;

      var second = obj as MouseClickShortcut;
      if (second == null)
        return false;

      // Static object.Equals compares the boxed enum values, so two instances with the same
      // modifiers and buttons are equal.
      return Equals(myModifiers, second.myModifiers) &&
             Equals(myButtons, second.myButtons);
    }

    public override int GetHashCode()
    {
      return myModifiers.GetHashCode() +
             29 * myButtons.GetHashCode();
    }

    /// <summary>
    /// Each '+'-separated segment before the last is OR-ed into the modifiers, and the last names
    /// the buttons. Only ArgumentException from the conversion becomes InternalErrorException;
    /// other exceptions propagate.
    /// </summary>
    public static MouseClickShortcut Parse(string s)
    {
      var modifier = KeyboardModifiers.None;

      while (true)
      {
        var chordPos = s.IndexOf('+');
        if (chordPos == -1)
        {
          var buttons = ParseButtons(s);
          return new MouseClickShortcut(modifier, buttons);
        }

        var part = s.Substring(0, chordPos);
        try
        {
          modifier |= part.ToEnum<KeyboardModifiers>(false);
        }
        catch (ArgumentException)
        {
          throw new InternalErrorException(string.Format("Invalid keyboard modifier '{0}'", part));
        }

        s = s.Substring(chordPos + 1);
      }
    }

    private static MouseButtons ParseButtons(string s)
    {
      // These names are exact and case-sensitive. "Any" means left, right or middle, and "AnyX"
      // adds both extra buttons. Other text goes through the MouseButtons enum.
      if (s == "Any")
        return MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle;

      if (s == "AnyX")
        return MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle
               | MouseButtons.XButton1 | MouseButtons.XButton2;

      var button = MouseButtons.None;
      try
      {
        button = s.ToEnum<MouseButtons>(false);
      }
      catch (ArgumentException)
      {
        throw new InternalErrorException(string.Format("Invalid keyboard modifier '{0}'", s));
      }
      return button;
    }

    public override string ToString()
    {
      return myModifiers + "+" + myButtons;
    }

    public override KeyboardShortcut[] KeyboardShortcuts
    {
      // Empty, so a mouse shortcut contributes no keyboard chords.
      get { return EmptyArray<KeyboardShortcut>.Instance; }
    }
  }
}
