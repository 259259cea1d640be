/*
 * Runs the subclass's ExecuteTask and turns the outcome into MSBuild's bool. A normal return gives
 * true, while any exception logs its message as an error, its full text as a normal-importance
 * message, and gives false.
 */
using System;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    public abstract class TaskBase : SyneLioTaskBase
    {
        public sealed override bool Execute()
        {
            try
            {
                ExecuteTask();
                return true;
            }
            catch (Exception e)
            {
                Log.LogError(e.Message);
                Log.LogMessage(MessageImportance.Normal, e.ToString());
                return false;
            }
        }

        protected abstract void ExecuteTask();
    }
}
