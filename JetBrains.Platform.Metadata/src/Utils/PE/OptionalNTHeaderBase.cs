/*
 * Reads the Windows-specific part of a PE optional header, which PEFile constructs right after
 * PEHeader has consumed the standard fields. The base constructor reads the fields common to both
 * layouts in file order. It calls the abstract ReadStackHeapSizes at the one point where the
 * formats differ: four 32-bit sizes in OptionalNtHeader32, four 64-bit sizes in
 * OptionalNtHeader64. The reader is left on the first data directory entry, which PEFile reads
 * next.
 */
namespace JetBrains.Metadata.Utils.PE
{
    public abstract class OptionalNTHeaderBase
    {
        /// <summary>
        /// Makes a virtual call from the constructor. In C#, the derived class's field initializers
        /// have already run by then, so the sizes stored by ReadStackHeapSizes are not reset
        /// afterward.
        /// </summary>
        protected OptionalNTHeaderBase(IBinaryReader reader)
        {
            // For PE32+, the image base in the file is 8 bytes and PEHeader has already read its
            // lower half, so this holds the upper four bytes.
            this.myImageBase				= reader.ReadUInt32();
            this.mySectionsAlign			= reader.ReadUInt32();
            this.myFileAlign				= reader.ReadUInt32();
            this.myOsVersionMajor			= reader.ReadUInt16();
            this.myOsVersionMinor			= reader.ReadUInt16();
            this.myImageVersionMajor		= reader.ReadUInt16();
            this.myImageVersionMinor		= reader.ReadUInt16();
            this.mySubsysVersionMajor		= reader.ReadUInt16();
            this.mySubsysVersionMinor		= reader.ReadUInt16();
            this.myReserved					= reader.ReadUInt32();
            this.myImageSize				= reader.ReadUInt32();
            this.myHeaderSize				= reader.ReadUInt32();
            this.myFileCheckSum				= reader.ReadUInt32();
            this.mySubSystem				= reader.ReadUInt16();
            this.myDllCharacteristics		= reader.ReadUInt16();
            // Must sit between DllCharacteristics and LoaderFlags. The override decides whether 16
            // or 32 bytes are consumed here.
            ReadStackHeapSizes(reader);
            this.myLoaderFlags				= reader.ReadUInt32();
            // Skips the 32-bit count of data directories stored in the file. PEFile reads as many
            // entries as NumberOfDataDirectories reports.
            reader.ReadUInt32();
        }

        public uint ImageBase
        {
            get
            {
                return this.myImageBase;
            }
        }
        public uint SectionAlignment
        {
            get
            {
                return this.mySectionsAlign;
            }
        }
        public uint FileAlignment
        {
            get
            {
                return this.myFileAlign;
            }
        }
        public ushort MajorOperatingSystemVersion
        {
            get
            {
                return this.myOsVersionMajor;
            }
        }
        public ushort MinorOperatingSystemVersion
        {
            get
            {
                return this.myOsVersionMinor;
            }
        }
        public ushort MajorImageVersion
        {
            get
            {
                return this.myImageVersionMajor;
            }
        }
        public ushort MinorImageVersion
        {
            get
            {
                return this.myImageVersionMinor;
            }
        }
        public ushort MajorSubsystemVersion
        {
            get
            {
                return this.mySubsysVersionMajor;
            }
        }
        public ushort MinorSubsystemVersion
        {
            get
            {
                return this.mySubsysVersionMinor;
            }
        }
        public uint Reserved
        {
            get
            {
                return this.myReserved;
            }
        }
        public uint ImageSize
        {
            get
            {
                return this.myImageSize;
            }
        }
        public uint HeaderSize
        {
            get
            {
                return this.myHeaderSize;
            }
        }
        public uint FileChecksum
        {
            get
            {
                return this.myFileCheckSum;
            }
        }
        public ushort SubSystem
        {
            get
            {
                return this.mySubSystem;
            }
        }
        public ushort DllCharacteristics
        {
            get
            {
                return this.myDllCharacteristics;
            }
        }
        public uint LoaderFlags
        {
            get
            {
                return this.myLoaderFlags;
            }
        }
        public uint NumberOfDataDirectories
        {
            get
            {
                return this.myDataDirsNo;
            }
        }

