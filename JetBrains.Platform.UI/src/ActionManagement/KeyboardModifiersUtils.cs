/*
 * Converts Windows Forms key data into KeyboardModifiers flags and compares modifier sets in which
 * a generic Alt, Control or Shift stands for the key on either side. Two pairs of parallel arrays
 * tie each Keys value to its modifier flag by index, and FetchModifiers relies on them. Match
 * consumes generic flags before comparing. GenericModifiers uses DependentModifiers to list the
 * more general forms of a side-specific set.
 */
using System.Windows.Forms;
using System.Collections.Generic;


namespace JetBrains.ActionManagement
{
  public static class KeyboardModifiersUtils
  {
    /// <summary>
    /// Parallel to Modifiers: entry i of one array matches entry i of the other, so both must keep
    /// the same order and length.
    /// </summary>
    public static readonly Keys[] ModifierKeys = new[]
                                                   {
                                                     Keys.LMenu, Keys.RMenu, Keys.LShiftKey, Keys.RShiftKey,
                                                     Keys.LControlKey, Keys.RControlKey
                                                   };

    public static readonly KeyboardModifiers[] Modifiers = new[]
                                                             {
                                                               KeyboardModifiers.AltLeft, KeyboardModifiers.AltRight,
                                                               KeyboardModifiers.ShiftLeft, KeyboardModifiers.ShiftRight,
                                                               KeyboardModifiers.ControlLeft, KeyboardModifiers.ControlRight
                                                             };

    /// <summary>
    /// Parallel to ModifierMasks in the same way, in the order Alt, Control, Shift.
    /// </summary>
    public static readonly Keys[] ModifierKeysMasks = new[]
                                                        {
                                                          Keys.Alt, Keys.Control, Keys.Shift
                                                        };
    public static readonly KeyboardModifiers[] ModifierMasks = new[]
                                                                 {
                                                                   KeyboardModifiers.Alt, KeyboardModifiers.Control, KeyboardModifiers.Shift
                                                                 };
    /// <summary>
    /// Splits keys in place: on return keys holds only the key code, and the modifier bits come
    /// back as flags.
    /// </summary>
    public static KeyboardModifiers FetchModifiers(ref Keys keys)
    {
      KeyboardModifiers modifiers = KeyboardModifiers.None;

      // first lets see if Shift, Control, or Alt are pressed
      Keys tmpModifiers = keys & Keys.Modifiers;

      keys &= Keys.KeyCode;

      // Walks the masks from the end and stops early once every modifier bit is consumed; e.g.
      // Control | A yields Control and leaves keys as A.
      for (int i = ModifierKeysMasks.Length; tmpModifiers != Keys.None && i-- > 0; )
      {
        if ((tmpModifiers & ModifierKeysMasks[i]) != 0)
        {
          tmpModifiers &= ~ModifierKeysMasks[i];
          modifiers |= ModifierMasks[i];
        }
      }

      // A key code that is itself a side-specific modifier key, such as LShiftKey, adds that
      // side's flag and clears keys to None.
      for (int i = ModifierKeys.Length; i-- > 0; )
      {
        if (keys == ModifierKeys[i])
        {
          modifiers |= Modifiers[i];
          keys = Keys.None;
          break;
        }
      }
      
      return modifiers;
    }

    /// <summary>
    /// Maps each pressed Keys modifier to its matching mask flag.
    /// </summary>
    public static KeyboardModifiers FetchModifiersMask(Keys keys)
    {
      KeyboardModifiers modifiers = KeyboardModifiers.None;
      if ((keys & Keys.Control) != 0)
        modifiers |= KeyboardModifiers.ControlsMask;
      if ((keys & Keys.Shift) != 0)
        modifiers |= KeyboardModifiers.ShiftMask;
      if ((keys & Keys.Alt) != 0)
        modifiers |= KeyboardModifiers.AltMask;
      return modifiers;
    }

