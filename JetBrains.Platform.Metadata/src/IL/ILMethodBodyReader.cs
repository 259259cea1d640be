/*
 * Parses a method body header, reading either the one-byte tiny form or the 12-byte fat form, and
 * copies out the IL code bytes. In the fat case it then parses any data sections that follow the
 * code. Each CodeSection reads one 4-byte-aligned section and recursively builds the next one
 * while the MoreSects bit is set. This forms a linked chain, and Clauses flattens it into a single
 * array. Everything is read eagerly in the constructors, so the reader passed in must start at the
 * header byte and ends up positioned after the last section.
 */
using System;
using System.Collections.Generic;
using JetBrains.Metadata.Utils.PE;

namespace JetBrains.Metadata.IL
{
  using JetBrains.Annotations;
  using JetBrains.Metadata.Utils;
  using JetBrains.Util;

  /// <summary>
  /// Represents IL code.
  /// </summary>
  internal sealed class ILMethodBodyReader
  {
    /// <summary>
    /// Represents section that may occur after the method's IL.
    /// Another section follows this one if <code>MoreSects</code> specified.
    /// </summary>
    internal sealed class CodeSection
    {
      /// <summary>
      /// Sections that occur directly after the method code.
      /// </summary>
      [Flags]
      internal enum SectionFlags
      {
        EhTable = 0x01,
        OptILTable = 0x02,
        /// <summary>
        /// FatFormat selects 3-byte lengths and 24-byte clauses; without it, lengths are 1 byte and
        /// clauses are 12 bytes.
        /// </summary>
        FatFormat = 0x40,
        MoreSects = 0x80
      }

      internal struct Clause
      {
        public int Flags;
        public int HandlerLength;
        public int HandlerOffset;
        public int TryLength;
        public int TryOffset;
        public int Value;
      }

      [NotNull]
      private readonly Clause[] myClauses;

      [CanBeNull]
      private readonly CodeSection myNext;

      /// <summary>
      /// Each section starts on a 4-byte boundary, and its length field counts the header bytes
      /// too, which is why skips subtract the bytes already consumed.
      /// </summary>
      public CodeSection([NotNull] IBinaryReader reader)
      {
        myNext = null;
        myClauses = EmptyArray<Clause>.Instance;

        // Rounds the position up to a multiple of 4; for example, 13 becomes 16, and 16 stays 16.
        reader.Position = (reader.Position + 3) / 4 * 4; // alignment to multiple of 4
        var attributes = (SectionFlags)reader.ReadByte();
        if ((attributes & SectionFlags.FatFormat) == 0)
        {
          byte tinyLength = reader.ReadByte();
          if ((attributes & SectionFlags.EhTable) != 0)
          {
            // Skips the two reserved bytes that complete the 4-byte small section header.
            reader.ReadBytes(2);

            // The length includes the 4-byte header, and integer division absorbs it. For example,
            // a length of 28 (4 + 2 × 12) gives 28 / 12 = 2 clauses.
            myClauses = new Clause[tinyLength / 12];
            for (int i = 0; i < myClauses.Length; i++)
            {
              myClauses[i] = new Clause
                               {
                                 Flags = reader.ReadInt16(),
                                 TryOffset = reader.ReadInt16(),
                                 TryLength = reader.ReadByte(),
                                 HandlerOffset = reader.ReadInt16(),
                                 HandlerLength = reader.ReadByte(),
                                 Value = reader.ReadInt32()
                               };
            }
          }
          else
          {
            // Two header bytes were already read, so only the remainder of the section is skipped.
            reader.ReadBytes(tinyLength - 2);
          }
        }
        else
        {
          var byte0 = reader.ReadByte();
          var byte1 = reader.ReadByte();
          var byte2 = reader.ReadByte();
          // The three bytes form a little-endian 24-bit length.
          int fatLength = byte2 << 16 | byte1 << 8 | byte0;
          if ((attributes & SectionFlags.EhTable) != 0)
          {
            // Fat format for EH table
            myClauses = new Clause[fatLength / 24];
            for (int i = 0; i < myClauses.Length; i++)
            {
              myClauses[i] = new Clause
                               {
                                 Flags = reader.ReadInt32(),
                                 TryOffset = reader.ReadInt32(),
                                 TryLength = reader.ReadInt32(),
                                 HandlerOffset = reader.ReadInt32(),
                                 HandlerLength = reader.ReadInt32(),
                                 Value = reader.ReadInt32()
                               };
            }
          }
          else
          {
            // Here the flags byte and three length bytes, four in all, were already read.
            reader.ReadBytes(fatLength - 4);
          }
        }

        if ((attributes & SectionFlags.MoreSects) != 0)
        {
          // Recursion builds the chain, one nested constructor call per section.
          myNext = new CodeSection(reader);
        }
      }

