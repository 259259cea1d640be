/*
 * Concrete executable action that only forwards its lifetime, id, default presentation and shell
 * locks to ExecutableAction.
 */
using JetBrains.DataFlow;

namespace JetBrains.ActionManagement
{
  internal class Action : ExecutableAction
  {
    #region Constructors

    public Action(Lifetime lifetime, string id, ActionPresentation defaultPresentation, JetBrains.Application.IShellLocks shellLocks) : base(lifetime, id, defaultPresentation, shellLocks)
    {
    }

    #endregion
  }
}
