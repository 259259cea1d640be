/*
 * Parses a PE image from a reader positioned at its first byte. It reads the DOS header, then the
 * COFF, standard and Windows-specific optional headers at the DOS header's offset, then the data
 * directories and the section table, and, when the image has a CLI header, the metadata root. The
 * constructor advances the caller's reader, but first keeps a clone made before parsing for later
 * use by GetDirectory. The section headers drive RvaToVa, which turns directory RVAs into file
 * offsets for every later lookup.
 */
using System;
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils.PE.Directories;

namespace JetBrains.Metadata.Utils.PE
{
    public class PEFile
    {
        public PEFile(IBinaryReader reader)
        {
            myReader = reader.Clone();
            int startHeader = reader.Position;
            this.myDosHeader = new DosHeader(reader);
            // LfaNew is relative to where the image starts in the reader.
            reader.Position = (int)(startHeader + this.myDosHeader.LfaNew);
            this.myCOFFHeader = new CoffHeader(reader);
            this.myPEHeader   = new PEHeader(reader);

            // Any size other than the 32-bit constant is treated as the 64-bit layout.
            if(this.myCOFFHeader.OptionalHeaderSize == OptHeaderSize.IMAGE_SIZEOF_NT_OPTIONAL32_HEADER)
            {
                this.myNTHeader = new OptionalNtHeader32(reader);
            }
            else
            {
                this.myNTHeader = new OptionalNtHeader64(reader);
            }
			
            DataDirectory[] tempDirs  = new DataDirectory[this.myNTHeader.NumberOfDataDirectories];

            for(int i = 0; i < tempDirs.Length; i++)
            {
                tempDirs[ i ] = new DataDirectory(reader);
            }

            this.myDirs = tempDirs;

            this.mySectionsTable = new SectionHeader[this.myCOFFHeader.NumberOfSections];
            for(int i = 0; i < this.myCOFFHeader.NumberOfSections; i++)
			{
                this.mySectionsTable[i] = new SectionHeader(reader);
            }

            // In the PE format, entry 14 of the data directory table is the CLI header. The array
            // here always has 16 entries, so the index is in range.
            DataDirectory dataDir = this.myDirs[14];

            //if this image contains a CLI header, read meta-data
            if(dataDir.RVA != 0)
            {
                // RvaToVa needs the section table, so this step must come after the sections are
                // read.
                reader.Position = RvaToVa(dataDir.RVA);
                this.myCLIHeader = new CLIHeader(reader, this);

                // MetadataStartOffset is used directly as a reader position.
                reader.Position       = this.myCLIHeader.MetadataStartOffset;
                this.myMetadataHeader = new MetadataHeader(reader);
            }
        }

        public DosHeader DOSheader
        {
            get
            {
                return this.myDosHeader;
            }
        }
        public CoffHeader COFFheader
        {
            get
            {
                return this.myCOFFHeader;
            }
        }
        public PEHeader PEheader
        {
            get
            {
                return this.myPEHeader;
            }
        }
        public OptionalNTHeaderBase NTheader
        {
            get
            {
                return this.myNTHeader;
            }
        }
        public DataDirectory[] Entries
        {
            get
            {
                return this.myDirs;
            }
        }
        public SectionHeader[] Sections
        {
            get
            {
                return this.mySectionsTable;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public object GetDirectory(int directoryId)
        {
            if (directoryId >= myDirs.Length || directoryId < 0)
            {
                throw new ArgumentOutOfRangeException(
                    "directoryId",
                    directoryId,
                    String.Format(CultureInfo.InvariantCulture, "Must be in range 0 - {0}", myDirs.Length));
            }

            // A zero size marks an absent directory. Only ids 2 and 6 produce an object; every
            // other id returns null.
            if (myDirs[directoryId].Size == 0)
                return null;

            PEDirectoryBase directory = CreateDictionary(directoryId, myDirs[directoryId].Size);

            if (directory == null)
                return null;

            // Moves the shared clone's position and does not restore it. Each call returns a newly
            // read directory object.
            myReader.Position = RvaToVa(myDirs[ directoryId ].RVA);
            directory.Read(myReader, myDirs[ directoryId ].Size);

            return directory;
        }

        private static PEDirectoryBase CreateDictionary(int directoryId, int dirSize)
        {
            switch (directoryId)
            {
                case 2:
                    return new EntireResourceDirectory();
                case 6:
                    // In the PE format, one debug directory entry is 28 bytes, so a smaller size
                    // cannot hold an entry.
                    if (dirSize < 28)
                        return null;
                    return new DebugDirectory();
            }

            return null;
        }


        /// <summary>
        /// Returns a file offset, not an address. It finds the section whose range [VirtualAddress,
        /// VirtualAddress + SizeOfRawData) holds rva and rebases rva onto PointerToRawData. For a
        /// section at 0x2000 with 0x1000 raw bytes at file offset 0x400, rva 0x2050 maps to 0x450,
        /// while 0x3000 falls outside. The mixed uint and int operands are compared and subtracted
        /// as long. An RVA that lies in no section throws.
        /// </summary>
        public int RvaToVa(uint rva)
        {
            for(int i = 0; i < this.myCOFFHeader.NumberOfSections; i++)
            {
                SectionHeader section = this.mySectionsTable[i];

                if (rva < section.VirtualAddress || rva >= section.VirtualAddress + section.SizeOfRawData)
                    continue;

                return (int)(section.PointerToRawData + (rva - section.VirtualAddress));
            }

            throw new MetadataReaderException("Invalid RVA address '0x" + rva.ToString("x8", CultureInfo.InvariantCulture) + "'.");
        }
        
        private readonly IBinaryReader myReader;
        //header parts
        private readonly DosHeader myDosHeader;
        private readonly CoffHeader myCOFFHeader;
        private readonly PEHeader myPEHeader;
        private readonly OptionalNTHeaderBase myNTHeader;
        private readonly DataDirectory[] myDirs;
        private readonly SectionHeader[] mySectionsTable;
        //cli header
        private readonly CLIHeader myCLIHeader;
        //metadata header
        private readonly MetadataHeader myMetadataHeader;

        [CanBeNull]
        public CLIHeader CLIHeader
        {
            get
            {
                return this.myCLIHeader;
            }
        }
        [CanBeNull]
        public MetadataHeader MetadataHeader
        {
            get
            {
                return this.myMetadataHeader;
            }
        }

        public IBinaryReader Reader
        {
            get
            {
                return this.myReader;
            }
        }
    }
}
