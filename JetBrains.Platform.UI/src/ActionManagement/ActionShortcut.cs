/*
 * Shortcut types: an abstract shortcut that exposes its keystrokes and must render itself as text,
 * a converter that builds shortcuts from strings, and a two-keystroke form.
 */
using JetBrains.Annotations;
using System;
using System.ComponentModel;


namespace JetBrains.ActionManagement
{
  /// <summary>
  /// The converter is named by string, so TypeDescriptor users such as designers turn strings into
  /// shortcuts through ActionShortcutConverter.
  /// </summary>
  [TypeConverter("JetBrains.ActionManagement.ActionShortcutConverter")]
  public abstract class ActionShortcut
  {
    public abstract KeyboardShortcut[] KeyboardShortcuts { get; }

    public abstract override string ToString();
  }

  [UsedImplicitly]
  public class ActionShortcutConverter : TypeConverter
  {
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
      if (sourceType == typeof(string))
      {
        return true;
      }
      return base.CanConvertFrom(context, sourceType);
    }

    /// <summary>
    /// Strings go through ShortcutUtil.ParseKeyboardShortcut; any other value falls back to the
    /// base converter.
    /// </summary>
    public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
    {
      if (value is string)
      {
        return ShortcutUtil.ParseKeyboardShortcut((string) value);
      }
      return base.ConvertFrom(context, culture, value);
    }
  }

  public class DoubleShortcut : ActionShortcut
  {
    private KeyboardShortcut myFirstShortcut;

    private KeyboardShortcut mySecondShortcut;

    public KeyboardShortcut FirstShortcut
    {
      get { return myFirstShortcut; }
    }

    public KeyboardShortcut SecondShortcut
    {
      get { return mySecondShortcut; }
    }

    public DoubleShortcut(KeyboardShortcut firstShortcut, KeyboardShortcut secondShortcut)
    {
      myFirstShortcut = firstShortcut;
      mySecondShortcut = secondShortcut;
    }

    public override KeyboardShortcut[] KeyboardShortcuts
    {
      // Builds a new two-element array on each call, holding the first keystroke and then the
      // second.
      get { return new[] {FirstShortcut, SecondShortcut}; }
    }

    public override bool Equals(object obj)
    {
      if (this == obj)
        return true;
      var key = obj as DoubleShortcut;
      if (key == null)
        return false;

      // Compares both keystrokes with static object.Equals, so order matters: A then B differs
      // from B then A.
      return
        Equals(myFirstShortcut, key.myFirstShortcut) &&
        Equals(mySecondShortcut, key.mySecondShortcut);
    }

    public override int GetHashCode()
    {
      // Order-sensitive, because the second keystroke's hash is weighted by 29.
      return myFirstShortcut.GetHashCode() + 29*mySecondShortcut.GetHashCode();
    }

    public override String ToString()
    {
      return myFirstShortcut + " " + mySecondShortcut;
    }
  }
}
