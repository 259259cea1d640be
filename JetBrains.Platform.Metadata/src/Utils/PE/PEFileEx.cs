/*
 * Extension helpers that fetch the resource and debug directories from a PEFile. They also extract
 * PDB identification from the first DebugInfo7 entry of the debug directory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Metadata.Utils.PE.Directories;

namespace JetBrains.Metadata.Utils.PE
{
    public static class PEFileEx
    {
        public static DebugInfo7 GetDebugInfo7(this PEFile peFile)
        {
            var directory = peFile.GetDirectory(6);
            // Null when the directory is empty, too small, or not a debug directory.
            if (directory == null || !(directory is DebugDirectory))
                return null;

            return ((DebugDirectory) directory)
                .Entries
                .Select(e => e.GetEntry())
                .OfType<DebugInfo7>()
                .FirstOrDefault();
        }

        public static EntireResourceDirectory GetResources(this PEFile peFile)
        {
            return peFile.GetDirectory(2) as EntireResourceDirectory;
        }

        public static string GetPdbSignature(this PEFile peFile)
        {
            var debugInfo = peFile.GetDebugInfo7();
            if (debugInfo == null)
                return null;

            // The stamp in upper-case "N" format, followed by the age in upper-case hex with no
            // padding, so an age of 10 appends "A".
            return string.Format("{0}{1:X}", debugInfo.Stamp.ToString("N").ToUpperInvariant(), debugInfo.Age);
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public static string GetPdbName(this PEFile peFile)
        {
            var debugInfo = peFile.GetDebugInfo7();
            if (debugInfo == null)
                return null;

            return debugInfo.PdbFile;
        }
    }
}
