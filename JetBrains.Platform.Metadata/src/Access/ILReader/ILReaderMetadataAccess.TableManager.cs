/*
 * Parses the fixed-layout tables stream of a metadata image and hands out cursors placed on single
 * table rows. TableManager reads the stream header and the row counts. From them it works out the
 * byte width of every heap index, plain table index and coded index, builds each table's row size
 * from those widths, and lays tables 0 through 44 end to end to get their start offsets.
 * GetTableRow checks a table and row number and returns a TableReader whose own clone of the
 * reader sits on that row's first byte, and the caller then reads the columns in order.
 * CodedTokenTables holds, for each coded index kind, the tables whose position in the array is the
 * tag value.
 */
using System;

using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;

namespace JetBrains.Metadata.Access.ILReader
{
  internal sealed class TableManager
  {
    /// <summary>
    /// Indexed by how many tables a coded index can point to, this gives the number of low tag
    /// bits. The constructor shifts the largest row count by it to choose a 2- or 4-byte width, and
    /// the shift amounts in ReadCodedToken must agree. For example, a 3-table list gives 2 bits and
    /// a 20-table list gives 5.
    /// </summary>
    public static readonly int[] CODED_TOKEN_BITS = {
      0, 1, 1, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 4, 4, 4, 4, 5, 5, 5, 5, 5, 5,
      5, 5, 5, 5, 5, 5, 5, 5, 5, 5
    };

    /// <summary>
    /// The constructor reads exactly 24 bytes in this order, which leaves the reader on the array
    /// of row counts that follows.
    /// </summary>
    private sealed class TableHeader
    {
      /// <summary>
      /// Bits 0, 1 and 2 select 4-byte instead of 2-byte indices into the string, GUID and blob
      /// heaps respectively.
      /// </summary>
      public readonly byte HeapSizes;
      public readonly byte MajorVersion;
      public readonly ulong MaskSorted;
      /// <summary>
      /// If bit i is set, table i is present and its row count is stored after the header; the
      /// counts appear in ascending bit order.
      /// </summary>
      public readonly ulong MaskValid;
      public readonly byte MinorVersion;
      public readonly int Reserved;
      public readonly byte RowId;

      public TableHeader([NotNull] IBinaryReader reader)
      {
        Reserved = reader.ReadInt32();
        MajorVersion = reader.ReadUInt8();
        MinorVersion = reader.ReadUInt8();
        HeapSizes = reader.ReadUInt8();
        RowId = reader.ReadUInt8();
        MaskValid = reader.ReadUInt64();
        MaskSorted = reader.ReadUInt64();
      }
    }

    /// <summary>
    /// Keeps no column layout, so the caller must call the Read methods in the row's column order
    /// and with the right kinds. Each call moves the position on by the width the manager worked
    /// out.
    /// </summary>
    private class TableReader : ITableReader
    {
      private readonly TableManager myManager;
      private readonly IBinaryReader myReader;

      /// <summary>
      /// The row starts at the table's offset plus (rid - 1) row sizes, so rid is 1-based; for
      /// example, rid 3 with 6-byte rows starts 12 bytes into the table. The reader is cloned so
      /// this cursor moves apart from the manager and from other row readers. There is no range
      /// check here; GetTableRow does it.
      /// </summary>
      public TableReader(TableManager manager, MetadataTableId tableId, int rid)
      {
        myManager = manager;
        int i = (int) tableId;
        int rowSize = manager.TableRowSize[i];
        int offset = manager.TableOffsets[i] + (rid - 1) * rowSize;
        myReader = manager.myReader.Clone();
        myReader.Position = offset;
      }

      public ushort ReadUInt16()
      {
        return myReader.ReadUInt16();
      }

      public uint ReadUInt32()
      {
        return myReader.ReadUInt32();
      }

