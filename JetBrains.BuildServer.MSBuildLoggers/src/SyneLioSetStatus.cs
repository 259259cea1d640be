/*
 * Sets the build status. The Status string is matched to a ServiceMessageBuildStatus member and
 * logged together with Text as a SetStatus action.
 */
using System;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers.Messages;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    [GenerateTaskUsage]
    public class SyneLioSetStatus : ServiceMessageTaskBase
    {
        /// <summary>
        /// Defaults to the name of SUCCESS, so a task without a Status attribute reports success.
        /// </summary>
        private string myStatus = ServiceMessageBuildStatus.SUCCESS.ToString();
        private string myText;

        [UsedImplicitly]
        public string Status
        {
            get { return myStatus; }
            set { myStatus = value; }
        }

        [UsedImplicitly]
        public string Text
        {
            get { return myText; }
            set { myText = value; }
        }

        /// <summary>
        /// Compares lowercased names, so "success" and "Success" both match SUCCESS. A string that
        /// matches no member throws an exception listing every member name, which TaskBase reports
        /// as an error. A null Status throws at ToLower.
        /// </summary>
        private static ServiceMessageBuildStatus ParseStatus(string status)
        {
            foreach (ServiceMessageBuildStatus val in Enum.GetValues(typeof (ServiceMessageBuildStatus)))
            {
                if (val.ToString().ToLower() == status.ToLower())
                {
                    return val;
                }
            }
            throw new Exception(string.Format("Failed to parse Status value '{0}', possible variants are: {1}", status,
                                              string.Join(", ",
                                                          Enum.GetNames(typeof (ServiceMessageBuildStatus)))));
        }

        protected override void ExecuteTask()
        {
            ServiceMessageBuildStatus status = ParseStatus(Status);
            LogCustomAction(new SetStatus(status, Text));
        }
    }
}
