/*
 * Holds an action ID with two flags marking an auxiliary command or the start of a dynamic group;
 * the constructor rejects a null ID.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.VsIntegration.ActionManagement
{
  public class VsCtoActionData
  {
    [NotNull] public string ID;
    public bool IsAuxiliaryCommand;
    public bool IsDynamicGroupStart;
    public VsCtoActionData([NotNull] string ID, bool IsDynamicGroupStart, bool IsAuxiliaryCommand)
    {
      if (ID == null) throw new ArgumentNullException("ID");

      this.ID = ID;
      this.IsDynamicGroupStart = IsDynamicGroupStart;
      this.IsAuxiliaryCommand = IsAuxiliaryCommand;
    }
  }
}
