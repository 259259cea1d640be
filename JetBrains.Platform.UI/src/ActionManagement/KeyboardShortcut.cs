/*
 * Represents one keyboard chord, a Keys value plus KeyboardModifiers flags, and converts it to and
 * from text such as "Control+Shift+A". Construction splits the modifier bits out of the Keys value
 * and then normalizes the flags. Format writes the modifiers and the key joined by '+', and Parse
 * reads the same shape, with a space separating an optional second chord. The type converter and
 * the value serializer at the end both reuse ToString and Parse, so designer and markup text take
 * this form but keep only the first chord.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Markup;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Extension;
using JetBrains.Util.Reflection;

namespace JetBrains.ActionManagement
{
  [TypeConverter("JetBrains.ActionManagement.KeyboardShortcutConverter")]
  [ValueSerializer(typeof (KeyboardShortcutSerializer))]
  public struct KeyboardShortcut
  {
    /// <summary>
    /// Sentinel built from Keys.None. Parse returns it as the second chord when the text has no
    /// space, and callers compare against it to detect a missing chord.
    /// </summary>
    public static KeyboardShortcut Invalid = new KeyboardShortcut(Keys.None);
    private readonly Keys myKey;
    private KeyboardModifiers myModifiers;

    public Keys Key
    {
      get { return myKey; }
    }

    public KeyboardModifiers Modifiers
    {
      get { return myModifiers; }
    }


    public KeyboardShortcut(Keys keys)
    {
      // FetchModifiers takes keys by ref, so the key stored on the next line is whatever value it
      // leaves in keys, not necessarily the argument as given.
      myModifiers = KeyboardModifiersUtils.FetchModifiers(ref keys);
      myKey = keys;

      UpdateModifiers();
    }

    public KeyboardShortcut(Keys keys, KeyboardModifiers keyboardModifiers)
      : this(keys)
    {
      // The extra flags are OR-ed onto those found in keys and normalized again, because the first
      // UpdateModifiers call never saw them.
      myModifiers |= keyboardModifiers;
      UpdateModifiers();
    }

    /// <summary>
    /// Where the general Alt, Control or Shift flag is set, clears the bits of the matching
    /// AltMask, ControlsMask or ShiftMask.
    /// </summary>
    private void UpdateModifiers()
    {
      if ((myModifiers & KeyboardModifiers.Alt) != 0)
        myModifiers &= ~KeyboardModifiers.AltMask;

      if ((myModifiers & KeyboardModifiers.Control) != 0)
        myModifiers &= ~KeyboardModifiers.ControlsMask;

      if ((myModifiers & KeyboardModifiers.Shift) != 0)
        myModifiers &= ~KeyboardModifiers.ShiftMask;
    }

    /// <summary>
    /// Looser than Equals: the keys must be identical, but the modifiers only need to satisfy
    /// KeyboardModifiers.Match against the other chord's modifiers.
    /// </summary>
    public bool Accept(KeyboardShortcut keys)
    {
      return (myKey == keys.Key) &&
             myModifiers.Match(keys.Modifiers);
    }

    public static bool operator ==(KeyboardShortcut left, KeyboardShortcut right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(KeyboardShortcut left, KeyboardShortcut right)
    {
      return !(left == right);
    }


    public override bool Equals(object obj)
    {
      if (!(obj is KeyboardShortcut))
        return false;
      var keyboardShortcut = (KeyboardShortcut) obj;
      return (keyboardShortcut.Key == myKey && keyboardShortcut.Modifiers == myModifiers);
    }

    public override int GetHashCode()
    {
      // Adding 1 to each side stops a zero hash, such as the one from Keys.None, from zeroing the
      // product and hiding the other field.
      return (myKey.GetHashCode() + 1) *
             (myModifiers.GetHashCode() + 1);
    }

    /// <summary>
    /// Preferred modifiers come first, in the given order and only when all of their bits are
    /// present. Remaining bits follow in ascending bit order, then the key name. For example,
    /// Control|Shift with key A and preferences (Shift, Control) gives "Shift+Control+A". With no
    /// modifiers and Keys.None the result is empty.
    /// </summary>
    public string Format(params KeyboardModifiers[] preferrableModifiers)
    {
      var key = new StringBuilder();

      var modifiers = myModifiers;
      foreach (KeyboardModifiers mod in preferrableModifiers)
      {
        if ((modifiers & mod) == mod)
        {
          modifiers &= ~mod;
          if (key.Length != 0)
            key.Append("+");

          key.Append(mod);
        }
      }

      for (var i = 1; modifiers != 0; i <<= 1)
      {
        if ((modifiers & (KeyboardModifiers) i) != 0)
        {
          if (key.Length != 0)
            key.Append("+");

          key.Append((KeyboardModifiers) i);
          modifiers &= ~(KeyboardModifiers) i;
        }
      }

      if (myKey != Keys.None)
      {
        if (key.Length != 0)
          key.Append("+");

        key.Append(myKey);
      }

      return key.ToString();
    }

    public override string ToString()
    {
      return Format(new KeyboardModifiers[0]);
    }

    /// <summary>
    /// Splits at the first space: "Control+K Control+C" returns Control+K and sets secondShortcut
    /// to Control+C. Text without a space leaves secondShortcut as Invalid.
    /// </summary>
    public static KeyboardShortcut Parse(string shortcut, out KeyboardShortcut secondShortcut)
    {
      int spacePos = shortcut.IndexOf(' ');
      if (spacePos == -1)
      {
        secondShortcut = Invalid;
        return Parse(shortcut);
      }

      secondShortcut = Parse(shortcut.Substring(spacePos + 1));
      return Parse(shortcut.Substring(0, spacePos));
    }

    /// <summary>
    /// Peels '+'-separated modifiers off the left and parses the final segment as the key, so
    /// "Control+Shift+A" gives Control|Shift with A.
    /// </summary>
    private static KeyboardShortcut Parse(string s)
    {
      KeyboardModifiers modifier = KeyboardModifiers.None;
      while (true)
      {
        var chordPos = s.IndexOf('+');
        if (chordPos == -1)
        {
          var keys = ParseKeys(s);
          return new KeyboardShortcut(keys, modifier);
        }

        modifier |= ParseModifiers(s.Substring(0, chordPos));

        s = s.Substring(chordPos + 1);
      }
    }

    private static Keys ParseKeys(string s)
    {
      try
      {
        return s.ToEnum<Keys>(false);
      }
      catch (Exception exc)
      {
        // Any conversion failure surfaces as KeyboardParseException, keeping the offending text
        // and the original exception.
        throw new KeyboardParseException(string.Format("Invalid shortcut '{0}'", s), exc);
      }
    }

    private static KeyboardModifiers ParseModifiers(string s)
    {
      try
      {
        return s.ToEnum<KeyboardModifiers>(false);
      }
      catch (Exception exc)
      {
        throw new KeyboardParseException(string.Format("Invalid keyboard modifier '{0}'", s), exc);
      }
    }
  }

  [UsedImplicitly]
  public class KeyboardShortcutConverter : TypeConverterBase<KeyboardShortcut>
  {
    public KeyboardShortcutConverter()
      : base(
        (context, info, shortcut) => shortcut.ToString(),
        (context, info, s) =>
        {
          KeyboardShortcut dummy;
          return KeyboardShortcut.Parse(s, out dummy);
        })
    {
    }
  }

  public class KeyboardShortcutSerializer : ValueSerializerBase<KeyboardShortcut>
  {
    public KeyboardShortcutSerializer()
      : base(
        (context, shortcut) => shortcut.ToString(),
        (context, s) =>
        {
          KeyboardShortcut dummy;
          return KeyboardShortcut.Parse(s, out dummy);
        })
    {
    }
  }
}
