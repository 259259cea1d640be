/*
 * Logs one statistics value action that pairs Key with Value. After the base WaitForMessage check
 * it throws when either is null.
 */
using System;
using JetBrains.SyneLio.Utils;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    [GenerateTaskUsage]
    public class SyneLioReportStatsValue : ServiceMessageTaskBase
    {
        private string myKey;
        private string myValue;

        [Used]
        [Required]
        public string Key
        {
            get { return myKey; }
            set { myKey = value; }
        }

        [Used]
        [Required]
        public string Value
        {
            get { return myValue; }
            set { myValue = value; }
        }

        protected override void ExecuteTask()
        {
            base.ExecuteTask();
            if (Key == null)
                throw new InvalidOperationException(string.Format("Key should be specified."));
            if (Value == null)
                throw new InvalidOperationException(string.Format("Value should be specified."));

            LogCustomAction(new ReportStatisticsValue(Key, Value));
        }
    }
}
