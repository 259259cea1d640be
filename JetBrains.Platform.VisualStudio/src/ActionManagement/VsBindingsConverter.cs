/*
 * Converts between Visual Studio binding strings of the form "scope::keys" and (scope,
 * ActionShortcut) pairs. When writing, it localizes the scope and globalizes the key text. When
 * reading, it globalizes the whole string before splitting it at the first "::".
 */
using System;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ActionManagement
{
  [ShellComponent]
  public class VsBindingsConverter
  {
    private readonly VsLocalizer myVsLocalizer;

    public VsBindingsConverter(VsLocalizer vsLocalizer)
    {
      this.myVsLocalizer = vsLocalizer;
    }

    private string ToBindingStringForWriting(string scope, string shortcutString)
    {
      // For example, scope "Global" with keys "Ctrl+K" gives the localized form of "Global", then
      // "::", then the globalized "Ctrl+K".
      return string.Format("{0}::{1}", this.myVsLocalizer.LocalizeString(scope), this.myVsLocalizer.GlobalizeString(shortcutString));
    }

    public string ToBindingStringForWriting(string s)
    {
      string scope = string.Empty;
      string shortcutString = s;

      // Ordinal search for the first "::"; without one, the scope stays empty and the whole string
      // is treated as keys. For example, "Text Editor::Ctrl+K" splits into "Text Editor" and
      // "Ctrl+K".
      int separatorIndex = s.IndexOf("::", StringComparison.Ordinal);
      if (separatorIndex >= 0)
      {
        scope = s.Substring(0, separatorIndex);
        shortcutString = s.Substring(separatorIndex + 2);
      }

      return ToBindingStringForWriting(scope, shortcutString);
    }

    public string ToBindingStringForWriting(string scope, ActionShortcut shortcut)
    {
      return ToBindingStringForWriting(scope, shortcut.GetBindingsString());
    }

    public Pair<string, ActionShortcut> ToActionShortcut(string bindingString)
    {
      // The whole string is globalized before it is split, so the scope comes back in its
      // globalized form.
      string globalizedString = this.myVsLocalizer.GlobalizeString(bindingString);

      int separatorIndex = globalizedString.IndexOf("::", StringComparison.Ordinal);

      // A separator at index 0, as in "::Ctrl+K", gives an empty scope but is still stripped;
      // index -1 keeps the entire string as keys.
      string scope = separatorIndex > 0 ? globalizedString.Substring(0, separatorIndex) : string.Empty;
      string keyString = separatorIndex >= 0 ? globalizedString.Substring(separatorIndex + 2) : globalizedString;
      // Whatever BindingsToShortcut returns for the key text is paired with the scope as is.
      ActionShortcut shortcut = ShortcutUtil.BindingsToShortcut(keyString);

      return Pair.Of(scope, shortcut);
    }
  }
}