      [CanBeNull]
      public CodeSection Next
      {
        get { return myNext; }
      }

      [NotNull]
      public Clause[] Clauses
      {
        get { return myClauses; }
      }
    }

    [NotNull]
    private readonly byte[] myCode;

    private readonly ILMethodFlags myFlags;
    private readonly uint myLocalsToken;
    private readonly ushort myStackMax;

    [CanBeNull]
    private readonly CodeSection myStartCodeSection;

    public ILMethodBodyReader([NotNull] IBinaryReader reader)
    {
      myStackMax = 0;
      myLocalsToken = 0;
      myCode = null;
      myStartCodeSection = null;

      // The low two bits of the first byte tell the tiny and fat forms apart.
      byte formatHeader = reader.ReadByte();
      myFlags = (ILMethodFlags) formatHeader;
      switch (myFlags & ILMethodFlags.FatCode)
      {
        case ILMethodFlags.TinyCode:
        {
          myStackMax = 0x8;
          // In the tiny form, the upper six bits hold the code size, so at most 63 bytes. The max
          // stack is fixed at 8, and there are no locals or sections.
          int codeSize = formatHeader >> 2;
          myFlags = (ILMethodFlags) (formatHeader & 0x03);
          myCode = reader.ReadBytes(codeSize);
          break;
        }

        case ILMethodFlags.FatCode:
        {
          byte headerExtra = reader.ReadByte();
          // Combines the first byte with the low nibble of the second into a 12-bit flags value.
          // Its 0x8 bit then decides whether data sections follow the code.
          ushort headerSize = (ushort) (formatHeader | ((headerExtra & 0x0f) << 8));
          myStackMax = reader.ReadUInt16();
          int codeSize = reader.ReadInt32();
          // After this read, exactly 12 header bytes have been consumed: 1 + 1 + 2 + 4 + 4.
          myLocalsToken = reader.ReadUInt32();

          myCode = reader.ReadBytes(codeSize);

          if ((headerSize & 8) != 0)
          {
            myStartCodeSection = new CodeSection(reader);
          }
          break;
        }

        default:
          throw new MetadataReaderException("Unknown method header format.");
      }
    }

    public ushort MaxStack
    {
      get { return myStackMax; }
    }

    public uint LocalVarSigToken
    {
      get { return myLocalsToken; }
    }

    [NotNull]
    public byte[] Code
    {
      get { return myCode; }
    }

    public ILMethodFlags Flags
    {
      get { return myFlags; }
    }

    [NotNull]
    public CodeSection.Clause[] Clauses
    {
      // Builds a new array on each call, in chain order; it is empty when there are no sections.
      get
      {
        List<CodeSection.Clause> allClauses = new List<CodeSection.Clause>();
        for (CodeSection curCodeSection = myStartCodeSection; curCodeSection != null; curCodeSection = curCodeSection.Next)
        {
          allClauses.AddRange(curCodeSection.Clauses);
        }
        return allClauses.ToArray();
      }
    }
  }
}
