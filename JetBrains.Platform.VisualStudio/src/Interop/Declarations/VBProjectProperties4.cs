/*
 * Declares the Visual Basic project properties COM interface. It adds a target framework, an
 * application manifest and Option Infer to the inherited VSLangProj interfaces, and defines the
 * Option Infer enum.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JetBrains.Util;
using VSLangProj;
using VSLangProj2;
using VSLangProj80;

namespace JetBrains.VsIntegration.Interop.Declarations
{
  [NoReorder]
  [ComImport, Guid("C530B098-ACC9-434E-9671-124EAA73FA00"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
  public interface VBProjectProperties4 : VBProjectProperties3, ProjectProperties3, ProjectProperties2, ProjectProperties
  {
    /// <summary>
    /// These two properties use the same dispatch IDs as the C# declaration. Their order sets
    /// vtable slots after the inherited members, so it must not change.
    /// </summary>
    [DispId(0xbee8), ComAliasName("VSLangProj80.DWORD")]
    uint TargetFramework { [DispId(0xbee8), MethodImpl(MethodImplOptions.InternalCall)][return: ComAliasName("VSLangProj80.DWORD")]get; [param: ComAliasName("VSLangProj80.DWORD"), In][DispId(0xbee8), MethodImpl(MethodImplOptions.InternalCall)]set; }
    [DispId(0xbee9)]
    string ApplicationManifest { [DispId(0xbee9), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)]get; [param: MarshalAs(UnmanagedType.BStr), In][DispId(0xbee9), MethodImpl(MethodImplOptions.InternalCall)]set; }
    /// <summary>
    /// OptionInfer takes pkgOptionInfer, whose explicit values 0 and 1 mean off and on.
    /// </summary>
    [DispId(0x3b05)]
    pkgOptionInfer OptionInfer { [DispId(0x3b05), MethodImpl(MethodImplOptions.InternalCall)]get; [param: In][DispId(0x3b05), MethodImpl(MethodImplOptions.InternalCall)]set; }
  }

  [Guid("39D4F2AE-776E-4948-BDA3-8DEE4C5D4ABD")]
  public enum pkgOptionInfer
  {
    pkgOptionInferOff = 0,
    pkgOptionInferOn = 1,
  }
}
