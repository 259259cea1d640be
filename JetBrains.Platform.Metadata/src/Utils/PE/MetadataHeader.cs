/*
 * Parses the CLI metadata root that PEFile locates through the CLI header. The root holds a
 * signature, version numbers, a NUL-padded version string aligned to four bytes, flags, and a
 * counted list of stream headers, each giving a stream's name, offset and size. SectionHeader
 * decodes one fixed-size entry of the PE section table, and SectionHeaderTable indexes such
 * entries by name. MetadataHeader, SectionHeader and StreamHeader each read sequentially from the
 * reader's current position and leave it just past what they parsed, so callers must position the
 * reader first and construct in file order.
 */
using System.Diagnostics;

namespace JetBrains.Metadata.Utils.PE
{
    public sealed class MetadataHeader
    {
        public MetadataHeader(IBinaryReader reader)
        {
            // The alignment below is measured from here, the start of the header, not from stream
            // offset 0.
            int startHeader = reader.Position;
            this.mySignature    = reader.ReadUInt32();
            this.myVersionMajor = reader.ReadUInt16();
            this.myVersionMinor = reader.ReadUInt16();
            this.myReserved     = reader.ReadUInt32();
            int verStringLength = reader.ReadInt32();
            int strOffset = reader.Position;
            string verString = new System.Text.ASCIIEncoding().GetString(reader.ReadBytes(verStringLength));
            // NUL padding is removed from both ends of the decoded text.
            myVersionString = verString.Trim(new char[]{'\0'});
            //align to 4-byte boundary
            int pos = strOffset + verStringLength - startHeader + 3;
            // Rounds the end of the version string up to a multiple of four from the header start.
            // With 16 fixed bytes before the string and a length of 10, 16+10+3=29 masks down to
            // 28, so the flags are read 28 bytes past the header start.
            pos &= ~3;
            pos += startHeader;
            reader.Position = pos;
            myFlags = reader.ReadUInt16();
            
            // Checked only after the version string and flags have been read. A signature other
            // than SIGNATURE or a version other than 1.1 aborts with MetadataReaderException.
            if(mySignature != SIGNATURE)
                throw new MetadataReaderException("Invalid meta-data header.");

            if(myVersionMajor != 1 || myVersionMinor != 1)
                throw new MetadataReaderException("Invalid meta-data version.");

            // The stream count follows the flags directly, and the stream headers follow it back
            // to back, each leaving the reader aligned for the next.
            this.myStreams = new StreamHeader[reader.ReadUInt16()];
            
            for(int i = 0; i < this.myStreams.Length; i++)
            {
                this.myStreams[i] = new StreamHeader(reader);
            }

        }
        public uint Signature
        {
            get
            { 
                return this.mySignature;
            }
        }
        public ushort MajorVersion
        {
            get
            {
                return this.myVersionMajor;
            }
        }
        public ushort MinorVersion
        {
            get
            {
                return this.myVersionMinor;
            }
        }
        public uint Reserved
        {
            get
            {
                return this.myReserved;
            }
        }
	    public string VersionString
        {
		    get
            {
			    return myVersionString;
		    }
	    }
	    public int Flags
        {
		    get
            {
			    return myFlags;
		    }
	    }
            
        public StreamHeader[] StreamHeaders
        {
            get
            {
                return this.myStreams;
            }
        }
        
        /// <summary>
        /// Compared against the first four bytes of the header, read little-endian.
        /// </summary>
        public const int SIGNATURE = 0x424a5342;
        //fields
        private readonly uint mySignature;
        private readonly ushort myVersionMajor;
        private readonly ushort myVersionMinor;
        private readonly uint myReserved;
        private readonly string myVersionString;
        private readonly int myFlags;
        private readonly StreamHeader[] myStreams;
    }
    
