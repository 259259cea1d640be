/*
 * Provides the base for tasks that hand SyneLio actions to LogCustomAction, plus one such task
 * that sets the build number. The base ExecuteTask only warns when WaitForMessage is true. Derived
 * tasks call it first and then log their action, and TaskBase turns any exception into a failed
 * task.
 */
using JetBrains.SyneLio.Utils;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    /// <summary>
    /// Shared base for tasks that emit SyneLio service messages. Subclasses call base.ExecuteTask
    /// to get the WaitForMessage warning.
    /// </summary>
    public class ServiceMessageTaskBase : TaskBase
    {
        private bool myWaitForMessage;

        [Used]
        public bool WaitForMessage
        {
            get { return myWaitForMessage; }
            set { myWaitForMessage = value; }
        }

        protected override void ExecuteTask()
        {
            if (WaitForMessage)
            {
                Log.LogWarning("WaitForMessage is not supported.");
            }
        }
    }
    
    [GenerateTaskUsage]
    public class SyneLioSetBuildNumber : ServiceMessageTaskBase
    {
        private string myBuildNumer;

        [Required]
        public string BuildNumber
        {
            get { return myBuildNumer; }
            set { myBuildNumer = value; }
        }

        protected override void ExecuteTask()
        {
            // Logs the WaitForMessage warning if it applies; the build number is still sent
            // afterwards.
            base.ExecuteTask();
            LogCustomAction(new LogBuildNumber(BuildNumber));
        }
    }
}
