/*
 * Reads the standard fields of the PE optional header that follow the COFF header, rejecting any
 * magic other than the 32-bit or 64-bit signature. It consumes 28 bytes for both formats, so the
 * reader stands 28 bytes past the magic when OptionalNTHeaderBase takes over.
 */
namespace JetBrains.Metadata.Utils.PE
{
    public sealed class PEHeader
    {
        public PEHeader(IBinaryReader reader)
        {
            // The raw value is cast to PESignature whatever it is; the check below decides whether
            // it is valid.
            this.myMagic = (PESignature)reader.ReadUInt16();
            this.myLinkVersionMajor = reader.ReadByte();
            this.myLinkerVersionMinor = reader.ReadByte();

            // Checked after the linker bytes are read, so on failure the reader has advanced 4
            // bytes.
            if (myMagic != PESignature.PE_32BIT && myMagic !=  PESignature.PE_64BIT)
                throw new MetadataReaderException("Invalid PE header.");

            this.myCodeSize = reader.ReadInt32();
            this.myInitializedDataSize = reader.ReadInt32();
            this.myUninitializedDataSize = reader.ReadInt32();
            this.myEpRva = reader.ReadInt32();
            this.myCodeBase = reader.ReadInt32();
            // BaseOfData is read only for PE32 and stays 0 otherwise.
            if (myMagic == PESignature.PE_32BIT)
                this.myDataBase = reader.ReadInt32();
            else
                reader.ReadInt32(); // PE32+ has no BaseOfData: the low half of its 8-byte ImageBase
        }

        public PESignature Magic
        {
            get
            {
                return this.myMagic;
            }
        }
        public byte MajorLinkerVersion
        {
            get
            {
                return this.myLinkVersionMajor;
            }
        }
        public byte MinorLinkerVersion
        {
            get
            {
                return this.myLinkerVersionMinor;
            }
        }
        public int CodeSize
        {
            get
            {
                return this.myCodeSize;
            }
        }
        public int InitializedDataSize
        {
            get
            {
                return this.myInitializedDataSize;
            }
        }
        public int UninitializedDataSize
        {
            get
            {
                return this.myUninitializedDataSize;
            }
        }
        public int EntryPointRva
        {
            get
            {
                return this.myEpRva;
            }
        }
        public int BaseOfCode
        {
            get
            {
                return this.myCodeBase;
            }
        }
        public int BaseOfData
        {
            get
            {
                return this.myDataBase;
            }
        }

        //fields
        private readonly PESignature myMagic;
        /// <summary>
        /// These linker defaults are replaced by the constructor's reads.
        /// </summary>
        private readonly byte myLinkVersionMajor = 6;
        private readonly byte myLinkerVersionMinor = 0;
        private readonly int myCodeSize;
        private readonly int myInitializedDataSize;
        private readonly int myUninitializedDataSize;
        private readonly int myEpRva;
        private readonly int myCodeBase;
        private readonly int myDataBase;
    }
}