      /// <summary>
      /// Like ReadGuid and ReadBlob below, this reads 2 bytes unless the header flag made the heap
      /// index 4 bytes wide. A 2-byte value is widened without sign, while a 4-byte one is read as
      /// a signed int.
      /// </summary>
      public int ReadString()
      {
        if (myManager.StringIdxSize == 4)
          return myReader.ReadInt32();

        return myReader.ReadUInt16();
      }

      public int ReadGuid()
      {
        if (myManager.GuidIdxSize == 4)
          return myReader.ReadInt32();

        return myReader.ReadUInt16();
      }

      public int ReadBlob()
      {
        if (myManager.BlobIdxSize == 4)
          return myReader.ReadInt32();

        return myReader.ReadUInt16();
      }

      /// <summary>
      /// Values up to 44 are plain table ids. The column is 2 bytes when that table has at most
      /// 65535 rows and 4 bytes otherwise, matching TokenSize, and the raw value becomes the row
      /// number of a token for that table. Larger values are read as coded indices.
      /// </summary>
      public uint ReadToken(MetadataTokenType type)
      {
        if ((int) type <= 44)
          return ILReaderMetadataAccess.MakeToken(
            (MetadataTableId) type,
            myManager.TableRows[(int) type] <= 0xFFFF
              ? myReader.ReadUInt16()
              : myReader.ReadInt32());

        return ReadCodedToken((EncodedTokenType) type);
      }

      /// <summary>
      /// The low tag bits pick the target table and the remaining bits give the row number. For
      /// example, a TypeDefOrRef value of 13 has tag 13 &amp; 3 = 1, so TypeRef, and row 13
      /// &gt;&gt; 2 = 3. The tag widths and table orders here repeat the arrays in CodedTokenTables
      /// and must be changed together. A tag with no case, or a kind with no case, yields 0.
      /// </summary>
      private uint ReadCodedToken(EncodedTokenType type)
      {
        // The width comes from TokenSize, set in the constructor from the largest row count among
        // this kind's tables.
        int codedIndex = myManager.SizeToken((MetadataTokenType) type) == 4
                          ? myReader.ReadInt32()
                          : myReader.ReadUInt16();
        int index;
        switch (type)
        {
          case EncodedTokenType.TypeDefOrRef:
            index = codedIndex >> 2;
            switch (codedIndex & 3)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeDef, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeRef, index);

              case 2: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeSpec, index);

              default: return 0;
            }

          case EncodedTokenType.HasConstant:
            index = codedIndex >> 2;
            switch (codedIndex & 3)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.FieldDef, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Param, index);

