/*
 * Holds a platform-invoke mapping: a flags word plus the native module name and entry point name.
 * It can be written to a binary stream and read back. Save and the BinaryReader constructor both
 * use the same order: flags, module name, then import name. Each flag property masks out one bit
 * field of the flags word and casts it to the matching nested enum.
 */
using System.IO;
using JetBrains.Metadata.Access;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.API
{
  public class PInvokeInfo
  {
    private readonly CorPInvokeMap myFlags;
    private readonly string myImportName;
    private readonly string myModuleName;

    public PInvokeInfo(CorPInvokeMap flags, string moduleName, string importName)
    {
      myModuleName = moduleName;
      myFlags = flags;
      myImportName = importName;
    }

    /// <summary>
    /// Must read the fields in the same order that Save writes them.
    /// </summary>
    public PInvokeInfo(BinaryReader reader)
    {
      myFlags = (CorPInvokeMap) reader.ReadInt32();
      myModuleName = reader.ReadString();
      myImportName = reader.ReadString();
    }

    public void Save(BinaryWriter writer)
    {
      writer.Write((int) myFlags);
      writer.Write(myModuleName);
      writer.Write(myImportName);
    }

    public string ModuleName
    {
      get { return myModuleName; }
    }

    public string ImportName
    {
      get { return myImportName; }
    }

    public CallConvSpec CallConv
    {
      // The mask covers every CallConvSpec value. For example, flags 0x0306 give Stdcall here and
      // Auto from CharSet.
      get { return (CallConvSpec) ((int) myFlags & 0x0700); }
    }

    public CharSetSpec CharSet
    {
      get { return (CharSetSpec) ((int) myFlags & 0x0006); }
    }

    public BestFitFlag BestFit
    {
      get { return (BestFitFlag) ((int) myFlags & 0x0030); }
    }

    public ThrowOnUnmappableFlag ThrowOnUnmappable
    {
      get { return (ThrowOnUnmappableFlag) ((int) myFlags & 0x3000); }
    }

    public bool SupportsLastError
    {
      // True only when every bit of pmSupportsLastError is set in the flags.
      get { return (myFlags & CorPInvokeMap.pmSupportsLastError) == CorPInvokeMap.pmSupportsLastError; }
    }

    public enum CharSetSpec
    {
      NotSpecified = 0,
      Ansi = 0x0002,
      Unicode = 0x0004,
      Auto = 0x0006
    }

    public enum CallConvSpec
    {
      NotSpecified = 0,
      Winapi = 0x0100,
      Cdecl = 0x0200,
      Stdcall = 0x0300,
      Thiscall = 0x0400,
      Fastcall = 0x0500
    }

    public enum BestFitFlag
    {
      UseAssemblyDefault = 0,
      Enabled = 0x0010,
      Disabled = 0x0020
    }

    public enum ThrowOnUnmappableFlag
    {
      UseAssemblyDefault = 0,
      Enabled = 0x1000,
      Disabled = 0x2000
    }
  }
}
