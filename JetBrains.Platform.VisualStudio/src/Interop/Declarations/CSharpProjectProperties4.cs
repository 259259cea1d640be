/*
 * Declares a C# project properties COM interface. It extends the inherited VSLangProj property
 * interfaces with a target framework and an application manifest.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JetBrains.Util;
using VSLangProj;
using VSLangProj2;
using VSLangProj80;

namespace JetBrains.VsIntegration.Interop.Declarations
{
  [ComImport, Guid("9C52F596-60FB-4144-BE49-ADCA8F044790"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), NoReorder]
  public interface CSharpProjectProperties4 : ProjectProperties3, ProjectProperties2, ProjectProperties
  {
    /// <summary>
    /// Member order sets the COM vtable slots after the inherited members, so these two properties
    /// must keep this order. TargetFramework crosses the boundary as a DWORD, and the manifest as a
    /// BSTR.
    /// </summary>
    [DispId(0xbee8), ComAliasName("VSLangProj80.DWORD")]
    uint TargetFramework { [DispId(0xbee8), MethodImpl(MethodImplOptions.InternalCall)][return: ComAliasName("VSLangProj80.DWORD")]get; [param: In, ComAliasName("VSLangProj80.DWORD")][DispId(0xbee8), MethodImpl(MethodImplOptions.InternalCall)]set; }

    [DispId(0xbee9)]
    string ApplicationManifest { [DispId(0xbee9), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)]get; [param: In, MarshalAs(UnmanagedType.BStr)][DispId(0xbee9), MethodImpl(MethodImplOptions.InternalCall)]set; }
  }
}
