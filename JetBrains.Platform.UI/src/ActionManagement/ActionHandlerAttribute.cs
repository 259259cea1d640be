/*
 * Marks a class as an action handler part and records the action ids it serves; the parameterless
 * constructor leaves ActionIds as a shared empty array.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
  [MeansImplicitUse]
  [BaseTypeRequired(typeof(IActionHandler))]
  public class ActionHandlerAttribute : PartAttribute
  {
    #region Constructors

    public ActionHandlerAttribute()
    {
      ActionIds = EmptyArray<string>.Instance;
    }

    public ActionHandlerAttribute([NotNull] params string[] ids)
    {
      if (ids == null) throw new ArgumentNullException("ids");
      // An empty id anywhere in the list throws ArgumentOutOfRangeException, so ActionIds never
      // holds one.
      if (ids.Any(id => id.IsEmpty()))
        throw new ArgumentOutOfRangeException("ids", ids, "Null or empty IDs are not allowed.");
      ActionIds = ids;
    }

    #endregion

    #region Fields

    [NotNull]
    public readonly string[] ActionIds;

    #endregion
  }
}
