using System;
using System.IO;
using System.Text;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.Utils.PE
{
  /// <summary>
  /// What a .NET assembly's file says about the runtime it needs: the metadata version string
  /// (e.g. "v4.0.30319") and the platform from the PE header and the CLI header flags.
  /// </summary>
  public class AssemblyRuntimeInfo
  {
    public string MetadataVersion;
    public PlatformType Platform;
    public bool Prefers32Bit;
  }

  /// <summary>
  /// Reads the PE/COFF headers of a file (DOS stub, PE signature, COFF header, optional header,
  /// section table) far enough to find the CLI header and the metadata root.
  /// </summary>
  public static class PEReader
  {
    private const ushort PE32 = 0x10b;
    private const ushort PE32_PLUS = 0x20b;
    private const ushort MACHINE_I386 = 0x14c;
    private const ushort MACHINE_AMD64 = 0x8664;
    private const uint COMIMAGE_FLAGS_ILONLY = 0x1;
    private const uint COMIMAGE_FLAGS_32BITREQUIRED = 0x2;
    private const uint COMIMAGE_FLAGS_32BITPREFERRED = 0x20000;
    private const int CLI_HEADER_DIRECTORY = 14;
    private const uint METADATA_SIGNATURE = 0x424A5342;

    /// <summary>
    /// A text for people, e.g. ".NET v4.0.30319, MSIL", or why there is none.
    /// </summary>
    public static string DescribeAssemblyRuntime(string path)
    {
      try
      {
        var info = ReadRuntimeInfo(path);
        if (info == null)
          return "no .NET runtime (" + path + " is not a .NET assembly)";
        return ".NET " + info.MetadataVersion + ", " + ParseUtil.ToString(info.Platform) + (info.Prefers32Bit ? " (32-bit preferred)" : "");
      }
      catch (Exception e)
      {
        return "unknown runtime (failed to read " + path + ": " + e.Message + ")";
      }
    }

    public static bool IsManagedAssembly(string path)
    {
      try
      {
        return ReadRuntimeInfo(path) != null;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Null when the file is not a PE file or has no CLI header. Throws on read errors and on a
    /// CLI header that points outside the file.
    /// </summary>
    public static AssemblyRuntimeInfo ReadRuntimeInfo(string path)
    {
      using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (var reader = new BinaryReader(stream))
      {
        if (stream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) // "MZ"
          return null;
        stream.Position = 0x3C;
        var peOffset = reader.ReadInt32();
        if (peOffset <= 0 || peOffset + 24 > stream.Length)
          return null;
        stream.Position = peOffset;
        if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
          return null;

        var machine = reader.ReadUInt16();
        var sections = reader.ReadUInt16();
        stream.Position += 12;
        var optionalHeaderSize = reader.ReadUInt16();
        stream.Position += 2;
        var optionalHeader = stream.Position;

        var magic = reader.ReadUInt16();
        if (magic != PE32 && magic != PE32_PLUS)
          return null;
        stream.Position = optionalHeader + (magic == PE32 ? 92 : 108);
        var directories = reader.ReadUInt32();
        if (directories <= CLI_HEADER_DIRECTORY)
          return null;
        stream.Position += CLI_HEADER_DIRECTORY * 8;
        var cliRva = reader.ReadUInt32();
        var cliSize = reader.ReadUInt32();
        if (cliRva == 0 || cliSize == 0)
          return null;

        var sectionTable = optionalHeader + optionalHeaderSize;
        var cliOffset = RvaToOffset(reader, sectionTable, sections, cliRva);
        stream.Position = cliOffset + 8;
        var metadataRva = reader.ReadUInt32();
        reader.ReadUInt32();
        var flags = reader.ReadUInt32();

        stream.Position = RvaToOffset(reader, sectionTable, sections, metadataRva);
        if (reader.ReadUInt32() != METADATA_SIGNATURE)
          throw new BadImageFormatException("Bad metadata signature in " + path);
        stream.Position += 8;
        var length = reader.ReadInt32();
        if (length < 0 || length > 255)
          throw new BadImageFormatException("Bad metadata version length in " + path);
        var version = Encoding.UTF8.GetString(reader.ReadBytes(length)).TrimEnd('\0');

        var info = new AssemblyRuntimeInfo();
        info.MetadataVersion = version;
        if (magic == PE32_PLUS)
          info.Platform = machine == MACHINE_AMD64 ? PlatformType.X64 : PlatformType.Default;
        else if ((flags & COMIMAGE_FLAGS_32BITREQUIRED) != 0 || (flags & COMIMAGE_FLAGS_ILONLY) == 0)
          info.Platform = machine == MACHINE_I386 ? PlatformType.X86 : PlatformType.Default;
        else
          info.Platform = PlatformType.MSIL;
        info.Prefers32Bit = (flags & COMIMAGE_FLAGS_32BITPREFERRED) != 0;
        return info;
      }
    }

    private static long RvaToOffset(BinaryReader reader, long sectionTable, int sections, uint rva)
    {
      for (int i = 0; i < sections; i++)
      {
        reader.BaseStream.Position = sectionTable + i * 40 + 8;
        var virtualSize = reader.ReadUInt32();
        var virtualAddress = reader.ReadUInt32();
        var rawSize = reader.ReadUInt32();
        var rawPointer = reader.ReadUInt32();
        if (rva >= virtualAddress && rva < virtualAddress + Math.Max(virtualSize, rawSize))
          return rva - virtualAddress + rawPointer;
      }
      throw new BadImageFormatException("RVA 0x" + rva.ToString("x") + " lies in no section");
    }
  }
}
