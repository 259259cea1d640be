/*
 * Answers command-line queries by asking Visual Studio's IVsAppCommandLine for options. Each key
 * is capitalized and looked up first with the hive root suffix appended, then without it. Only
 * single-key lookups work: listing keys or non-keyed parameters throws NotSupportedException, and
 * the Parameters list starts empty and is never filled by this class. The static
 * GetCommandLineArgName and MakeFullCommandLineKeyName follow the same rule, adding ".<suffix>"
 * only when the suffix is not empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Application
{
    public class VsHostCommandLine : IHostCommandLine
    {
        private readonly IVsAppCommandLine myVsAppCommandLine;
        private readonly string myVsHiveRootSuffix;
        private readonly IListEvents<CommandLineParameter> myParameters;

        public VsHostCommandLine([NotNull] IVsAppCommandLine vsAppCommandLine, [NotNull] string sVsHiveRootSuffix)
        {
            if (vsAppCommandLine == null) throw new ArgumentNullException("vsAppCommandLine");
            if (sVsHiveRootSuffix == null) throw new ArgumentNullException("sVsHiveRootSuffix");

            // The list lives for the eternal lifetime because this object has no lifetime of its
            // own to bind it to.
            myParameters = new ListEvents<CommandLineParameter>(EternalLifetime.Instance, "Parameters", new List<CommandLineParameter>(), false);

            myVsAppCommandLine = vsAppCommandLine;
            myVsHiveRootSuffix = sVsHiveRootSuffix;
        }

        [NotNull]
        public static string GetCommandLineArgName(
            [NotNull] string sArgName, [NotNull] string sProductName, [NotNull] string sVsRootSuffix)
        {
            if (sArgName == null) throw new ArgumentNullException("sArgName");
            if (sProductName == null) throw new ArgumentNullException("sProductName");
            if (sVsRootSuffix == null) throw new ArgumentNullException("sVsRootSuffix");

            // Names containing spaces are rejected. Arguments ("Arg", "Prod", "Exp") give
            // "Prod.Arg.Exp", and an empty suffix gives "Prod.Arg".
            if (sArgName.Contains(" "))
                throw new InvalidOperationException(string.Format("Argument name must not contain spaces."));

            if (sProductName.Contains(" "))
                throw new InvalidOperationException(string.Format("Product name must not contain spaces."));

            if (sVsRootSuffix.Contains(" "))
                throw new InvalidOperationException(string.Format("VS Root Suffix name must not contain spaces."));

            var retval = new StringBuilder();
            retval.Append(sProductName);
            retval.Append('.');
            retval.Append(sArgName);
            if (!StringUtil.IsEmpty(sVsRootSuffix))
            {
                retval.Append('.');
                retval.Append(sVsRootSuffix);
            }

            return retval.ToString();
        }

        private string GetVsKeyValue(string key, out bool isDefined)
        {
            // With suffix "Exp", the candidates are StringUtil.Capitalize(key) + ".Exp" and then
            // the capitalized key alone. The first defined candidate wins, so a suffixed option
            // overrides the plain one.
            var vsReqTypeList = new List<string>();
            if (!StringUtil.IsEmpty(myVsHiveRootSuffix))
                vsReqTypeList.Add(StringUtil.Capitalize(key) + "." + myVsHiveRootSuffix);
            vsReqTypeList.Add(StringUtil.Capitalize(key));

            foreach (var vsReqType in vsReqTypeList)
            {
                int boolPARAMTYPE_Flag; string vsValue;
                // A candidate counts only if the call succeeds and the flag is exactly 1. A failed
                // HRESULT, or any other flag value, moves on to the next candidate.
                if (HResultHelpers.SUCCEEDED(myVsAppCommandLine.GetOption(vsReqType, out boolPARAMTYPE_Flag, out vsValue)))
                {
                    if (boolPARAMTYPE_Flag == 1) // the boolPARAMTYPE_Flag - whether the key is defined
                    {
                        isDefined = true;
                        return vsValue;
                    }
                }

            }

            // If no candidate is defined, the result is null with isDefined false.
            isDefined = false;

            return null;
        }

        public string TryGetKeyValue(string key, bool isCaseSensitive)
        {
            bool isDefined;
            return GetVsKeyValue(key, out isDefined);
        }

        /// <summary>
        /// Yields at most one value: an empty array when the key is undefined, otherwise a
        /// one-element array.
        /// </summary>
        public IList<string> GetKeyValues(string key, bool isCaseSensitive)
        {
            var value = TryGetKeyValue(key, isCaseSensitive);
            if (value == null)
                return EmptyArray<string>.Instance;
            return new []{value};
        }

        /// <summary>
        /// Reports definedness separately from the value, so a key that is present but has an empty
        /// value still counts as defined.
        /// </summary>
        public bool IsKeyDefined(string key, bool isCaseSensitive)
        {
            bool isDefined;
            GetVsKeyValue(key, out isDefined);
            return isDefined;
        }

        /// <summary>
        /// Visual Studio's interface offers no enumeration here, so callers must query keys by name
        /// instead.
        /// </summary>
        public IList<string> Keys
        {
            get { throw new NotSupportedException("Not available in Visual Studio."); }
        }

        public IList<string> NonKeyedParameters
        {
            get { throw new NotSupportedException("Not available in Visual Studio."); }
        }

        /// <summary>
        /// With suffix "Exp", "Prod.Arg" becomes "Prod.Arg.Exp". With an empty suffix, the name is
        /// returned unchanged.
        /// </summary>
        string IHostCommandLine.MakeFullCommandLineKeyName([NotNull] string sKeyWithProductDecoration)
        {
            if (sKeyWithProductDecoration == null)
                throw new ArgumentNullException("sKeyWithProductDecoration");

            return StringUtil.IsEmpty(myVsHiveRootSuffix)
                ? sKeyWithProductDecoration
                : sKeyWithProductDecoration + "." + myVsHiveRootSuffix;
        }

        IListEvents<CommandLineParameter> ICommandLine.Parameters
        {
            get { return myParameters; }
        }
    }
}
