/*
 * Holds a shell interop constant as a pointer-sized value of minus one.
 */
using System;

using Microsoft.VisualStudio.Shell.Interop;

using JetBrains.VsIntegration.Interop.Declarations.TextManager;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
    public class Consts
    {
        public static readonly IntPtr DOCDATAEXISTING_UNKNOWN = (IntPtr) (-1);
    }
}
