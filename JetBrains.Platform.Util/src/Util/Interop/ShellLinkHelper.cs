/*
 * Creates and reads Windows shell shortcut (.lnk) files through the Shell link COM object.
 * CreateLink sets the target on a new object, creates the link's folder and saves the link through
 * IPersistFile. ResolveLinkTarget loads an existing file and reads back the stored target path.
 * Both get their object from CreateShellLinkComObject.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi.Declarations.Interfaces;
using JetBrains.UI.Interop;

namespace JetBrains.Util.Interop {
    public static class ShellLinkHelper {


        [NotNull]
        public static readonly string ExtensionNoDot = "lnk";


        [NotNull]
        public static readonly string ExtensionWithDot = ".lnk";

        public static unsafe void CreateLink([NotNull]FileSystemPath pathLnkFile, [NotNull]FileSystemPath pathLinkTarget)
        {
            #region Param checks

            if (pathLinkTarget == null)
                throw new ArgumentNullException("pathLinkTarget");
            if (pathLnkFile == null)
                throw new ArgumentNullException("pathLnkFile");

            #endregion

            // Any failure in these steps, including a failed HRESULT assertion, is rethrown as
            // InvalidOperationException with the original as the inner exception.
            try
            {
                IShellLinkW shellLink = ShellLinkHelper.CreateShellLinkComObject();

                var szTarget = pathLinkTarget.FullPath;
                fixed (char* pTarget = szTarget)
                    HResultsEx.Assert(shellLink.SetPath(pTarget),
                        string.Format("Could not set the target path “{0}” on the Shell link “{1}”.", pathLinkTarget, pathLnkFile));

                // The folder that will hold the .lnk file is created before the save.
                pathLnkFile.Directory.CreateDirectory();

                var persistFile = (System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink;
                // true makes the saved file the object's current file.
                persistFile.Save(pathLnkFile.FullPath, true);
            }
            catch (Exception x)
            {
                var ioReEx = new InvalidOperationException("Could create a Shell Link. " + x.Message, x);

                throw ioReEx;
            }
        }


        /// <summary>
        /// The path the .lnk file points to, as stored in the link (the target is not searched for if it moved).
        /// </summary>
        [NotNull]
        public static unsafe FileSystemPath ResolveLinkTarget([NotNull] FileSystemPath pathLnkFile)
        {
            if (pathLnkFile == null)
                throw new ArgumentNullException("pathLnkFile");

            IShellLinkW shellLink = CreateShellLinkComObject();
            // STGM_READ
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink).Load(pathLnkFile.FullPath, 0);

            // 0x8000 is 32768; GetPath receives the buffer length in characters, not bytes.
            const int cch = 0x8000;
            var buffer = new char[cch];
            fixed (char* pBuffer = buffer)
                HResultsEx.Assert(shellLink.GetPath(pBuffer, cch, null, 0),
                    string.Format("Could not get the target path of the Shell link “{0}”.", pathLnkFile));
            // Keeps only the characters before the first null that GetPath wrote.
            return new FileSystemPath(new string(buffer, 0, Array.IndexOf(buffer, '\0')));
        }


        [NotNull]
        public static IShellLinkW CreateShellLinkComObject()
        {
            return (IShellLinkW)new CLSID_ShellLink();
        }
    }
}
