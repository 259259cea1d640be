using System;

namespace JetBrains.Metadata.Utils.PE
{
  // Field values of the PE/COFF headers (Microsoft PE/COFF specification; ECMA-335 II.25).

  /// <summary>Machine field of the COFF header; an image for any other machine is refused.</summary>
  public enum MachineId : ushort
  {
    I386 = 0x014c,
    ARMNT = 0x01c4,
    IA64 = 0x0200,
    AMD64 = 0x8664,
    ARM64 = 0xaa64
  }

  /// <summary>Characteristics field of the COFF header.</summary>
  [Flags]
  public enum Characteristics : ushort
  {
    RELOCS_STRIPPED = 0x0001,
    EXECUTABLE_IMAGE = 0x0002,
    LINE_NUMS_STRIPPED = 0x0004,
    LOCAL_SYMS_STRIPPED = 0x0008,
    MACHINE_32BIT = 0x0100
  }

  /// <summary>SizeOfOptionalHeader field of the COFF header.</summary>
  public enum OptHeaderSize : ushort
  {
    IMAGE_SIZEOF_STD_OPTIONAL_HEADER = 28,
    IMAGE_SIZEOF_ROM_OPTIONAL_HEADER = 56,
    IMAGE_SIZEOF_NT_OPTIONAL32_HEADER = 224,
    IMAGE_SIZEOF_NT_OPTIONAL64_HEADER = 240
  }

  /// <summary>Magic of the optional header.</summary>
  public enum PESignature : ushort
  {
    PE_32BIT = 0x010b,
    PE_64BIT = 0x020b
  }

  /// <summary>Flags of the CLI header (ECMA-335 II.25.3.3.1).</summary>
  [Flags]
  public enum CLIFlags : uint
  {
    IL_ONLY = 0x00000001,
    REQUIRED_32BIT = 0x00000002
  }

  /// <summary>The platform an image runs on, from its CLI flags and machine.</summary>
  public enum TargetPlatform
  {
    MSIL,
    X86,
    X64
  }
}
