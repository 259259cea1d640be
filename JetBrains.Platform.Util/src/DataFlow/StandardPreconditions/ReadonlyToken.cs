/*
 * A token for locking properties: only code holding it can set a locked value, and Info serves
 * only to describe it in ToString.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.DataFlow.StandardPreconditions
{
  public class ReadonlyToken
  {
    [NotNull] public readonly string Info;

    public ReadonlyToken([NotNull] string info)
    {
      if (info == null) throw new ArgumentNullException("info");

      Info = info;
    }

    public override string ToString()
    {
      return "Readonly{" + Info + "}";
    }
  }
}
