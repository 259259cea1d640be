/*
 * Decides what the logger emits by comparing message importance and block kinds with the current
 * verbosity, which is read through a delegate on every check. Config parameters, read once at
 * construction, can force task and target blocks on or off and set empty-block filtering.
 */
using System;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers;
using Microsoft.Build.Framework;
using JetBrains.SyneLio.Utils;

namespace JetBrains.BuildServer.MSBuildLoggers.Logging
{
    public class MSBuildVerbosity
    {
        [NotNull] private readonly DLoggerVerbosity myVerbosity;
        private readonly bool? myLogTask;
        private readonly bool? myLogTarget;
        private readonly bool myFilterTasks;

        public MSBuildVerbosity([NotNull] DLoggerVerbosity verbosity, IAgentUtil util)
        {
            myVerbosity = verbosity;
            myLogTask = ParseLoggingOverride(util, "synelio.msbuild.logTask");
            myLogTarget = ParseLoggingOverride(util, "synelio.msbuild.logTarget");
            // Filtering stays on unless the parameter is explicitly set to false.
            myFilterTasks = ParseLoggingOverride(util, "synelio.msbuild.logFilterEmptyBlocks") ?? true;
        }

        /// <summary>
        /// Missing or empty gives null. The value is trimmed and lowercased, so " TRUE " gives
        /// true, while anything but true or false, such as "yes", gives null, meaning no override.
        /// </summary>
        private static bool? ParseLoggingOverride([NotNull] IAgentUtil util, string key)
        {
            var value = util.GetConfigParameter(key);
            if (value == null || StringUtil.IsNullOrEmpty(value))
                return null;
            value = value.Trim().ToLower();
            if (value == "true") return true ;
            if (value == "false") return false ;
            return null;
        }

        /// <summary>
        /// High needs Minimal, Normal needs Normal and Low needs Detailed; any other value always
        /// passes. For example, at Normal verbosity a Low message is dropped.
        /// </summary>
        public bool LogMessage(MessageImportance importance)
        {
            switch (importance)
            {
                case MessageImportance.High:
                    return IsVerbosityAtLeast(LoggerVerbosity.Minimal);
                case MessageImportance.Normal:
                    return IsVerbosityAtLeast(LoggerVerbosity.Normal);
                case MessageImportance.Low:
                    return IsVerbosityAtLeast(LoggerVerbosity.Detailed);
            }
            return true;
        }

        public bool LogTarget
        {
            get
            {
                return myLogTarget ?? IsVerbosityAtLeast(LoggerVerbosity.Normal);
            }
        }

        public bool FilterEmptyBlocks
        {
            get
            {
                return myFilterTasks;
            }
        }

        public bool LogTask(string taskName)
        {
            // Message tasks never get a block, whatever the override says.
            if (taskName == "Message") return false;
            return myLogTask ?? IsVerbosityAtLeast(LoggerVerbosity.Normal);
        }

        /// <summary>
        /// Uses the enum order Quiet &lt; Minimal &lt; Normal &lt; Detailed &lt; Diagnostic.
        /// </summary>
        public bool IsVerbosityAtLeast(LoggerVerbosity checkVerbosity)
        {
            return checkVerbosity <= myVerbosity();
        }
    }
}
