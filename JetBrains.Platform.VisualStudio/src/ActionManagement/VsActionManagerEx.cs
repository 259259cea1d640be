/*
 * Convenience overloads that build or take a CommandID and forward it to
 * VsActionManager.ExecuteVsCommand, optionally passing in/out argument objects by reference.
 */
using System;
using System.ComponentModel.Design;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Shell.Interop;
using VSStd97CmdID = Microsoft.VisualStudio.VSConstants.VSStd97CmdID;

namespace JetBrains.VsIntegration.ActionManagement
{
  /// <summary>
  ///   Extension methods for VsActionManager.
  /// </summary>
  public static class VsActionManagerEx
  {
    public static void ExecuteVsCommand([NotNull] this VsActionManager actionman, Guid cmdGroupGUID, VSStd97CmdID cmdid)
    {
      if (actionman == null) throw new ArgumentNullException("actionman");

      // The target takes ref parameters, so null locals are needed to mean "no input, output
      // discarded".
      object customIn = null;
      object customOut = null;
      // The VS97 command enum value is cast to int to serve as the command number within the given
      // group.
      actionman.ExecuteVsCommand(new CommandID(cmdGroupGUID, (int) cmdid), ref customIn, ref customOut);
    }

    public static void ExecuteVsCommand([NotNull] this VsActionManager actionman, [NotNull] CommandID commandid)
    {
      if (actionman == null) throw new ArgumentNullException("actionman");
      if (commandid == null) throw new ArgumentNullException("commandid");

      object customIn = null;
      object customOut = null;
      actionman.ExecuteVsCommand(commandid, ref customIn, ref customOut);
    }

    /// <summary>
    /// This overload passes the caller's own variables by reference, so any output the command
    /// produces is visible to the caller.
    /// </summary>
    public static void ExecuteVsCommand([NotNull] this VsActionManager actionman, Guid cmdGroupGUID, VSStd97CmdID cmdid, ref object customIn, ref object customOut)
    {
      if (actionman == null) throw new ArgumentNullException("actionman");
      actionman.ExecuteVsCommand(new CommandID(cmdGroupGUID, (int) cmdid), ref customIn, ref customOut);
    }
  }
}
