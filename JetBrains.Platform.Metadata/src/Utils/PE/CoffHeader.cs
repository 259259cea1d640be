/*
 * Parses and checks the COFF file header, reading eight fields in fixed on-disk order from a
 * reader positioned at the header start. After reading, the constructor throws
 * MetadataReaderException in four cases: the signature is wrong, the machine ID is not a declared
 * MachineId value, the optional header size matches none of the four accepted sizes, or a COFF
 * symbol table is indicated. An instance that gets constructed therefore holds values that passed
 * every check, and the properties only return them.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Metadata.Utils.PE
{
  /// <summary>
  /// COFFHeader class.
  /// Describes the portable executable format header.
  /// Please do become friends with the PE foramt documentation at
  /// http://www.microsoft.com/whdc/system/platform/firmware/PECOFF.mspx .
  /// </summary>
  public sealed class CoffHeader
  {
    private readonly Characteristics myCharacteristics;
    private readonly MachineId myMachine;
    private readonly OptHeaderSize myOptHeaderSize;
    private readonly ushort mySectionsNo;
    private readonly uint mySignature;
    private readonly uint mySymbolsNo;
    private readonly uint mySymTablePtr;
    private readonly uint myTimeStamp;

    /// <summary>
    /// Constructs the COFF header instance.
    /// </summary>
    /// <param name="reader">Reader positioned at the COFF header start.</param>
    public CoffHeader([NotNull] IBinaryReader reader)
    {
      mySignature = 0x4550;
      myMachine = MachineId.I386;
      mySectionsNo = 0;
      myTimeStamp = 0;
      mySymTablePtr = 0;
      mySymbolsNo = 0;
      myOptHeaderSize = OptHeaderSize.IMAGE_SIZEOF_NT_OPTIONAL32_HEADER;
      myCharacteristics = Characteristics.RELOCS_STRIPPED | Characteristics.EXECUTABLE_IMAGE |
                          Characteristics.LINE_NUMS_STRIPPED | Characteristics.LOCAL_SYMS_STRIPPED |
                          Characteristics.MACHINE_32BIT;

      // Reads run in on-disk order: 4-byte signature, 2-byte machine, 2-byte section count, three
      // 4-byte values, then two 2-byte values, 20 bytes in all.
      mySignature = reader.ReadUInt32();
      myMachine = (MachineId) reader.ReadUInt16();
      mySectionsNo = reader.ReadUInt16();
      myTimeStamp = reader.ReadUInt32();
      mySymTablePtr = reader.ReadUInt32();
      mySymbolsNo = reader.ReadUInt32();
      myOptHeaderSize = (OptHeaderSize) reader.ReadUInt16();
      myCharacteristics = (Characteristics) reader.ReadUInt16();
      // The signature must equal 0x4550. Any other value fails before the remaining checks run.
      if (mySignature != 0x4550)
      {
        throw new MetadataReaderException("Invalid COFF header.");
      }
      // Enum.IsDefined accepts only values declared in MachineId, so an unlisted machine code is
      // refused even when the rest of the header is well formed.
      if (!Enum.IsDefined(typeof (MachineId), myMachine))
      {
        throw new MetadataReaderException("Invalid COFF header: unknown machine ID");
      }
      // The size must be exactly one of these four OptHeaderSize constants. Any other size is
      // refused.
      if (myOptHeaderSize != OptHeaderSize.IMAGE_SIZEOF_NT_OPTIONAL32_HEADER &&
          myOptHeaderSize != OptHeaderSize.IMAGE_SIZEOF_NT_OPTIONAL64_HEADER &&
          myOptHeaderSize != OptHeaderSize.IMAGE_SIZEOF_ROM_OPTIONAL_HEADER &&
          myOptHeaderSize != OptHeaderSize.IMAGE_SIZEOF_STD_OPTIONAL_HEADER)
      {
        throw new MetadataReaderException("Invalid COFF header: unknown optional header size");
      }
      // Both the symbol table pointer and the symbol count must be zero. A nonzero value in either
      // field is enough to refuse the header.
      if (mySymTablePtr != 0 || mySymbolsNo != 0)
      {
        throw new MetadataReaderException("Invalid symbol table in COFF header.");
      }
    }

    public uint Signature
    {
      get { return mySignature; }
    }

    /// <summary>
    /// Machine ID.
    /// </summary>
    public MachineId Machine
    {
      get { return myMachine; }
    }

    /// <summary>
    /// Number of sections.
    /// </summary>
    public ushort NumberOfSections
    {
      get { return mySectionsNo; }
    }

    public uint TimeStamp
    {
      get { return myTimeStamp; }
    }

    /// <summary>
    /// Contains file offset of the COFF symbol table or 0 if 
    /// no COFF symbol table is present.
    /// </summary>
    public uint PointerToSymbolTable
    {
      get { return mySymTablePtr; }
    }

    public uint NumberOfSymbols
    {
      get { return mySymbolsNo; }
    }

    public OptHeaderSize OptionalHeaderSize
    {
      get { return myOptHeaderSize; }
    }

    public Characteristics Characteristics
    {
      get { return myCharacteristics; }
    }
  }
}