    /// <summary>
    /// Matches the patterns with modifiers
    /// </summary>
    /// <param name="pattern">Can contain generic modifiers (shift, alt and KeyboardModifiers.Held.</param>
    /// <param name="modifiers">must not contain generic modifiers (only specific) and not the KeyboardModifiers.Held</param>
    /// <returns>true if modifiers matches to pattern</returns>
    public static bool Match(this KeyboardModifiers pattern, KeyboardModifiers modifiers)
    {
      // Each generic flag in the pattern is satisfied by either side and is then removed from both
      // values, and whatever remains must match exactly. E.g. pattern Control | ShiftLeft against
      // ControlRight | ShiftLeft leaves ShiftLeft on both sides, so the result is true.
      if ((pattern & KeyboardModifiers.Alt) != 0)
      {
        if ((modifiers & KeyboardModifiers.AltLeft) == 0 &&
            (modifiers & KeyboardModifiers.AltRight) == 0)
        {
          return false;
        }
        pattern = pattern & ~KeyboardModifiers.Alt;
        modifiers = modifiers & ~(KeyboardModifiers.AltLeft | KeyboardModifiers.AltRight);
      }

      if ((pattern & KeyboardModifiers.Shift) != 0)
      {
        if ((modifiers & KeyboardModifiers.ShiftLeft) == 0 &&
            (modifiers & KeyboardModifiers.ShiftRight) == 0)
        {
          return false;
        }
        pattern = pattern & ~KeyboardModifiers.Shift;
        modifiers = modifiers & ~(KeyboardModifiers.ShiftLeft | KeyboardModifiers.ShiftRight);
      }

      if ((pattern & KeyboardModifiers.Control) != 0)
      {
        if ((modifiers & KeyboardModifiers.ControlLeft) == 0 &&
            (modifiers & KeyboardModifiers.ControlRight) == 0)
        {
          return false;
        }
        pattern = pattern & ~KeyboardModifiers.Control;
        modifiers = modifiers & ~(KeyboardModifiers.ControlLeft | KeyboardModifiers.ControlRight);
      }
      return pattern == modifiers;
    }

    /// <summary>
    /// Finds the descendant modifiers for the generic modifier (shift, ctrl, alt)
    /// </summary>
    /// <param name="genericModifier">generic modifier</param>
    /// <returns>descendand modifiers</returns>
    public static KeyboardModifiers[] DependentModifiers(KeyboardModifiers genericModifier)
    {
      switch (genericModifier)
      {
        case KeyboardModifiers.Control:
          return new[] {KeyboardModifiers.ControlLeft, KeyboardModifiers.ControlRight};

        case KeyboardModifiers.Shift:
          return new[] {KeyboardModifiers.ShiftLeft, KeyboardModifiers.ShiftRight};

        case KeyboardModifiers.Alt:
          return new[] {KeyboardModifiers.AltLeft, KeyboardModifiers.AltRight};
      }

      // Any value other than exactly one of the three generic flags returns null.
      return null;
    }

    /// <summary>
    /// For each generic flag not yet present, a set that holds exactly one of its two sides yields
    /// a copy with that side replaced by the generic flag. That copy is then generalized again
    /// recursively, and all results are collected in one flat array.
    /// </summary>
    public static KeyboardModifiers[] GenericModifiers(KeyboardModifiers modifiers)
    {
      var list = new List<KeyboardModifiers>();
      for (int i = 0; i < ModifierMasks.Length; i++)
      {
        if ((modifiers & ModifierMasks[i]) == 0)
        {
          var modifiersSet = DependentModifiers(ModifierMasks[i]);
          var mask = KeyboardModifiers.None;
          var setCount = 0;
          for (int m = modifiersSet.Length; m-- > 0; )
          {
            if ((modifiers & modifiersSet[m]) != 0)
            {
              setCount++;
            }
            mask |= modifiersSet[m];
          }

          // Only one held side counts; when both sides are held, no generic form is produced for
          // that flag.
          if (setCount == 1)
          {
            var genericed = ((modifiers & ~mask) | ModifierMasks[i]);
            list.Add(genericed);
            list.AddRange(GenericModifiers(genericed));
          }
        }
      }
      return list.ToArray();
    }
  }
}
