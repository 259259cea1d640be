/*
 * Fixed set of named shortcut schemes in the EnumPattern style, with Parse mapping a stored name
 * back to one of the four instances.
 */
using System;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  public class ShortcutScheme : EnumPattern
  {
    public const string NOT_SET_NAME = "NotSet";
    public const string NONE_NAME = "None";

    public static readonly ShortcutScheme NotSet = new ShortcutScheme(NOT_SET_NAME);
    public static readonly ShortcutScheme None = new ShortcutScheme(NONE_NAME);
    public static readonly ShortcutScheme Idea = new ShortcutScheme("Idea");
    public static readonly ShortcutScheme VS = new ShortcutScheme("VS");

    protected ShortcutScheme(string name)
      : base(name)
    {
    }

    /// <summary>
    /// Compares exactly against each instance's ToString. Any unmatched name other than NotSet's
    /// own name is logged as a FormatException, and every unmatched name returns NotSet.
    /// </summary>
    public static ShortcutScheme Parse(string name)
    {
      if (name == None.ToString()) return None;
      if (name == Idea.ToString()) return Idea;
      if (name == VS.ToString()) return VS;

      if (name != NotSet.ToString())
        Logger.LogException(new FormatException(String.Format("No scheme with the name {0} is defined", name)));

      return NotSet;
    }
  }
}
