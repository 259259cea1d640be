/*
 * Event data that carries the identifier of an executed command, fixed at construction and exposed
 * read-only through CommandId.
 */
using System;

namespace JetBrains.VsIntegration.ActionManagement.ActionManagementEvents
{
  public class VsCommandExecutedEventArgs
  {
    private readonly String myCommandId;

    public String CommandId
    {
      get
      {
        return this.myCommandId;
      }
    }

    public VsCommandExecutedEventArgs(String commandId)
    {
      this.myCommandId = commandId;
    }
  }
}