        /// <summary>
        /// Called once from the base constructor, before any subclass constructor body runs. An
        /// override must read exactly the four size fields, in order, for the following fields to
        /// line up.
        /// </summary>
        protected abstract void ReadStackHeapSizes(IBinaryReader reader);

        //fields
        private readonly uint myImageBase = 0x00400000;
        private readonly uint mySectionsAlign = 0x2000;
        private readonly uint myFileAlign = 0x200;
        private readonly ushort myOsVersionMajor = 4;
        private readonly ushort myOsVersionMinor;
        private readonly ushort myImageVersionMajor;
        private readonly ushort myImageVersionMinor;
        private readonly ushort mySubsysVersionMajor = 4;
        private readonly ushort mySubsysVersionMinor;
        private readonly uint myReserved;
        private readonly uint myImageSize;
        private readonly uint myHeaderSize;
        private readonly uint myFileCheckSum;
        private readonly ushort mySubSystem;
        private readonly ushort myDllCharacteristics;
        private readonly uint myLoaderFlags;
        /// <summary>
        /// Never assigned by the constructor, so it stays 16. The other initial values in this list
        /// are replaced by the constructor's reads.
        /// </summary>
        private readonly uint myDataDirsNo = 16;
    }

    /// <summary>
    /// The layout PEFile picks when the COFF header's optional-header size equals the 32-bit
    /// constant.
    /// </summary>
    public class OptionalNtHeader32 : OptionalNTHeaderBase
    {
        public OptionalNtHeader32(IBinaryReader reader) : base(reader)
        {            
        }        
        public uint StackReserveSize
        {
            get
            {
                return this.myStackReserveSize;
            }
        }
        public uint StackCommitSize
        {
            get
            {
                return this.myStackCommitSize;
            }
        }
        public uint HeapReserveSize
        {
            get
            {
                return this.myHeapReserveSize;
            }
        }
        public uint HeapCommitSize
        {
            get
            {
                return this.myHeapCommitSize;
            }
        }

        /// <summary>
        /// Consumes 16 bytes: reserve and commit sizes for the stack, then for the heap.
        /// </summary>
        protected override void ReadStackHeapSizes(IBinaryReader reader)
        {
            this.myStackReserveSize			= reader.ReadUInt32();
            this.myStackCommitSize			= reader.ReadUInt32();
            this.myHeapReserveSize			= reader.ReadUInt32();
            this.myHeapCommitSize			= reader.ReadUInt32();
        }

        //fields
        private uint myStackReserveSize = 0x00100000;
        private uint myStackCommitSize = 0x100;
        private uint myHeapReserveSize = 0x00100000;
        private uint myHeapCommitSize = 0x100;
    }

    /// <summary>
    /// Chosen by PEFile for any optional-header size other than the 32-bit one. Its sizes are
    /// 64-bit and exposed as long.
    /// </summary>
    public class OptionalNtHeader64 : OptionalNTHeaderBase
    {
        public OptionalNtHeader64(IBinaryReader reader) : base(reader)
        {            
        }
        public long StackReserveSize
        {
            get
            {
                return this.myStackReserveSize;
            }
        }
        public long StackCommitSize
        {
            get
            {
                return this.myStackCommitSize;
            }
        }
        public long HeapReserveSize
        {
            get
            {
                return this.myHeapReserveSize;
            }
        }
        public long HeapCommitSize
        {
            get
            {
                return this.myHeapCommitSize;
            }
        }

        /// <summary>
        /// Consumes 32 bytes, read as signed 64-bit values, so a size with the top bit set reads as
        /// negative.
        /// </summary>
        protected override void ReadStackHeapSizes(IBinaryReader reader)
        {
            this.myStackReserveSize			= reader.ReadInt64();
            this.myStackCommitSize			= reader.ReadInt64();
            this.myHeapReserveSize			= reader.ReadInt64();
            this.myHeapCommitSize			= reader.ReadInt64();
        }

        //fields
        private long myStackReserveSize = 0x00100000;
        private long myStackCommitSize = 0x100;
        private long myHeapReserveSize = 0x00100000;
        private long myHeapCommitSize = 0x100;
    }
}