    [DebuggerDisplay("Start={myVirtualAddress} Size={myVirtualSize}")]
    public sealed class SectionHeader
    {
        /// <summary>
        /// Consumes exactly 40 bytes: an 8-byte name, six 32-bit fields, two 16-bit counts and the
        /// 32-bit characteristics. Shorter names are NUL-padded in the file, and those NULs are
        /// trimmed.
        /// </summary>
        public SectionHeader(IBinaryReader reader)
        {
            this.myName = new System.Text.ASCIIEncoding().GetString(reader.ReadBytes(8)).Trim(new char[]{'\0'});
            this.myVirtualSize              = reader.ReadInt32();
            this.myVirtualAddress           = reader.ReadInt32();
            this.myRawDataSize              = reader.ReadInt32();
            this.myRawDataPtr               = reader.ReadInt32();
            this.myRelocationsPtr           = reader.ReadInt32();
            this.myLineNumbersPtr           = reader.ReadInt32();
            this.myRelocationsNo            = reader.ReadUInt16();
            this.myLineNumbersNo            = reader.ReadUInt16();
            this.myCharacteristics          = reader.ReadInt32();
	    }
        public string Name
        {
            get
            {
                return this.myName;
            }
        }
        public int VirtualSize
        {
            get
            {
                return this.myVirtualSize;
            }
        }
        public int VirtualAddress
        {
            get
            {
                return this.myVirtualAddress;
            }
        }
        public int SizeOfRawData
        {
            get
            {
                return this.myRawDataSize;
            }
        }
        public int PointerToRawData
        {
            get
            {
                return this.myRawDataPtr;
            }
        }
        public int PointerToRelocations
        {
            get
            {
                return this.myRelocationsPtr;
            }
        }
        public int PointerToLineNumbers
        {
            get
            {
                return this.myLineNumbersPtr;
            }
        }
        public ushort NumberOfRelocations
        {
            get
            {
                return this.myRelocationsNo;
            }
        }
        public ushort NumberOfLineNumbers
        {
            get
            {
                return this.myLineNumbersNo;
            }
        }
        public int Characteristics
        {
            get
            {
                return this.myCharacteristics;
            }
        }

        //fields
        private readonly string myName;
        private readonly int myVirtualSize;
        private readonly int myVirtualAddress;
        private readonly int myRawDataSize;
        private readonly int myRawDataPtr;
        private readonly int myRelocationsPtr;
        private readonly int myLineNumbersPtr;
        private readonly ushort myRelocationsNo;
        private readonly ushort myLineNumbersNo;
        private readonly int myCharacteristics;
    }

    
    /// <summary>
    /// Maps section names to headers. AddSection with a name already present replaces the earlier
    /// entry, and looking up an absent name yields null through the Hashtable indexer.
    /// </summary>
    public sealed class SectionHeaderTable : System.Collections.DictionaryBase
    {
        internal void AddSection(SectionHeader hdr)
        {
            this.InnerHashtable[hdr.Name] = hdr;
        }

        public SectionHeader this[string name]
        { 
            get
            {
                return (SectionHeader)this.InnerHashtable[name];
            }
        }
    }

    public sealed class StreamHeader 
    {
        //fields
        private readonly int myOffset;
        private readonly int mySize;
        private readonly string myName;
        /// <summary>
        /// Reads a 4-byte offset, a 4-byte size, and then a NUL-terminated name padded so that the
        /// name field, terminator included, is a multiple of four bytes long.
        /// </summary>
        public StreamHeader(IBinaryReader reader)
        {
            this.myOffset = reader.ReadInt32();
            this.mySize   = reader.ReadInt32();
            byte[] name = new byte[64];
            int i = 0;
            byte b;

            do 
            {
                // Names of up to 63 bytes fit with their terminator. A 64th non-zero byte makes
                // the next iteration throw.
                if (i >= name.Length)
                    throw new MetadataReaderException("Invalid stream header name.");
                b = reader.ReadByte();
                name[i++] = b;
            } while(b != (byte)0);

            // i counts the terminator. "#~" gives i=3 and 1 padding byte, "#Strings" gives i=9 and
            // 3 padding bytes, and a length already a multiple of four gets none.
            int paddingSize = i%4 != 0 ? 4 - (i%4) : 0;
            if (paddingSize > 0)
                reader.ReadBytes(paddingSize);

            // The whole 64-byte array is decoded, and the unused zero bytes are trimmed off
            // afterward.
            string strName  = new System.Text.UTF8Encoding().GetString(name);
            this.myName = strName.Trim(new char[]{'\0'});
        }
        public int Offset
        {
            get
            {
                return this.myOffset;
            }
        }
        public int Size
        {
            get
            {
                return this.mySize;
            }
        }
        public string Name
        {
            get
            {
                return this.myName;
            }
        }
    }
}
