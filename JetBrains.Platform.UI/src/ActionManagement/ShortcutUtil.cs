/*
 * Translates shortcut text between the KeyboardShortcut form, which uses enum names such as
 * "Control", and VS-style binding text such as "Ctrl+K, Ctrl+C". It also parses text into
 * SingleShortcut or DoubleShortcut and decides when two shortcuts conflict. One table of key/name
 * pairs feeds two case-insensitive dictionaries and one regex per direction, all built once in the
 * static constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  [Localizable(false)]
  public static class ShortcutUtil
  {
    private static readonly Dictionary<string, string> ourWinFormToVSKeyNames;
    private static readonly Dictionary<string, string> ourVSToWinFormKeyNames;
    private static readonly Pair<Keys, string>[] ourWinFormAndVSKeyPairs;
    private static readonly Regex ourWinFormToVSKeyRegex;
    private static readonly Regex ourVSToWinFormKeyRegex;
    private const string DELIMETER = ", ";

    static ShortcutUtil()
    {
      // Where one key or one name appears twice, the later pair overwrites the earlier one in the
      // dictionaries below. "\\" maps back to
      // OemBackslash.
      ourWinFormAndVSKeyPairs = new[]
                                  {
                                    Pair.Of(Keys.Control, "Ctrl"),
                                    Pair.Of(Keys.Insert, "Ins"),
                                    Pair.Of(Keys.Back, "Bkspce"),
                                    Pair.Of(Keys.Divide, "/"),
                                    Pair.Of(Keys.Pause, "Break"),
                                    Pair.Of(Keys.Return, "Enter"),
                                    Pair.Of(Keys.Up, "Up Arrow"),
                                    Pair.Of(Keys.Down, "Down Arrow"),
                                    Pair.Of(Keys.Left, "Left Arrow"),
                                    Pair.Of(Keys.Right, "Right Arrow"),
                                    Pair.Of(Keys.Add, "Num +"),
                                    Pair.Of(Keys.Subtract, "Num -"),
                                    Pair.Of(Keys.OemMinus, "-"),
                                    Pair.Of(Keys.Multiply, "Num *"),
                                    Pair.Of(Keys.Prior, "PgUp"),
                                    Pair.Of(Keys.Prior, "PgUp"),
                                    Pair.Of(Keys.Next, "PgDn"),
                                    Pair.Of(Keys.Next, "PgDn"),
                                    Pair.Of(Keys.Escape, "Esc"),
                                    Pair.Of(Keys.Delete, "Del"),
                                    Pair.Of(Keys.OemSemicolon, ";"),
                                    Pair.Of(Keys.OemPipe, "\\"),
                                    Pair.Of(Keys.OemPipe, "\\"),
                                    Pair.Of(Keys.OemBackslash, "\\"),
                                    Pair.Of(Keys.OemCloseBrackets, "]"),
                                    Pair.Of(Keys.OemCloseBrackets, "]"),
                                    Pair.Of(Keys.OemQuotes, "'"),
                                    Pair.Of(Keys.OemPeriod, "."),
                                    Pair.Of(Keys.Oemplus, "="),
                                    Pair.Of(Keys.Oemcomma, ","),
                                    Pair.Of(Keys.OemQuestion, "?"),
                                    Pair.Of(Keys.OemOpenBrackets, "["),
                                    Pair.Of(Keys.D0, "0"),
                                    Pair.Of(Keys.D1, "1"),
                                    Pair.Of(Keys.D2, "2"),
                                    Pair.Of(Keys.D3, "3"),
                                    Pair.Of(Keys.D4, "4"),
                                    Pair.Of(Keys.D5, "5"),
                                    Pair.Of(Keys.D6, "6"),
                                    Pair.Of(Keys.D7, "7"),
                                    Pair.Of(Keys.D8, "8"),
                                    Pair.Of(Keys.D9, "9"),
                                    Pair.Of(Keys.Oemtilde, "`"),
                                  };
      // Keyed by Keys.ToString(), the same call Format makes when writing a key, so forward
      // lookups match whatever name the enum reports for aliased values.
      ourWinFormToVSKeyNames = new Dictionary<string, string>(ourWinFormAndVSKeyPairs.Length, StringComparer.OrdinalIgnoreCase);
      ourVSToWinFormKeyNames = new Dictionary<string, string>(ourWinFormAndVSKeyPairs.Length, StringComparer.OrdinalIgnoreCase);
      foreach (var pair in ourWinFormAndVSKeyPairs)
      {
        ourWinFormToVSKeyNames[pair.First.ToString()] = pair.Second;
        ourVSToWinFormKeyNames[pair.Second] = pair.First.ToString();
      }

      // Builds one alternation of the escaped dictionary keys. The lookbehind (?<=^|[+ ]) lets a
      // name match only at the start of the text or right after '+' or a space, so the "Up" inside
      // "PgUp" is left alone. Nothing is checked after the name, so when several alternatives fit
      // at one position, the one listed earlier wins.
      Func<IDictionary<string, string>, Regex> func =
        (dictionary) =>
          new Regex(
            dictionary.Keys.AggregateString("|", (builder, s) => builder.Append(Regex.Escape(s)), builder => builder.Prepend("(?<=^|[+ ])(").Append(")").ToString()),
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

      ourWinFormToVSKeyRegex = func(ourWinFormToVSKeyNames);
      ourVSToWinFormKeyRegex = func(ourVSToWinFormKeyNames);
    }


    [NotNull]
    public static string GetBindingsString([NotNull] this ActionShortcut shortcut)
    {
      // Each chord is formatted with Control, Shift, Alt first, the chords are joined with ", ",
      // and then the names are translated. For example, chords Control+K and Control+C become
      // "Ctrl+K, Ctrl+C".
      return ConvertToBindingString(shortcut.KeyboardShortcuts.Select(s => s.Format(KeyboardModifiers.Control, KeyboardModifiers.Shift, KeyboardModifiers.Alt)).AggregateString(DELIMETER));
    }


    [NotNull]
    private static string ConvertToBindingString([NotNull] string shortcutString)
    {
      // The dictionary ignores case as the regex does, so a match in any casing finds its entry.
      return ourWinFormToVSKeyRegex.Replace(shortcutString, match => ourWinFormToVSKeyNames[match.Value]);
    }


    [NotNull]
    private static string ConvertToKeyboardShortcutString([NotNull] string bindingsString)
    {
      // Chord separators ", " become single spaces first, the form KeyboardShortcut.Parse splits
      // on. For example, "Ctrl+Num +" becomes "Control+Add".
      return ourVSToWinFormKeyRegex.Replace(bindingsString.Replace(DELIMETER, " "), match => ourVSToWinFormKeyNames[match.Value]);
    }


    [CanBeNull]
    public static ActionShortcut BindingsToShortcut([NotNull] string bindingsString)
    {
      return ParseKeyboardShortcut(ConvertToKeyboardShortcutString(bindingsString));
    }

    [CanBeNull]
    public static ActionShortcut ParseKeyboardShortcut([CanBeNull] string text)
    {
      // Returns null for empty text or when the first chord equals Invalid. Parse failures are not
      // caught here and propagate from KeyboardShortcut.Parse.
      if (text.IsEmpty())
        return null;

      KeyboardShortcut secondShortcut;
      var firstShortcut = KeyboardShortcut.Parse(text, out secondShortcut);
      if (firstShortcut == KeyboardShortcut.Invalid)
        return null;

      if (secondShortcut == KeyboardShortcut.Invalid)
        return new SingleShortcut(firstShortcut);
      else
        return new DoubleShortcut(firstShortcut, secondShortcut);
    }

    /// <summary>
    /// A mouse shortcut conflicts only with another MouseClickShortcut that compares equal with ==,
    /// and never with a keyboard shortcut. Keyboard shortcuts are compared chord by chord with
    /// exact equality over the shorter length, so a shortcut conflicts with any that begins with
    /// it. Control+K conflicts with Control+K Control+C but not with Control+L Control+C.
    /// </summary>
    public static bool HasConflict(ActionShortcut a, ActionShortcut b)
    {
      MouseClickShortcut am = a as MouseClickShortcut;
      MouseClickShortcut bm = b as MouseClickShortcut;

      if (am != null)
        return bm != null && am == bm;
      if (bm != null)
        return false;

      KeyboardShortcut[] aKeyboardShortcuts = a.KeyboardShortcuts;
      KeyboardShortcut[] bKeyboardShortcuts = b.KeyboardShortcuts;

      int keyboardShortcutsCount = Math.Min(aKeyboardShortcuts.Length, bKeyboardShortcuts.Length);
      for (int i = 0; i < keyboardShortcutsCount; i++)
      {
        if (aKeyboardShortcuts[i] != bKeyboardShortcuts[i])
          return false;
      }
      return true;
    }
  }
}