              case 2: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Property, index);

              default: return 0;
            }

          // This kind uses five tag bits because it spans 20 tables.
          case EncodedTokenType.HasCustomAttribute:
            index = codedIndex >> 5;
            switch (codedIndex & 31)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.MethodDef, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.FieldDef, index);

              case 2: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeRef, index);

              case 3: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeDef, index);

              case 4: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Param, index);

              case 5: return ILReaderMetadataAccess.MakeToken(MetadataTableId.InterfaceImpl, index);

              case 6: return ILReaderMetadataAccess.MakeToken(MetadataTableId.MemberRef, index);

              case 7: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Module, index);

              case 8: return ILReaderMetadataAccess.MakeToken(MetadataTableId.DeclSecurity, index);

              case 9: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Property, index);

              case 10: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Event, index);

              case 11: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Signature, index);

              case 12: return ILReaderMetadataAccess.MakeToken(MetadataTableId.ModuleRef, index);

              case 13: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeSpec, index);

              case 14: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Assembly, index);

              case 15: return ILReaderMetadataAccess.MakeToken(MetadataTableId.AssemblyRef, index);

              case 16: return ILReaderMetadataAccess.MakeToken(MetadataTableId.File, index);

              case 17: return ILReaderMetadataAccess.MakeToken(MetadataTableId.ExportedType, index);

              case 18: return ILReaderMetadataAccess.MakeToken(MetadataTableId.ManifestResource, index);

              case 19: return ILReaderMetadataAccess.MakeToken(MetadataTableId.GenericParam, index);

              default: return 0;
            }

          case EncodedTokenType.HasFieldMarshal:
            index = codedIndex >> 1;
            switch (codedIndex & 1)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.FieldDef, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Param, index);

              default: return 0;
            }

          case EncodedTokenType.HasDeclSecurity:
            index = codedIndex >> 2;
            switch (codedIndex & 3)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeDef, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.MethodDef, index);

              case 2: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Assembly, index);

              default: return 0;
            }

          case EncodedTokenType.MemberRefParent:
            index = codedIndex >> 3;
            switch (codedIndex & 7)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeDef, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeRef, index);

              case 2: return ILReaderMetadataAccess.MakeToken(MetadataTableId.ModuleRef, index);

              case 3: return ILReaderMetadataAccess.MakeToken(MetadataTableId.MethodDef, index);

              case 4: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeSpec, index);

              default: return 0;
            }

          case EncodedTokenType.HasSemantics:
            index = codedIndex >> 1;
            switch (codedIndex & 1)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Event, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Property, index);

              default: return 0;
            }

          case EncodedTokenType.MethodDefOrRef:
            index = codedIndex >> 1;
            switch (codedIndex & 1)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.MethodDef, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.MemberRef, index);

              default: return 0;
            }

          case EncodedTokenType.MemberForwarded:
            index = codedIndex >> 1;
            switch (codedIndex & 1)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.FieldDef, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.MethodDef, index);

              default: return 0;
            }

          case EncodedTokenType.Implementation:
            index = codedIndex >> 2;
            switch (codedIndex & 3)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.File, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.AssemblyRef, index);

              case 2: return ILReaderMetadataAccess.MakeToken(MetadataTableId.ExportedType, index);

              default: return 0;
            }

          // Only tags 2 and 3 produce a token here; every other tag in this 3-bit space yields 0.
          case EncodedTokenType.CustomAttributeType:
            index = codedIndex >> 3;
            switch (codedIndex & 7)
            {
              case 2: return ILReaderMetadataAccess.MakeToken(MetadataTableId.MethodDef, index);

              case 3: return ILReaderMetadataAccess.MakeToken(MetadataTableId.MemberRef, index);

              default: return 0;
            }

          case EncodedTokenType.ResolutionScope:
            index = codedIndex >> 2;
            switch (codedIndex & 3)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.Module, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.ModuleRef, index);

              case 2: return ILReaderMetadataAccess.MakeToken(MetadataTableId.AssemblyRef, index);

              case 3: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeRef, index);

              default: return 0;
            }

          case EncodedTokenType.TypeOrMethodDef:
            index = codedIndex >> 1;
            switch (codedIndex & 1)
            {
              case 0: return ILReaderMetadataAccess.MakeToken(MetadataTableId.TypeDef, index);

              case 1: return ILReaderMetadataAccess.MakeToken(MetadataTableId.MethodDef, index);

              default: return 0;
            }
        }

        return 0;
      }
    }

    // ReSharper disable InconsistentNaming
    public readonly int StringIdxSize, GuidIdxSize, BlobIdxSize;

    // ReSharper restore InconsistentNaming

    [NotNull]
    private readonly IBinaryReader myReader;

    /// <summary>
    /// Used only to name the image in exception messages.
    /// </summary>
    [NotNull]
    private readonly string myImageMoniker;

    /// <summary>
    /// All four are indexed by table id. TokenSize also holds coded index widths, each stored at
    /// its EncodedTokenType's integer value, which is why it is longer than 64.
    /// </summary>
    public readonly int[] TableOffsets, TableRows, TableRowSize, TokenSize;

    /// <summary>
    /// The arguments are checked before anything is read. The reader must be positioned at the
    /// tables stream header; it is cloned and only the clone advances. The steps depend on each
    /// other and must stay in this order: header, row counts, index widths, row sizes, then
    /// offsets.
    /// </summary>
    public TableManager([NotNull] IBinaryReader reader, [NotNull] string imageMoniker)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");
      if (imageMoniker == null)
        throw new ArgumentNullException("imageMoniker");
      myImageMoniker = imageMoniker;
      TableRows = new int[64];
      TableRowSize = new int[64];
      TableOffsets = new int[64];
      TokenSize = new int[96];
      myReader = reader.Clone();

      TableHeader header = new TableHeader(myReader);
      // For example, HeapSizes 0x05 gives 4-byte string and blob indices and 2-byte GUID indices.
      StringIdxSize = ((header.HeapSizes & 1) == 0) ? 2 : 4;
      GuidIdxSize = ((header.HeapSizes & 2) == 0) ? 2 : 4;
      BlobIdxSize = ((header.HeapSizes & 4) == 0) ? 2 : 4;

      for (int i = 0; i < 64; i++)
      {
        // An absent table gets 0 rows and no count is read, which keeps the reader aligned with
        // the next present table's count. A plain index into the table is 2 bytes up to 65535 rows
        // and 4 bytes above that.
        TableRows[i] = ((header.MaskValid >> (i & 63)) & 1) != 0 ? myReader.ReadInt32() : 0;
        TokenSize[i] = (TableRows[i] <= 65535) ? 2 : 4;
      }

      // A coded index fits in 2 bytes only if the largest row count among its tables, shifted left
      // by the tag bits, stays at or below 65535. For example, HasConstant has 3 tables and so 2
      // tag bits; with 20000 rows that gives 80000, so the index takes 4 bytes.
      foreach (EncodedTokenType type in Enum.GetValues(typeof (EncodedTokenType)))
      {
        MetadataTableId[] list = CodedTokenTables.CodedTokenList(type);
        int max = 0;
        for (int j = 0; j < list.Length; j++)
          max = max > TableRows[(int) list[j]] ? max : TableRows[(int) list[j]];
        max <<= CODED_TOKEN_BITS[list.Length] & 31;
        int value = max <= 65535 ? 2 : 4;
        TokenSize[(int) type] = value;
      }

      // Each entry sums that table's column widths. Fixed columns are literal byte counts, and the
      // rest use the heap and token widths computed above. A wrong width here moves the offset of
      // every later table.
      TableRowSize[0] = 2 + SizeString + SizeGuid + SizeGuid + SizeGuid;
      TableRowSize[1] = SizeToken(MetadataTokenType.ResolutionScope) + SizeString + SizeString;
      TableRowSize[2] = 4 + SizeString + SizeString + SizeToken(MetadataTokenType.TypeDefOrRef) +
                        SizeToken(MetadataTokenType.Field) + SizeToken(MetadataTokenType.MethodDef);
      TableRowSize[3] = SizeToken(MetadataTokenType.Field);
      TableRowSize[4] = 2 + SizeString + SizeByteArray;
      TableRowSize[5] = SizeToken(MetadataTokenType.MethodDef);
      TableRowSize[6] = 8 + SizeString + SizeByteArray + SizeToken(MetadataTokenType.Param);
      TableRowSize[7] = SizeToken(MetadataTokenType.Param);
      TableRowSize[8] = 4 + SizeString;
      TableRowSize[9] = SizeToken(MetadataTokenType.TypeDef) + SizeToken(MetadataTokenType.TypeDefOrRef);
      TableRowSize[10] = SizeToken(MetadataTokenType.MemberRefParent) + SizeString + SizeByteArray;
      TableRowSize[11] = 2 + SizeToken(MetadataTokenType.HasConstant) + SizeByteArray;
      TableRowSize[12] = SizeToken(MetadataTokenType.HasCustomAttribute) +
                         SizeToken(MetadataTokenType.CustomAttributeType) + SizeByteArray;
      TableRowSize[13] = SizeToken(MetadataTokenType.HasFieldMarshal) + SizeByteArray;
      TableRowSize[14] = 2 + SizeToken(MetadataTokenType.HasDeclSecurity) + SizeByteArray;
      TableRowSize[15] = 6 + SizeToken(MetadataTokenType.TypeDef);
      TableRowSize[16] = 4 + SizeToken(MetadataTokenType.Field);
      TableRowSize[17] = SizeByteArray;
      TableRowSize[18] = SizeToken(MetadataTokenType.TypeDef) + SizeToken(MetadataTokenType.Event);
      TableRowSize[19] = SizeToken(MetadataTokenType.Event);
      TableRowSize[20] = 2 + SizeString + SizeToken(MetadataTokenType.TypeDefOrRef);
      TableRowSize[21] = SizeToken(MetadataTokenType.TypeDef) + SizeToken(MetadataTokenType.Property);
      TableRowSize[22] = SizeToken(MetadataTokenType.Property);
      TableRowSize[23] = 2 + SizeString + SizeByteArray;
      TableRowSize[24] = 2 + SizeToken(MetadataTokenType.MethodDef) + SizeToken(MetadataTokenType.HasSemantics);
      TableRowSize[25] = SizeToken(MetadataTokenType.TypeDef) + SizeToken(MetadataTokenType.MethodDefOrRef) +
                         SizeToken(MetadataTokenType.MethodDefOrRef);
      TableRowSize[26] = SizeString;
      TableRowSize[27] = SizeByteArray;
      TableRowSize[28] = 2 + SizeToken(MetadataTokenType.MemberForwarded) + SizeString +
                         SizeToken(MetadataTokenType.Module);
      TableRowSize[29] = 4 + SizeToken(MetadataTokenType.Field);
      TableRowSize[30] = 8;
      TableRowSize[31] = 4;
      TableRowSize[32] = 16 + SizeByteArray + SizeString + SizeString;
      TableRowSize[33] = 4;
      TableRowSize[34] = 12;
      TableRowSize[35] = 12 + SizeByteArray + SizeString + SizeString + SizeByteArray;
      TableRowSize[36] = 4 + SizeToken(MetadataTokenType.AssemblyRef);
      TableRowSize[37] = 12 + SizeToken(MetadataTokenType.AssemblyRef);
      TableRowSize[38] = 4 + SizeString + SizeByteArray;
      TableRowSize[39] = 8 + SizeString + SizeString + SizeToken(MetadataTokenType.Implementation);
      TableRowSize[40] = 8 + SizeString + SizeToken(MetadataTokenType.Implementation);
      TableRowSize[41] = SizeToken(MetadataTokenType.TypeDef) + SizeToken(MetadataTokenType.TypeDef);
      TableRowSize[42] = 4 + SizeToken(MetadataTokenType.TypeOrMethodDef) + SizeString;
      TableRowSize[43] = SizeToken(MetadataTokenType.MethodDefOrRef) + SizeByteArray;
      TableRowSize[44] = SizeToken(MetadataTokenType.GenericParam) + SizeToken(MetadataTokenType.TypeDefOrRef);

      // The reader now sits just after the last row count, where table 0's rows begin. Each table
      // starts where the one before it ends, so a table with 0 rows takes no space; for example,
      // 10 rows of 6 bytes move the next offset on by 60 bytes.
      int offset = myReader.Position;
      for (int i = 0; i <= 44; i++)
      {
        // Checked here because a zero size would give every row of the table the same offset.
        if (TableRowSize[i] <= 0)
          Assertion.Fail("row size == 0 for row " + i);
        TableOffsets[i] = offset;
        offset += TableRowSize[i]*TableRows[i];
      }
    }

    private int SizeString
    {
      get { return StringIdxSize; }
    }

    private int SizeGuid
    {
      get { return GuidIdxSize; }
    }

    private int SizeByteArray
    {
      get { return BlobIdxSize; }
    }

    private int SizeToken(MetadataTokenType tokenType)
    {
      return TokenSize[(int) tokenType];
    }

    /// <summary>
    /// Throws IndexOutOfRangeException, naming the image, for a table id outside 0..44 or a rid
    /// outside 1..row count. A table with no rows accepts no rid.
    /// </summary>
    public ITableReader GetTableRow(MetadataTableId table, int rid)
    {
      int tableId = (int) table;
      if (tableId < 0 || tableId > 44)
        throw new IndexOutOfRangeException(string.Format("tableId({0}) is invalid in {1}", tableId, myImageMoniker));
      if (rid <= 0 || rid > TableRows[tableId])
        throw new IndexOutOfRangeException(
          string.Format("rid({0}) is outside of (0, {1}] in table {2} file {3}", rid, TableRows[tableId], table,
            myImageMoniker));

      return new TableReader(this, table, rid);
    }

    /// <summary>
    /// The token's RID is cast from uint to int before the range checks.
    /// </summary>
    public ITableReader GetTableRow(MetadataToken token)
    {
      return GetTableRow(token.TableId, (int) token.RID);
    }

    /// <summary>
    /// Makes the same checks as GetTableRow but without messages. The result is in the same
    /// coordinates as the reader's Position. Because rid is unsigned here, the rid &lt;= 0 test
    /// only rejects 0.
    /// </summary>
    public int GetRowOffset(MetadataToken token)
    {
      int tableId = (int) token.TableId;
      uint rid = token.RID;
      if (tableId < 0 || tableId > 44)
        throw new IndexOutOfRangeException();
      if (rid <= 0 || rid > TableRows[tableId])
        throw new IndexOutOfRangeException();

      return (int) (TableOffsets[tableId] + (rid - 1)*TableRowSize[tableId]);
    }

    /// <summary>
    /// Same as the token overload, taking a table id and an int rid.
    /// </summary>
    public int GetRowOffset(MetadataTableId table, int rid)
    {
      int tableId = (int) table;
      if (tableId < 0 || tableId > 44)
        throw new IndexOutOfRangeException();
      if (rid <= 0 || rid > TableRows[tableId])
        throw new IndexOutOfRangeException();

      return TableOffsets[tableId] + (rid - 1)*TableRowSize[tableId];
    }
  }

  /// <summary>
  /// The order in each array is the tag order: an entry's index is the value stored in the low bits
  /// of a coded index. The array's length sets the number of tag bits through CODED_TOKEN_BITS.
  /// </summary>
  public static class CodedTokenTables
  {
    /// <summary>
    /// Five entries give three tag bits; ReadCodedToken maps only tags 2 and 3 for this kind.
    /// </summary>
    private static readonly MetadataTableId[] ourCustomAttributeType = {
      MetadataTableId.TypeRef, MetadataTableId.TypeDef, MetadataTableId.MethodDef, MetadataTableId.MemberRef,
      MetadataTableId.Name
    };

    private static readonly MetadataTableId[] ourHasConstant = {
      MetadataTableId.FieldDef, MetadataTableId.Param, MetadataTableId.Property
    };

    /// <summary>
    /// Twenty entries, which is why this kind uses five tag bits.
    /// </summary>
    private static readonly MetadataTableId[] ourHasCustomAttribute = {
      MetadataTableId.MethodDef, MetadataTableId.FieldDef, MetadataTableId.TypeRef, MetadataTableId.TypeDef,
      MetadataTableId.Param, MetadataTableId.InterfaceImpl, MetadataTableId.MemberRef, MetadataTableId.Module,
      MetadataTableId.DeclSecurity, MetadataTableId.Property, MetadataTableId.Event, MetadataTableId.Signature,
      MetadataTableId.ModuleRef, MetadataTableId.TypeSpec, MetadataTableId.Assembly, MetadataTableId.AssemblyRef,
      MetadataTableId.File, MetadataTableId.ExportedType, MetadataTableId.ManifestResource, MetadataTableId.GenericParam
    };

    private static readonly MetadataTableId[] ourHasDeclSecurity = {
      MetadataTableId.TypeDef, MetadataTableId.MethodDef, MetadataTableId.Assembly
    };

    private static readonly MetadataTableId[] ourHasFieldMarshal = {
      MetadataTableId.FieldDef, MetadataTableId.Param
    };

    private static readonly MetadataTableId[] ourHasSemantic = {
      MetadataTableId.Event, MetadataTableId.Property
    };

    private static readonly MetadataTableId[] ourImplementation = {
      MetadataTableId.File, MetadataTableId.AssemblyRef, MetadataTableId.ExportedType
    };

    private static readonly MetadataTableId[] ourMemberForwarded = {MetadataTableId.FieldDef, MetadataTableId.MethodDef};

    private static readonly MetadataTableId[] ourMemberReferenceParent = {
      MetadataTableId.TypeDef, MetadataTableId.TypeRef, MetadataTableId.ModuleRef, MetadataTableId.MethodDef,
      MetadataTableId.TypeSpec
    };

    private static readonly MetadataTableId[] ourMethodOrMethodReference = {
      MetadataTableId.MethodDef, MetadataTableId.MemberRef
    };

    private static readonly MetadataTableId[] ourResolutionScope = {
      MetadataTableId.Module, MetadataTableId.ModuleRef, MetadataTableId.AssemblyRef, MetadataTableId.TypeRef
    };

    private static readonly MetadataTableId[] ourTypeOrMethodDef = {
      MetadataTableId.TypeDef, MetadataTableId.MethodDef
    };

    private static readonly MetadataTableId[] ourTypeOrTypeReference = {
      MetadataTableId.TypeDef, MetadataTableId.TypeRef, MetadataTableId.TypeSpec
    };

    /// <summary>
    /// Returns the tag used to encode tableId under the given coded kind, which is its position in
    /// the list; for example, TypeRef under TypeDefOrRef gives 1. A table that is not in the list
    /// goes to Logger.Fail and, if that returns, gives 0.
    /// </summary>
    public static int GetCodedTableId(EncodedTokenType type, MetadataTableId tableId)
    {
      MetadataTableId[] array = CodedTokenList(type);
      for (int i = 0; i < array.Length; i++)
      {
        if (array[i] == tableId)
        {
          return i;
        }
      }

      Logger.Fail("Wrong tableId to code in GetCodedTableId. Type {0}, tableId {1}", type, tableId);
      return 0;
    }

    /// <summary>
    /// Returns the shared static arrays themselves, so callers must not change them. A kind with no
    /// case throws MetadataReaderException. The TableManager constructor calls this for every
    /// EncodedTokenType value, so a new enum value needs a case here.
    /// </summary>
    public static MetadataTableId[] CodedTokenList(EncodedTokenType type)
    {
      switch (type)
      {
        case EncodedTokenType.TypeDefOrRef:
          return ourTypeOrTypeReference;

        case EncodedTokenType.HasConstant:
          return ourHasConstant;

        case EncodedTokenType.CustomAttributeType:
          return ourCustomAttributeType;

        case EncodedTokenType.HasSemantics:
          return ourHasSemantic;

        case EncodedTokenType.ResolutionScope:
          return ourResolutionScope;

        case EncodedTokenType.HasFieldMarshal:
          return ourHasFieldMarshal;

        case EncodedTokenType.HasDeclSecurity:
          return ourHasDeclSecurity;

        case EncodedTokenType.MemberRefParent:
          return ourMemberReferenceParent;

        case EncodedTokenType.MethodDefOrRef:
          return ourMethodOrMethodReference;

        case EncodedTokenType.MemberForwarded:
          return ourMemberForwarded;

        case EncodedTokenType.Implementation:
          return ourImplementation;

        case EncodedTokenType.HasCustomAttribute:
          return ourHasCustomAttribute;

        case EncodedTokenType.TypeOrMethodDef:
          return ourTypeOrMethodDef;

        default:
          throw new MetadataReaderException("Invalid reference token.");
      }
    }
  }
}
