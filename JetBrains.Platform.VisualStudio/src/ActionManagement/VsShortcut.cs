/*
 * Wraps a keyboard shortcut together with the binding scope it applies in, and converts it to and
 * from text of the form scope::keys. The TypeConverter attribute names VsShortcutConverter by its
 * full type name. Equality and hashing use both the scope and the wrapped shortcut.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.ActionManagement;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Reflection;

namespace JetBrains.VsIntegration.ActionManagement {
  [TypeConverter("JetBrains.VsIntegration.ActionManagement.VsShortcutConverter")]
  public class VsShortcut : ActionShortcut {
    [CanBeNull] public readonly ActionShortcut Shortcut;
    [NotNull] public readonly string Scope;

    public override string ToString() {
      return Shortcut != null ? Shortcut.ToString() : "<NULL>";
    }
    
    public VsShortcut([NotNull] ActionShortcut shortcut, [NotNull] string scope) {
      if (shortcut == null) throw new ArgumentNullException("shortcut");
      if (scope == null) throw new ArgumentNullException("scope");
      Shortcut = shortcut;
      Scope = scope;
    }

    /// <summary>
    /// Scope and shortcut are taken from the converter's pair without a check, so Shortcut may be
    /// null on this path. ToString, KeyboardShortcuts and GetHashCode allow for that.
    /// </summary>
    public VsShortcut([NotNull] string bindingsString, VsBindingsConverter bindingsConverter) {
      if (bindingsString == null) throw new ArgumentNullException("bindingsString");
      var pair = bindingsConverter.ToActionShortcut(bindingsString);
      Scope = pair.First;
      Shortcut = pair.Second;
    }

    public override KeyboardShortcut[] KeyboardShortcuts {
      get { return Shortcut != null ? Shortcut.KeyboardShortcuts : EmptyArray<KeyboardShortcut>.Instance; }
    }

    public override bool Equals(object obj) {
      var shortcut = obj as VsShortcut;
      if (shortcut == null)
        return false;

      return Scope == shortcut.Scope && Shortcut == shortcut.Shortcut;
    }

    public override int GetHashCode() {
      return Scope.GetHashCode() * 17 + (Shortcut != null ? Shortcut.GetHashCode() : 0);
    }
  }

  [UsedImplicitly]
  public class VsShortcutConverter : TypeConverterBase<VsShortcut> {
    public VsShortcutConverter() : base(ShortcutToString, StringToShortcut)
    {}

    /// <summary>
    /// For example, Text Editor::Ctrl+K gives the scope Text Editor and the shortcut parsed from
    /// Ctrl+K. Text without :: yields null instead of a VsShortcut, and so do keys that parse to
    /// null.
    /// </summary>
    private static VsShortcut StringToShortcut(ITypeDescriptorContext context, CultureInfo culture, string text) {
      string scope = "Global";
      ActionShortcut actionShortcut = null;

      var firstIndexOf = text.IndexOf("::", StringComparison.Ordinal);
      if (firstIndexOf >= 0) {
        scope = text.Substring(0, firstIndexOf);
        actionShortcut = ShortcutUtil.ParseKeyboardShortcut(text.Substring(firstIndexOf + 2));
      }

      if (actionShortcut == null)
        return null;

      return new VsShortcut(actionShortcut, scope);
    }

    /// <summary>
    /// Joins the scope and the shortcut with ::, and leaves the part after :: empty when there is
    /// no shortcut.
    /// </summary>
    private static string ShortcutToString(ITypeDescriptorContext context, CultureInfo culture, VsShortcut vsShortcut) {
      var shortcut = vsShortcut.Shortcut;
      return string.Format("{0}::{1}", vsShortcut.Scope, shortcut != null ? shortcut.ToString() : "");
    }
  }
}
