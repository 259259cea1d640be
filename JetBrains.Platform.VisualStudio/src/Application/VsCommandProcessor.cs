/*
 * Binds the standalone command processor to Visual Studio's DTE undo context, so that text changes
 * made inside a command are grouped under one VS undo context named after that command.
 * NotifyBeforeTextBufferChange opens the context lazily, the first time a buffer is about to
 * change while a command runs, and sets a flag. A handler on the base class's executing-command
 * property closes the context when execution ends, but only if that flag says this processor
 * opened it. WithVsCommand runs an action as a command and first marks VS Undo or Redo commands
 * through base-class flags.
 */
using System;
using System.ComponentModel.Design;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using Microsoft.VisualStudio;

namespace JetBrains.VsIntegration.Application
{
    [ShellComponent]
    public class VsCommandProcessor : StandaloneCommandProcessor
    {
        /// <summary>
        /// This is true only while a context opened by this processor in the current command is
        /// pending close. Because of it, a context that was already open, or opened elsewhere, is
        /// never closed here.
        /// </summary>
        private readonly IProperty<bool> myIsUndoContextWasOpenedInCurrentCommand;
        private readonly UndoContext myUndoContext;

        public VsCommandProcessor(Lifetime lifetime, DTE dte)
            : base(lifetime)
        {
            myUndoContext = dte.UndoContext;
            myIsUndoContextWasOpenedInCurrentCommand = new Property<bool>(lifetime, "IsUndoContextWasOpenedInCurrentCommand");
            if (OptionTrace)
                myIsUndoContextWasOpenedInCurrentCommand.LogChanges(lifetime, this);

            // The handler acts only when the executing state changes to false. Changes with no new
            // value, or changes to true, are ignored.
            myIsExecutingCommand.Change.Advise(lifetime, args =>
            {
                if (!args.HasNew || args.New)
                    return;

                if (!myIsUndoContextWasOpenedInCurrentCommand.Value)
                    return;

                if (OptionTrace)
                    Logger.LogMessage("Closing undo context");
                try
                {
                    // The flag is cleared before Close, so a throwing Close cannot leave it set
                    // for the next command's end. The exception is logged and not rethrown.
                    myIsUndoContextWasOpenedInCurrentCommand.Value = false;
                    myUndoContext.Close();
                }
                catch (Exception e)
                {
                    Logger.LogException("Closing undo context failed.", e);
                }
            });
        }

        public void NotifyBeforeTextBufferChange()
        {
            // Outside any command (nesting level zero or less), nothing is opened.
            if (myCurrentCommandNestingLevel.Value <= 0)
                return;

            if (myIsUndoContextWasOpenedInCurrentCommand.Value)
                return;

            // If a context is already open, it is left alone and the flag stays false, so the
            // end-of-command handler will not close it.
            if (!myUndoContext.IsOpen)
            {
                if (OptionTrace)
                    Logger.LogMessage("Opening undo context, command:" + myCurrentCommand.Value.Name);

                myUndoContext.Open(myCurrentCommand.Value.Name, false);
                if (!myUndoContext.IsOpen)
                {
                    if (OptionTrace)
                        Logger.LogMessage("UndoContext.Open has failed");
                }

                // The flag is set whether or not Open succeeded, so at command end Close is still
                // called. Any exception from that call is logged by the handler.
                myIsUndoContextWasOpenedInCurrentCommand.Value = true;
            }
        }

        /// <summary>
        /// Only the Undo and Redo IDs of the standard 97 command set set the base-class in-progress
        /// flags. Every other command ID just runs under the generic name "VS Command".
        /// </summary>
        public void WithVsCommand(CommandID commandid, [NotNull] Action F)
        {
            if (F == null) throw new ArgumentNullException("F");

            string commandName;
            
            if ((commandid.Guid == VSConstants.GUID_VSStandardCommandSet97) && 
                (commandid.ID == (int)VSConstants.VSStd97CmdID.Undo))
            {
                myIsUndoInProgress = true;
                commandName = "VS Undo command";
            }
            else if ((commandid.Guid == VSConstants.GUID_VSStandardCommandSet97) &&
                (commandid.ID == (int)VSConstants.VSStd97CmdID.Redo))
            {
                myIsRedoInProgress = true;
                commandName = "VS Redo command";
            }
            else
                commandName = "VS Command";

            this.WithCommand(commandName, F);
        }
    }
}
