/*
 * Caches whether a file exists, its attributes and its last write time, read from
 * FileSystemPath.Info, and reports which of these changed when read again. The constructor loads
 * once. Refresh keeps the old values, reloads, and compares them to build a set of change flags.
 * Load falls back to a missing state with no attributes and DateTime.MinValue when Info is null or
 * throws.
 */
using System;
using System.IO;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
    public class CachedFileSystemData
    {
        private DateTime myLastWriteTimeUtc;
        private FileAttributes myFileAttributes;

        private bool myFileExists;

        public CachedFileSystemData(FileSystemPath location)
        {
            Load(location);
        }

        public DateTime LastWriteTimeUtc
        {
            set { myLastWriteTimeUtc = value; }
            get { return myLastWriteTimeUtc; }
        }

        public FileAttributes FileAttributes
        {
            set { myFileAttributes = value; }
            get { return myFileAttributes; }
        }

        public bool FileExists
        {
            set { myFileExists = value; }
            get { return myFileExists; }
        }

        public ExternalChangeType Refresh(FileSystemPath path)
        {
            var changed = ExternalChangeType.NONE;

            // save old values
            var oldFileExists = myFileExists;
            var oldFileAttributes = myFileAttributes;
            var oldLastWriteTimeUtc = myLastWriteTimeUtc;

            // Load overwrites all three fields, so the old values must be captured before this
            // call.
            Load(path);

            if (oldFileExists != myFileExists) changed |= ExternalChangeType.EXISTS;
            // Only the ReadOnly bit is compared; for example, going from ReadOnly|Archive to
            // Archive sets READONLY, while a change to Hidden alone sets no flag.
            if ((oldFileAttributes & FileAttributes.ReadOnly) != (myFileAttributes & FileAttributes.ReadOnly))
                changed |= ExternalChangeType.READONLY;
            // When a file is deleted its time becomes DateTime.MinValue, so a deletion usually
            // reports EXISTS and TIMESTAMP together.
            if (oldLastWriteTimeUtc != myLastWriteTimeUtc) changed |= ExternalChangeType.TIMESTAMP;

            return changed;
        }

        public void Load(FileSystemPath path)
        {
            try
            {
              FileSystemEntryInfo info = path.Info;
              // A null Info counts as a file that does not exist.
              if (info != null)
                {
                    myFileAttributes = info.Attributes;
                    myLastWriteTimeUtc = info.ModificationTimeUtc;
                    myFileExists = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged without rethrowing, and control falls through to the
                // missing state below.
                Logger.LogExceptionSilently(ex);
            }

            myFileExists = false;
            myFileAttributes = 0;
            myLastWriteTimeUtc = DateTime.MinValue;
        }
    }
}
