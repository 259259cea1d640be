/*
 * Reads .NET metadata tables straight out of an unmanaged copy of either a whole PE image or a
 * bare metadata root, and answers token-based queries about types, members, parameters,
 * attributes, layouts and assembly info. The constructor finds where the metadata starts and
 * copies it. It then builds the stream and table managers and works out a few column offsets that
 * the list-based lookups reuse. Most queries work out a row offset from a token and read
 * fixed-width columns at known byte positions. Owner/child relations are resolved in two ways:
 * sorted-column search plus neighbour expansion for keyed tables, and list-start columns for
 * TypeDef, MethodDef, PropertyMap and EventMap. Two lazily built maps are created under a lock.
 * The sort state of each table is learnt on the first full scan and kept for later searches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Metadata.Access.ILReader.StreamsAccess;
using JetBrains.Metadata.Access.ILReader.StreamsAccess.Tables;
using JetBrains.Metadata.Access.ILReader.StreamsAccess.Tables.CodedTokens;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.Metadata.Access.ILReader
{
  /// <summary>
  /// Every query reads from the one metadata blob held by the instance. Token arguments are assumed
  /// to point at existing rows; row offsets come from the table manager without further range
  /// checks here.
  /// </summary>
  internal sealed class ILReaderMetadataAccess : IMetadataAccess
  {
    #region Fields

    /// <summary>
    /// Byte offset of the FieldList column inside a TypeDef row. GetFields and GetFieldProperties
    /// both depend on it for the field list and its owner lookup.
    /// </summary>
    private readonly int myFieldsListOffsetInTypeDefTable;
    /// <summary>
    /// Unmanaged copy of the metadata bytes; every offset used below is relative to the start of
    /// this block, not to the file.
    /// </summary>
    private readonly UnmanagedBlob myImage;
    private readonly StreamsManager myStreams;
    /// <summary>
    /// Byte offset of the MethodList column inside a TypeDef row, which directly follows FieldList.
    /// </summary>
    private readonly int myMethodsListOffsetInTypeDefTable;
    /// <summary>
    /// Byte offset of the ParamList column inside a MethodDef row.
    /// </summary>
    private readonly int myParamListOffsetInMethodDefTable;
    private readonly TableManager myTables;
    
    private readonly FileSystemPath myImageFile;
    private readonly TargetPlatform myTargetPlatform;
    private readonly DateTime myImageFileTimestamp;

    private readonly AssemblyNameReader myNameReader;
    /// <summary>
    /// File offset of the CLI resources directory, or -1 when the input was a bare metadata root or
    /// the PE image has no usable resources directory.
    /// </summary>
    private readonly long myResourcesDirectoryOffset;
    private readonly IMetadataAssemblyInfo myMetadataAssemblyInfo;

    /// <summary>
    /// Built once on first use by NestedTypeMap. The field is volatile so the unlocked null check
    /// in the getter sees a fully assigned reference.
    /// </summary>
    private volatile OneToSetMap<MetadataToken, MetadataToken> myNestedTypeMap;
    /// <summary>
    /// Built once on first use by TypeName2TokenMapping, with the same double-checked pattern as
    /// the nested type map.
    /// </summary>
    private volatile ReadOnlyDictionary<string, MetadataToken> myTypeName2TokenMap;

    #endregion

    #region Impl of ILowLevelMetadataAccess

    internal FileSystemPath ImageFile
    {
      get { return myImageFile; }
    }

    /// <summary>
    /// Frees the unmanaged metadata copy. Any later query reads from released memory, so this must
    /// be the last call on the instance.
    /// </summary>
    internal void DisposeMemory()
    {
      myImage.InternalUnmanagedBlock.Dispose();
    }

    internal DateTime ImageFileTimestamp
    {
      get { return myImageFileTimestamp; }
    }

    /// <summary>
    /// Tables whose key column is assumed to be sorted from the start, so SearchInTable can use
    /// binary search on them without first scanning.
    /// </summary>
    private static readonly TablesOrderingState SortedByPrimaryKeyTables = TablesOrderingState.CreateFromSortedTablesList(
      MetadataTableId.ClassLayout, MetadataTableId.Constant, MetadataTableId.CustomAttribute,
      MetadataTableId.DeclSecurity, MetadataTableId.FieldLayout, MetadataTableId.FieldMarshal, MetadataTableId.FieldRva,
      MetadataTableId.GenericParam, MetadataTableId.GenericParamConstraint, MetadataTableId.ImplMap,
      MetadataTableId.InterfaceImpl, MetadataTableId.MethodImpl, MetadataTableId.MethodSemantics,
      MetadataTableId.NestedClass );

    /// <summary>
    /// Per-table sort state used by SearchInTable. Tables not listed above start in an unknown
    /// state and get marked SORTED or UNSORTED after their first linear scan.
    /// </summary>
    private TablesOrderingState myTablesOrdering = SortedByPrimaryKeyTables;

    /// <summary>
    /// The stream must be readable and seekable from position 0. A null imageFile is allowed and
    /// only changes the name used in error messages.
    /// </summary>
    public ILReaderMetadataAccess([NotNull] Stream stream, [CanBeNull] FileSystemPath imageFile, DateTime imageFileTimestamp)
    {
      if (stream == null)
        throw new ArgumentNullException("stream");

      myImageFile = imageFile;
      myImageFileTimestamp = imageFileTimestamp;

      var fileName = myImageFile == null ? "(memory)" : myImageFile.FullPath;

      // Native image  
      stream.Position = 0;
      // The first four bytes decide the input kind: a metadata root signature or a PE DOS header.
      var data = new StreamBinaryReader(stream);
      data.Position = 0;
      var magic = data.ReadUInt32();

      data.Position = 0;

      // The stream already starts at the metadata root, so the whole stream is copied and no PE
      // resource directory exists.
      if (magic == 0x424A5342 /* "BSJB" metadata root */)
      {
        myTargetPlatform = TargetPlatform.MSIL;
        stream.Position = 0;
        myResourcesDirectoryOffset = -1;
        myImage = new UnmanagedBlob(UnmanagedBlock.CreateFromStream(stream));
      }
      else if ((magic & 0xFFFF) == 0x5A4D /* "MZ" */)
      {
        // A PE image is parsed only to locate the CLI header; the copy below holds just the
        // metadata bytes, not the whole file.
        var image = new PEFile(data);

        var cliHeader = image.CLIHeader;

        if (cliHeader == null)
          throw new MetadataReaderException("No CLI header in " + fileName);

        // Platform comes from the CLI flags combined with the COFF machine field.
        myTargetPlatform = TargetPlatformUtil.GetTargetPlatform(cliHeader.Flags, image.COFFheader.Machine);
        myResourcesDirectoryOffset = GetResourcesDirectoryOffset(image);

        // The stream is positioned at the metadata start so exactly MetaData.Size bytes are copied
        // from there.
        stream.Position = (long)cliHeader.MetadataStartOffset;
        myImage = new UnmanagedBlob(UnmanagedBlock.CreateFromStream(stream, cliHeader.MetaData.Size));
      }
      else
      {
        // Anything that is neither a metadata root nor starts with the DOS signature is rejected
        // before any state is built.
        throw new MetadataReaderException("Invalid magic in " + fileName);
      }

      // Stream and table managers must exist before the column offsets below, because those
      // offsets depend on heap index widths and coded-token widths.
      myStreams = new StreamsManager(myImage, fileName);
      myNameReader = new AssemblyNameReader(myStreams);
      myTables = myStreams.Tables;


      // A TypeDef row is Flags (4 bytes), TypeName and TypeNamespace string indexes, then Extends
      // as a TypeDefOrRef coded index, then FieldList. With 2-byte string indexes and a 2-byte
      // Extends, FieldList sits at 4 + 4 + 2 = 10.
      myFieldsListOffsetInTypeDefTable = 4 + 2 * myTables.StringIdxSize + myTables.TokenSize[(int)MetadataTokenType.TypeDefOrRef];
      // MethodList follows FieldList, whose width is the Field table index width. In the example
      // above with a 2-byte Field index it sits at 12.
      myMethodsListOffsetInTypeDefTable = myFieldsListOffsetInTypeDefTable + myTables.TokenSize[ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.FieldDef)];
      // A MethodDef row is RVA (4), ImplFlags (2), Flags (2), Name string index, Signature blob
      // index, then ParamList. With 2-byte heap indexes this gives 8 + 2 + 2 = 12.
      myParamListOffsetInMethodDefTable = 8 + myTables.StringIdxSize + myTables.BlobIdxSize;

      // Created last because it reads through this instance's name reader and table manager.
      myMetadataAssemblyInfo = new ILReaderMetadataAssemblyInfo(this);
    }

    /// <summary>
    /// Maps the resources directory RVA to a file offset. It returns -1 when there is no CLI
    /// header, the directory is empty, its RVA is zero, or the mapping gives a non-positive offset.
    /// </summary>
    private static long GetResourcesDirectoryOffset(PEFile file)
    {
      CLIHeader cliHeader = file.CLIHeader;
      if (cliHeader == null)
        return -1;
      DataDirectory resourcesDir = cliHeader.Resources;
      if (resourcesDir.Size <= 0)
        return -1;
      uint resourcesRva = (uint)resourcesDir.RVA;
      if (resourcesRva == 0)
        return -1;
      int resourcesOffsetInFile = file.RvaToVa( resourcesRva );
      if (resourcesOffsetInFile <= 0)
        return -1;
      return resourcesOffsetInFile;
    }

    public IMetadataProvider MetadataProvider
    {
      get { return ILReaderMetadataProvider.Instance; }
    }

    public IMetadataAssemblyInfo GetAssemblyInfo()
    {
      return myMetadataAssemblyInfo;
    }

    public Guid Mvid
    {
      get
      {
        // The Module row is Generation (2 bytes) then a Name string index, so the Mvid guid index
        // starts right after those.
        var offsetOfField = myTables.GetRowOffset(MetadataTableId.Module, 1 /* Module Table contains only one row. See Partition2 II.22 */) +
                            2 /* The size of Generation column which is always zero*/ +
                            myTables.StringIdxSize; // Name column
        // The guid heap index is read at the width chosen by the heap size flags and then resolved
        // to the GUID value.
        var guidIndex = GetGuid(ReadGuid(offsetOfField));

        var mvid = guidIndex;
        // A zero GUID is treated as an unreadable module identity rather than returned.
        if (mvid.Equals(Guid.Empty))
          throw new MetadataReaderException( "No MVID" );
        return mvid;
      }
    }

    public TargetPlatform TargetPlatform
    {
      get { return myTargetPlatform; }
    }

    /// <summary>
    /// Returns RIDs 1 through the table row count; a table with no rows yields From 1 and To 0.
    /// </summary>
    public MetadataTokenRange GetModuleRefs()
    {
      return new MetadataTokenRange(MetadataTableId.ModuleRef, 1, myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.ModuleRef)]);
    }

    public MetadataTokenRange GetTypeDefs()
    {
      return new MetadataTokenRange(MetadataTableId.TypeDef, 1, myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeDef)]);
    }

    /// <summary>
    /// Uses a row reader in which each Read call takes the next column in order, so the reads must
    /// keep the column order Flags, Name, Namespace, Extends.
    /// </summary>
    public TypeDefProperties GetTypeDefProperties(MetadataToken typeDef)
    {
      var tableReader = myTables.GetTableRow(typeDef);
      var typeDefFlags = (CorTypeAttr)tableReader.ReadUInt32();
      // See Partition_II 22.37 for TypeDef columns

      var typeName = GetString(tableReader.ReadString());
      var typeNamespace = GetString(tableReader.ReadString());

      // Extends is decoded from its TypeDefOrRef coded form into a full token; a type with no base
      // type gives a zero RID.
      var extends = tableReader.ReadToken(MetadataTokenType.TypeDefOrRef);

      return new TypeDefProperties(ExtensionMethods.ToMetadataToken(extends), typeDefFlags, typeNamespace, typeName);
    }

    /// <summary>
    /// Reads the TypeRef row column by column at explicit offsets: ResolutionScope coded index,
    /// then TypeName, then TypeNamespace.
    /// </summary>
    public TypeRefProperties GetTypeRefProperties(MetadataToken typeRef)
    {
      var ptr = myTables.GetRowOffset(typeRef);

      var resolutionScope = ExtensionMethods.ToMetadataToken(ReadToken(ptr, MetadataTokenType.ResolutionScope));
      ptr += myTables.TokenSize[(int)MetadataTokenType.ResolutionScope];
      var typeName = GetString(ReadString(ptr));
      ptr += myTables.StringIdxSize;
      var typeNamespace = GetString(ReadString(ptr));

      return new TypeRefProperties(resolutionScope, typeNamespace, typeName);
    }

    public IBlob GetTypeSpecBlob(MetadataToken typeSpec)
    {
      // The row holds only a blob index, so the row offset is also the offset of that index.
      var signatureBlobOffset = ReadBlob(myTables.GetRowOffset(typeSpec)); // TypeSpec table consists of the only column
      return GetBlob(signatureBlobOffset);
    }

    public IBlob GetStandaloneSignatureBlob(MetadataToken standaloneSig)
    {
      var signatureBlobOffset = ReadBlob(myTables.GetRowOffset(standaloneSig)); // StandAloneSig table consists of the only column
      return GetBlob(signatureBlobOffset);
    }

    /// <summary>
    /// A MethodSpec row is a MethodDefOrRef coded index followed by the instantiation blob index.
    /// </summary>
    public MethodSpecProperties GetMethodSpecProperties(MetadataToken methodSpec)
    {
      var offset = myTables.GetRowOffset(methodSpec);
      var methodToken = ReadToken(offset, MetadataTokenType.MethodDefOrRef); // Method column
      var signatureBlobOffset = ReadBlob(offset + myTables.TokenSize[(int)MetadataTokenType.MethodDefOrRef]); // Inst column. See Partition2 II.22
      return new MethodSpecProperties( new MetadataToken(methodToken), GetBlob(signatureBlobOffset) );
    }

    /// <summary>
    /// Linear scan over every MethodSpec row. A row matches only when its decoded token equals the
    /// given token value exactly, and results come back in RID order.
    /// </summary>
    public MetadataToken[] FindMethodSpecs(MetadataToken methodDefOrRef)
    {
      var result = new LocalList<MetadataToken>();

      var methodSpecRows = myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodSpec)];
      var rowSize = myTables.TableRowSize[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodSpec)];
      var ptr = myTables.TableOffsets[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodSpec)];

      for (var rid = 1; rid <= methodSpecRows; rid++)
      {
        // ReadToken decodes the coded index into a full token (table in the top byte), which is
        // what makes a direct compare with the token value possible.
        var methodSpecMethodRef = ReadToken(ptr, MetadataTokenType.MethodDefOrRef);
        if (methodSpecMethodRef == methodDefOrRef.Value)
          result.Add(new MetadataToken(MetadataTableId.MethodSpec, rid));

        ptr += rowSize;
      }

      return result.ToArray();
    }
    
    /// <summary>
    /// GenericParam rows are Number (2), Flags (2), then Owner, so the owner key is at offset 4.
    /// The search finds one matching row and the cluster step widens it to all adjacent rows with
    /// the same owner.
    /// </summary>
    public MetadataTokenRange GetGenericParameters(MetadataToken ownerToken)
    {
      var foundTokenRow = SearchInTable(MetadataTableId.GenericParam, 4, MetadataTokenType.TypeOrMethodDef, ownerToken);
      if (foundTokenRow.IsNil)
        return MetadataTokenRange.CreateEmptyRange(MetadataTableId.GenericParam );

      var genericParams = FindTokensClusterInTable(foundTokenRow, 4, MetadataTokenType.TypeOrMethodDef);

      // The cluster interval is 0-based row indexes; adding 1 turns it into RIDs.
      return new MetadataTokenRange(MetadataTableId.GenericParam, genericParams.From + 1, genericParams.To + 1);
    }


    public GenericParamProperties GetGenericParamProperties(MetadataToken gpToken)
    {
      // Column order is Number, Flags, Owner, Name; Number is the parameter's position in the
      // owner's generic parameter list.
      var genericParamRow = myTables.GetTableRow(gpToken);
      ushort paramIndex = genericParamRow.ReadUInt16();
      var flags = (CorGenericParamAttr)genericParamRow.ReadUInt16();
      var owner = genericParamRow.ReadToken(MetadataTokenType.TypeOrMethodDef).ToMetadataToken();
      var name = GetString(genericParamRow.ReadString());

      return new GenericParamProperties(name, paramIndex, owner, flags, GetGenericParamContstraints(gpToken));
    }


    /// <summary>
    /// InterfaceImpl rows are Class (TypeDef index) then Interface (TypeDefOrRef), so the key is at
    /// offset 0 and the interface column starts after one TypeDef index.
    /// </summary>
    public MetadataToken[] GetInterfaceImplementations(MetadataToken typeToken)
    {
      var implFoundRow = SearchInTable(MetadataTableId.InterfaceImpl, 0, MetadataTokenType.TypeDef, typeToken);
      if (implFoundRow.IsNil)
        return EmptyArray<MetadataToken>.Instance;
      var implFoundCluster = FindTokensClusterInTable(implFoundRow, 0, MetadataTokenType.TypeDef);

      return ReadTokensFromTable(MetadataTableId.InterfaceImpl, myTables.TokenSize[ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeDef)], MetadataTokenType.TypeDefOrRef,
        implFoundCluster);
    }

    /// <summary>
    /// Only four tables are handled; each switch case skips the fixed-width leading columns to
    /// reach the Name string index.
    /// </summary>
    public string GetMemberName(MetadataToken memberToken)
    {
      var ptr = myTables.GetRowOffset(memberToken);
      switch (memberToken.TableId)
      {
        case MetadataTableId.MethodDef:
          // MethodDef skips RVA (4), ImplFlags (2) and Flags (2) to reach Name at offset 8.
          return GetString(ReadString(ptr + 2 + 4 + 2));
        // ReSharper disable PossibleUnintendedLabelUsage
        case MetadataTableId.FieldDef:
        case MetadataTableId.Event:
        case MetadataTableId.Property:
          // Field, Event and Property rows all start with a 2-byte flags column, so Name is at
          // offset 2 for each.
          return GetString(ReadString(ptr + 2));
        // ReSharper restore PossibleUnintendedLabelUsage
        default:
          throw new NotSupportedException("Can't get member name for token: " + memberToken);
      }
    }

    /// <summary>
    /// The field range comes from this type's FieldList value and the next TypeDef row's FieldList.
    /// </summary>
    public MetadataTokenRange GetFields(MetadataToken typeToken)
    {
      int tokenOffset = myFieldsListOffsetInTypeDefTable;
      return ReadTokenInterval(typeToken, tokenOffset, MetadataTableId.FieldDef);
    }

    /// <summary>
    /// A Field row is Flags (2), Name, Signature blob. The owning type is found by binary search
    /// over the TypeDef FieldList column.
    /// </summary>
    public FieldProperties GetFieldProperties(MetadataToken fieldToken)
    {
      var offset = myTables.GetRowOffset(fieldToken);
      var flags = (CorFieldAttr)myImage.ReadUInt16(offset);
      var name = GetString(ReadString (offset + 2));
      var blob = GetBlob(ReadBlob(offset + 2 + myTables.StringIdxSize));

      var owner = EntityToOwnerIntervalLookup(fieldToken, myFieldsListOffsetInTypeDefTable, MetadataTableId.TypeDef);

      IBlob constant = null;
      int constantLength = 0;
      ushort typeCode = 0;
      // The Constant table is searched only when the field flags say a default exists; otherwise
      // constant stays null and its length 0.
      if ((flags & CorFieldAttr.fdHasDefault) == CorFieldAttr.fdHasDefault)
      {
        ReadConstant(fieldToken, out constant, out typeCode);
        if (constant != null)
          constantLength = constant.Length;
      }

      // Get RVA.
      uint rva = 0;
      // FieldRva rows are RVA (4) then Field index, so the search key is at offset 4 and the RVA
      // is read from the row start. Without a matching row the RVA stays 0.
      if ((flags & CorFieldAttr.fdHasFieldRVA) == CorFieldAttr.fdHasFieldRVA)
      {
        var foundTokenRow = SearchInTable(MetadataTableId.FieldRva, 4, MetadataTokenType.Field, fieldToken);
        if (!foundTokenRow.IsNil)
        {
          var fieldRvaRowOffset = myTables.GetRowOffset(foundTokenRow);
          rva = myImage.ReadUInt32(fieldRvaRowOffset);
        }
      }

      // typeCode holds the Constant row's type byte plus its padding byte; the byte cast keeps
      // only the low byte before the element type cast.
      return new FieldProperties(name, owner, flags, blob, (ElementType)(byte)typeCode, constant, constantLength, rva);
    }

    public MetadataTokenRange GetMethods(MetadataToken typeToken)
    {
      return ReadTokenInterval(typeToken, myMethodsListOffsetInTypeDefTable, MetadataTableId.MethodDef);
    }

    /// <summary>
    /// String heap indexes are 4 bytes when the heap size flags say so and 2 bytes otherwise; the
    /// same rule applies to the GUID and blob readers below.
    /// </summary>
    private int ReadString(int offset)
    {
      if (myTables.StringIdxSize == 4)
        return myImage.ReadInt32(offset);

      return myImage.ReadUInt16(offset);
    }

    private int ReadGuid(int offset)
    {
      if (myTables.GuidIdxSize == 4)
        return myImage.ReadInt32(offset);

      return myImage.ReadUInt16(offset);
    }

    private int ReadBlob(int offset)
    {
      if (myTables.BlobIdxSize == 4)
        return myImage.ReadInt32(offset);

      return myImage.ReadUInt16(offset);
    }

    public MethodProperties GetMethodProperties(MetadataToken methodToken)
    {
      // Reads the MethodDef columns at fixed positions: RVA at 0, ImplFlags at 4, Flags at 6, Name
      // at 8, Signature after the string index.
      var offset = myTables.GetRowOffset(methodToken);
      var methodCodeRva = myImage.ReadUInt32(offset);
      var implFlags = (CorMethodImpl)myImage.ReadUInt16(offset + 4);
      var methodFlags = (CorMethodAttr)myImage.ReadUInt16(offset + 6);
      var methodName = GetString(ReadString(offset + 8));
      var signatureBlob = GetBlob(ReadBlob(offset + 8 + myTables.StringIdxSize ));

      return new MethodProperties(methodName, GetMethodDefDeclaringType(methodToken), signatureBlob, methodCodeRva, methodFlags, implFlags);
    }

    /// <summary>
    /// Binary-searches the TypeDef MethodList column for the row whose method range contains this
    /// method.
    /// </summary>
    private MetadataToken GetMethodDefDeclaringType(MetadataToken methodToken)
    {
      return EntityToOwnerIntervalLookup(methodToken, myMethodsListOffsetInTypeDefTable, MetadataTableId.TypeDef);
    }

    public MetadataTokenRange GetParameters(MetadataToken methodToken)
    {
      int paramsListOffset = myParamListOffsetInMethodDefTable;
      return ReadTokenInterval(methodToken, paramsListOffset, MetadataTableId.Param);
    }
    
    /// <summary>
    /// Walks the method's Param rows reading the Sequence column at offset 2 of each row, one row
    /// size apart. The early break relies on Sequence values rising within a method; if none match,
    /// a typed nil Param token is returned.
    /// </summary>
    public MetadataToken GetParameterByIndex(MetadataToken methodToken, uint paramIndex)
    {
      var range = ReadRIDInterval(methodToken, myParamListOffsetInMethodDefTable, MetadataTableId.Param);
      // A method whose ParamList equals the next method's has an empty range and so has no
      // parameter rows to search.
      if (range.Length == 0)
        return MetadataToken.MakeTypedNil(MetadataTableId.Param);

      var paramSequenceOffset = myTables.GetRowOffset(MetadataTableId.Param, range.From) + 2;
      var rowSize = myTables.TableRowSize[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.Param)];
      for (var rid = range.From; rid <= range.To; rid++)
      {
        var seq = myImage.ReadUInt16(paramSequenceOffset);
        paramSequenceOffset += rowSize;
        if (seq == paramIndex)
          return new MetadataToken(MakeToken(MetadataTableId.Param, rid));
        if (seq > paramIndex)
          break;
      }

      return MetadataToken.MakeTypedNil(MetadataTableId.Param);
    }

    /// <summary>
    /// A Param row is Flags (2), Sequence (2), Name. The owning method is found through the
    /// MethodDef ParamList column.
    /// </summary>
    public ParamProperties GetParameterProperties(MetadataToken paramToken)
    {
      var offset = myTables.GetRowOffset(paramToken);
      var flags = (CorParamAttr)myImage.ReadUInt16(offset);
      var seq = myImage.ReadUInt16(offset + 2);
      var name = GetString(ReadString (offset+4));
      var owner = EntityToOwnerIntervalLookup(paramToken, myParamListOffsetInMethodDefTable, MetadataTableId.MethodDef);

      // Get constant value, if any.
      IBlob defaultValueBlob = null;
      ushort defaultValueElementType = 0;
      // The Constant table is consulted only when the parameter's flags mark a default value;
      // otherwise the blob stays null and the element type 0.
      if ((flags & CorParamAttr.pdHasDefault) == CorParamAttr.pdHasDefault)
        ReadConstant(paramToken, out defaultValueBlob, out defaultValueElementType);

      return new ParamProperties(name, seq, owner, flags, (byte)defaultValueElementType, defaultValueBlob);
    }

    /// <summary>
    /// PropertyMap rows are Parent (TypeDef index) then PropertyList. The property range is read
    /// from the found map row and the next map row, so the map token, not the type, is the list
    /// owner.
    /// </summary>
    public MetadataTokenRange GetProperties(MetadataToken typeToken)
    {
      var psetToken = SearchInTable(MetadataTableId.PropertyMap, 0, MetadataTokenType.TypeDef, typeToken);
      
      if (psetToken.IsNil)
        return MetadataTokenRange.CreateEmptyRange(MetadataTableId.Property);
      
      int propertyListOffset = myTables.TokenSize[ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeDef)];
      return ReadTokenInterval(psetToken, propertyListOffset, MetadataTableId.Property);      
    }

    public PropertyProperties GetPropertyProperties(MetadataToken propertyToken)
    {
      var otherMethod = new LocalList<MetadataToken>();
      var getMethod = MetadataToken.Nil;
      var setMethod = MetadataToken.Nil;
      // Each MethodSemantics row linked to the property is sorted by its role. When several rows
      // share a role, the last one read wins; any role other than getter or setter goes to the
      // other list.
      foreach (var sem in GetAssocSemantics(propertyToken))
      {
        switch (sem.Semantic)
        {
          case MethodSemanticsAttributes.Getter:
            getMethod = sem.MethodToken;
            break;
          case MethodSemanticsAttributes.Setter:
            setMethod = sem.MethodToken;
            break;
          default:
            otherMethod.Add(sem.MethodToken);
            break;
        }
      }

      // The Property row is Flags (2), Name string index, Type blob index; the declaring type
      // comes from the PropertyMap lookup.
      var tableReader = myTables.GetTableRow(propertyToken);
      var flags = (CorPropertyAttr)tableReader.ReadUInt16();
      var name = tableReader.ReadString();
      var type = tableReader.ReadBlob();
      var propertyBlob = GetBlob(type);
      return new PropertyProperties(GetString(name), GetPropertyDeclaringType(propertyToken), flags, propertyBlob, getMethod, setMethod,  otherMethod.ToArray());
    }

    public MetadataTokenRange GetEvents(MetadataToken typeToken)
    {
      // Same shape as GetProperties, using EventMap rows of Parent then EventList.
      var evtToken = SearchInTable(MetadataTableId.EventMap, 0, MetadataTokenType.TypeDef, typeToken);
      
      if (evtToken.IsNil)
        return MetadataTokenRange.CreateEmptyRange(MetadataTableId.Event);
      
      int eventListOffset = myTables.TokenSize[ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeDef)];
      return ReadTokenInterval(evtToken, eventListOffset, MetadataTableId.Event);      
    }

    public EventProperties GetEventProperties(MetadataToken eventToken)
    {
      var otherMethod = new LocalList<MetadataToken>();
      var addMethod = MetadataToken.Nil;
      var removeMethod = MetadataToken.Nil;
      var fireMethod = MetadataToken.Nil;
      // AddOn, RemoveOn and Fire each keep the last matching method; every other semantic role is
      // collected into the other list.
      foreach (var sem in GetAssocSemantics(eventToken))
      {
        switch (sem.Semantic)
        {
          case MethodSemanticsAttributes.AddOn:
            addMethod = sem.MethodToken;
            break;
          case MethodSemanticsAttributes.RemoveOn:
            removeMethod = sem.MethodToken;
            break;
          case MethodSemanticsAttributes.Fire:
            fireMethod = sem.MethodToken;
            break;
          default:
            otherMethod.Add(sem.MethodToken);
            break;
        }
      }

      // An Event row is EventFlags (2), Name, then EventType as a TypeDefOrRef coded index.
      var tableReader = myTables.GetTableRow(eventToken);
      var flags = (CorEventAttr)tableReader.ReadUInt16();
      var name = GetString(tableReader.ReadString());
      var type = tableReader.ReadToken(MetadataTokenType.TypeDefOrRef);
      
      return new EventProperties(name, GetEventDeclaringType(eventToken), flags, ExtensionMethods.ToMetadataToken(type), addMethod, removeMethod, fireMethod,  otherMethod.ToArray());
    }


    /// <summary>
    /// NestedClass rows are NestedClass then EnclosingClass, both TypeDef indexes. A type with no
    /// row there gets a TypeDef token with RID 0.
    /// </summary>
    public MetadataToken GetEnclosingType(MetadataToken typeToken)
    {
      var enclTypeToken = SearchInTable(MetadataTableId.NestedClass, 0, MetadataTokenType.TypeDef, typeToken);
      if (enclTypeToken.IsNil)
        return new MetadataToken(MetadataTableId.TypeDef, 0);

      var nestedTableReader = myTables.GetTableRow(enclTypeToken);
      // The first column is read only to move the row reader to the EnclosingClass column.
      nestedTableReader.ReadToken(MetadataTokenType.TypeDef); // Nested class ref.
      return ExtensionMethods.ToMetadataToken(nestedTableReader.ReadToken(MetadataTokenType.TypeDef)); // EncloserRef.
    }

    /// <summary>
    /// CustomAttribute rows are keyed by Parent at offset 0. One matching row is found and widened
    /// to all adjacent rows with the same parent.
    /// </summary>
    public MetadataTokenRange GetCustomAttributes(MetadataToken parentToken)
    {
      var foundTokenRow = SearchInTable(MetadataTableId.CustomAttribute, 0, MetadataTokenType.HasCustomAttribute, parentToken);

      // No custom attributes assigned to that parentToken token.
      if (foundTokenRow.IsNil)
        return MetadataTokenRange.CreateEmptyRange(MetadataTableId.CustomAttribute);

      var customAttributes = FindTokensClusterInTable(foundTokenRow, 0, MetadataTokenType.HasCustomAttribute);

      return new MetadataTokenRange(MetadataTableId.CustomAttribute, customAttributes.From + 1, customAttributes.To + 1);
    }

    public CustomAttributeProperties GetCustomAttributeProperties(MetadataToken customAttributeToken)
    {
      // Columns in order: Parent (HasCustomAttribute), Type (CustomAttributeType), Value blob.
      var tableReader = myTables.GetTableRow(customAttributeToken);
      var parentToken = tableReader.ReadToken(MetadataTokenType.HasCustomAttribute);
      var ctorToken = tableReader.ReadToken(MetadataTokenType.CustomAttributeType);
      var blob = GetBlob(tableReader.ReadBlob());

      return new CustomAttributeProperties(ExtensionMethods.ToMetadataToken(parentToken), ExtensionMethods.ToMetadataToken(ctorToken), blob);
    }

    public MetadataTypeReference GetCustomAttributeTypeName(MetadataToken customAttributeToken)
    {
      // CustomAttribute table consists of Parent(HasCustomAttribute coded token), type(Custom Attribute type coded token), value blob
      var rowOffset = myTables.GetRowOffset(customAttributeToken);
      // The constructor column follows one HasCustomAttribute coded index, and its decoded token
      // is either a MethodDef or a MemberRef.
      var attributeTypeToken = ExtensionMethods.ToMetadataToken(ReadToken(rowOffset + myTables.TokenSize[(int)MetadataTokenType.HasCustomAttribute],
        MetadataTokenType.CustomAttributeType));

      MetadataToken declaringTypeToken;
      if (attributeTypeToken.IsMethodDef)
      {
        // For a constructor defined in this module, the attribute type is the TypeDef that owns
        // that method in the MethodList ranges.
        declaringTypeToken = GetMethodDefDeclaringType(attributeTypeToken);
      }
      else if (attributeTypeToken.IsMemberRef)
      {
        // For a referenced constructor, the attribute type is the MemberRef's Class column, which
        // is its first column.
        var declaringTable = myTables.GetRowOffset(attributeTypeToken);
        var type = ReadToken(declaringTable, MetadataTokenType.MemberRefParent);
        declaringTypeToken = ExtensionMethods.ToMetadataToken(type);
      }
      else
      {
        throw new MetadataReaderException( "Invalid .ctor token in custom attribute " + attributeTypeToken );
      }

      var declaringTypeQualifiedName = MetadataHelpers.GetTypeInfoFullName(this, declaringTypeToken);
      // An unnamed result means the declaring token did not resolve to a named type, which is
      // reported as an error.
      if (string.IsNullOrEmpty(declaringTypeQualifiedName.NamespaceName) && string.IsNullOrEmpty(declaringTypeQualifiedName.TypeName))
      {
        throw new MetadataReaderException("Invalid declaring type token in custom attribute " + declaringTypeToken);
      }

      return declaringTypeQualifiedName;
    }

    public string GetModuleRefProperties(MetadataToken token)
    {
      var tableReader = myTables.GetTableRow(token);
      var name = tableReader.ReadString();
      return GetString(name);
    }

    public MemberReferenceProperties GetMemberReferenceProperties(MetadataToken memberReferenceToken)
    {
      // A MemberRef row is Class (MemberRefParent coded index), Name, Signature blob.
      var tableReader = myTables.GetTableRow(memberReferenceToken);
      var classToken = tableReader.ReadToken(MetadataTokenType.MemberRefParent);
      var name = tableReader.ReadString();
      var sig = tableReader.ReadBlob();

      return new MemberReferenceProperties(ExtensionMethods.ToMetadataToken(classToken), GetString(name), GetBlob(sig));
    }

    public ManifestResourceProperties GetManifestResourceProperties(MetadataToken manifestResourceToken)
    {
      // A ManifestResource row is Offset (4), Flags (4), Name, then Implementation as a coded
      // index. Offset is relative to the resources directory, and GetEmbeddedResourceOffset turns
      // it into a file offset.
      var resReader = myTables.GetTableRow(manifestResourceToken);
      var offset = resReader.ReadUInt32();
      var flags = (ManifestResourceAttributes)resReader.ReadUInt32();

      var name = GetString(resReader.ReadString());
      var implementation = resReader.ReadToken(MetadataTokenType.Implementation);

      return new ManifestResourceProperties(offset, name, flags, ExtensionMethods.ToMetadataToken(implementation));
    }

    /// <summary>
    /// MethodImpl rows are Class (TypeDef index), MethodBody and MethodDeclaration (both
    /// MethodDefOrRef). All adjacent rows for the type are collected, one result per row.
    /// </summary>
    public MethodImplementationProperties[] GetMethodImplementationProperties(MetadataToken typeToken)
    {
      var foundTokenRow = SearchInTable(MetadataTableId.MethodImpl, 0, MetadataTokenType.TypeDef, typeToken);
      if (foundTokenRow.IsNil)
        return EmptyArray<MethodImplementationProperties>.Instance;

      var methodImplToken = FindTokensClusterInTable(foundTokenRow, 0, MetadataTokenType.TypeDef);
      if (methodImplToken.Length == 0)
        return EmptyArray<MethodImplementationProperties>.Instance;

      var res = new MethodImplementationProperties[methodImplToken.Length];
      // The cluster start is a 0-based index, so From + 1 is its RID; adding the TypeDef index
      // width skips Class to land on MethodBody.
      var methodImplRowPtr = myTables.GetRowOffset(MetadataTableId.MethodImpl, methodImplToken.From + 1) +
                             myTables.TokenSize[ILReaderBaseDefinitions.GetMetadataTableIndex( MetadataTableId.TypeDef )];
      var tokenSize = myTables.TokenSize[(int)MetadataTokenType.MethodDefOrRef];
      var mimplTableRowLen = myTables.TableRowSize[ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodImpl)];

      for (var iImplList = 0; iImplList < res.Length; iImplList++)
      {
        var methodBodyToken = ExtensionMethods.ToMetadataToken(ReadToken(methodImplRowPtr, MetadataTokenType.MethodDefOrRef));
        // MethodDeclaration directly follows MethodBody, one MethodDefOrRef width later.
        var methodDeclToken = ExtensionMethods.ToMetadataToken(ReadToken(methodImplRowPtr + tokenSize, MetadataTokenType.MethodDefOrRef));
        methodImplRowPtr += mimplTableRowLen;

        res[iImplList] = new MethodImplementationProperties(typeToken, methodDeclToken, methodBodyToken);
      }

      return res;
    }

    /// <summary>
    /// ImplMap rows are MappingFlags (2), MemberForwarded, ImportName, ImportScope, so the key is
    /// searched at offset 2. It returns null when the method has no ImplMap row.
    /// </summary>
    public PInvokeProperties GetPInvokeProperties(MetadataToken methodToken)
    {
      var implMapToken = SearchInTable(MetadataTableId.ImplMap, 2, MetadataTokenType.MemberForwarded, methodToken);
      if (implMapToken.IsNil)
        return null;

      var tableReader = myTables.GetTableRow(implMapToken);
      var flags = (CorPInvokeMap)tableReader.ReadUInt16();
      // The MemberForwarded column is read only to move the reader on to ImportName.
      tableReader.ReadToken(MetadataTokenType.MemberForwarded);
      var name = tableReader.ReadString();
      var importScope = tableReader.ReadToken(MetadataTokenType.ModuleRef);

      return new PInvokeProperties(flags, GetString(name), new MetadataToken(importScope));
    }
    
    /// <summary>
    /// FieldMarshal rows are Parent (HasFieldMarshal) then NativeType blob. It returns null when
    /// the field or parameter has no marshalling row.
    /// </summary>
    public IBlob GetMarshalSpec(MetadataToken token)
    {
      var marshalFoundTokenRow = SearchInTable(MetadataTableId.FieldMarshal, 0, MetadataTokenType.HasFieldMarshal, token);
      if (marshalFoundTokenRow.IsNil)
        return null;

      var marshalOffset = myTables.GetRowOffset(marshalFoundTokenRow) + myTables.TokenSize[(int)MetadataTokenType.HasFieldMarshal];
      var blobOffset = ReadBlob(marshalOffset);

      return GetBlob(blobOffset);
    }

    public MetadataTokenRange GetTypeRefs()
    {
      return new MetadataTokenRange(MetadataTableId.TypeRef, 1, myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeRef)]);
    }

    /// <summary>
    /// Combines explicit field offsets with the ClassLayout row. It returns null when packing size,
    /// class size and explicit offsets are all zero or empty.
    /// </summary>
    public ClassLayout GetClassLayout(MetadataToken typeToken)
    {
      var typeOffset = myTables.GetRowOffset(typeToken);
      var typeFlags = (CorTypeAttr)myImage.ReadUInt32(typeOffset);

      IDictionary<MetadataToken, int> explicitOffsets = ReadOnlyDictionary<MetadataToken, int>.Empty;
      // Field offsets are collected only for explicit layout. Each field's FieldLayout row (Offset
      // u32, then Field index at offset 4) is searched one by one.
      if ((typeFlags & CorTypeAttr.tdLayoutMask) == CorTypeAttr.tdExplicitLayout)
      {
        IDictionary<MetadataToken, int> expOffset = null;
        var typeFields = GetFields(typeToken);
        foreach (var fieldToken in typeFields)
        {
          var layoutMarkerToken = SearchInTable(MetadataTableId.FieldLayout, 4, MetadataTokenType.Field, fieldToken);

          if (!layoutMarkerToken.IsNil)
          {
            // The dictionary is allocated only once a first offset is found, so types without
            // FieldLayout rows keep the shared empty dictionary.
            if (expOffset == null)
            {
              expOffset = new Dictionary<MetadataToken, int>();
            }

            var layoutRow = myTables.GetRowOffset(layoutMarkerToken);
            expOffset[fieldToken] = (int)myImage.ReadUInt32(layoutRow);
          }
        }

        if (expOffset != null)
          explicitOffsets = new ReadOnlyDictionary<MetadataToken, int>(expOffset);
      }

      ushort packingSize = 0;
      uint valueSize = 0;

      // ClassLayout rows are PackingSize (2), ClassSize (4), then Parent, so the Parent key is
      // searched at offset 6.
      var foundTokenRow = SearchInTable(MetadataTableId.ClassLayout, 6, MetadataTokenType.TypeDef, typeToken);
      if (!foundTokenRow.IsNil)
      {
        var layoutRow = myTables.GetTableRow(foundTokenRow);
        packingSize = layoutRow.ReadUInt16();
        valueSize = layoutRow.ReadUInt32();
      }

      if (packingSize <= 0 && valueSize <= 0 && explicitOffsets.Count == 0)
        return null;

      return new ClassLayout(packingSize, (int)valueSize, explicitOffsets);
    }

    public string GetUserstring(MetadataToken pointer)
    {
      return myStreams.GetUserstring(pointer);
    }

    /// <summary>
    /// DeclSecurity rows are Action (2), Parent (HasDeclSecurity), PermissionSet blob, so the owner
    /// key is at offset 2. The empty result here is the untyped empty range.
    /// </summary>
    public MetadataTokenRange GetDeclSecurity(MetadataToken owner)
    {
      var foundTokenRow = SearchInTable(MetadataTableId.DeclSecurity, 2, MetadataTokenType.HasDeclSecurity, owner);
      if (foundTokenRow.IsNil)
        return MetadataTokenRange.Empty;
      var declSecurity = FindTokensClusterInTable(foundTokenRow, 2, MetadataTokenType.HasDeclSecurity);
      return new MetadataTokenRange(MetadataTableId.DeclSecurity, declSecurity.From + 1, declSecurity.To + 1);
    }

    public DeclSecurityProperties GetDeclSecurityProperties(MetadataToken token)
    {
      var tableOffset = myTables.GetRowOffset(token);
      // The blob index sits after the 2-byte Action and one HasDeclSecurity coded index.
      var blobIndexOffset = myTables.TokenSize[(int)MetadataTokenType.HasDeclSecurity];

      var actionMask = myImage.ReadUInt16(tableOffset);
      var blobOffset = ReadBlob(tableOffset + blobIndexOffset + 2 /* Action */);

      return new DeclSecurityProperties(actionMask, GetBlob(blobOffset));
    }

    /// <summary>
    /// Extracts fully-qualified names of permission attributes.
    /// </summary>
    public string[] GetDeclSecurityTypeNames(MetadataToken token)
    {
      var declSecurityProperties = GetDeclSecurityProperties(token);
      if (declSecurityProperties.PermissionSetBlob.IsEmpty())
        return EmptyArray<string>.Instance;

      // The first byte of the permission set blob selects between the attribute-list format
      // handled below and any other format.
      var blobReader = declSecurityProperties.PermissionSetBlob.CreateReader();

      var prolog = (Prologs)blobReader.ReadByte();
      if (prolog != Prologs.PermissionSetBlob20)
      {
        // The blob uses binary format. We don't know its structure, so simply return the framework type which performs actual security check.
        return new [] { "System.Security.Permissions.PermissionSetAttribute" };
      }

      // Format:  '-', number_of_attributes, {type_name, binary_blob_length, *binary_representation*}
      var numberOfAttributes = blobReader.ReadCompressedInteger();
      // Sized from the count in the blob; each loop pass reads one type name and then skips that
      // attribute's property bytes so the next name starts at the reader position.
      var result = new string[numberOfAttributes];

      for (var i = 0U; i < numberOfAttributes; i++)
      {
        result[i] = blobReader.ReadUtf8Constant();
        var binaryAttributeLength = blobReader.ReadCompressedInteger();
        blobReader.Skip((int) binaryAttributeLength);
      }

      return result;
    }

    /// <summary>
    /// Linear scan of TypeRef rows. A row must first match the resolution scope token exactly; only
    /// then are its name and namespace read and joined as namespace.name for an ordinal compare.
    /// The first match wins, otherwise a typed nil TypeRef is returned.
    /// </summary>
    public MetadataToken FindTypeRef(MetadataToken resolutionScope, string qualifiedName)
    {
      int typeRefRids = myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeRef)];
      int rowLen = myTables.TableRowSize[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeRef)];

      // Starts one row before the table so the increment at the top of the loop lands on row 1 on
      // the first pass.
      int rowOffset = myTables.TableOffsets[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeRef)] - rowLen;
      for (int rid = 1; rid <= typeRefRids; rid++)
      {
        rowOffset += rowLen;
        uint scope = ReadToken(rowOffset, MetadataTokenType.ResolutionScope);
        if (scope != resolutionScope.Value)
          continue;

        int name = ReadString(rowOffset + myTables.TokenSize[(int)MetadataTokenType.ResolutionScope]);
        int strNs = ReadString(rowOffset + myTables.TokenSize[(int)MetadataTokenType.ResolutionScope] + myTables.StringIdxSize);
        var typeNameNotQualified = GetString(name);
        var typeNamespace = GetString(strNs);
        if (MakeTypeFqn(typeNamespace, typeNameNotQualified) != qualifiedName)
          continue;
        return new MetadataToken(MetadataTableId.TypeRef, rid);
      }

      return MetadataToken.MakeTypedNil(MetadataTableId.TypeRef);
    }

    public MetadataTokenRange GetTypeSpecs()
    {
      return new MetadataTokenRange(MetadataTableId.TypeSpec, 1, myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeSpec)]);
    }

    public MetadataTokenRange GetMethodSpecs()
    {
      return new MetadataTokenRange(MetadataTableId.MethodSpec, 1, myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodSpec)]);
    }

    public MetadataTokenRange GetStandaloneSigs()
    {
      return new MetadataTokenRange(MetadataTableId.Signature, 1, myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.Signature)]);
    }

    public MetadataTokenRange GetMethods()
    {
      return new MetadataTokenRange(MetadataTableId.MethodDef, 1, myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodDef)]);
    }

    public MetadataTokenRange GetManifestResources()
    {
      return new MetadataTokenRange(MetadataTableId.ManifestResource, 1, myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.ManifestResource)]); 
    }

    /// <summary>
    /// Linear scan of every MemberRef row's Class column. It returns the RIDs whose parent token
    /// equals the given token exactly, in RID order.
    /// </summary>
    public MetadataToken[] FindMemberRefs(MetadataToken typeToken)
    {
      var memberRefs = new List<MetadataToken>();

      var nrRows = myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MemberRef)];
      var rowSize = myTables.TableRowSize[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MemberRef)];

      int ptr = myTables.TableOffsets[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MemberRef)] - rowSize;

      for (int rid = 1; rid <= nrRows; rid++)
      {
        ptr += rowSize;
        uint memberRefParent = ReadToken(ptr, MetadataTokenType.MemberRefParent);
        if (memberRefParent == typeToken.Value)
          memberRefs.Add(new MetadataToken(MetadataTableId.MemberRef, rid));
      }

      return memberRefs.ToArray();
    }

    /// <summary>
    /// Double-checked lazy build: the lock is taken only while the map is unbuilt, and the second
    /// check stops two threads that both saw null from building it twice.
    /// </summary>
    public OneToSetMap<MetadataToken, MetadataToken> NestedTypeMap
    {
      get
      {
        if( myNestedTypeMap == null )
        {
          lock( this )
          {
            if( myNestedTypeMap == null )
            {
              myNestedTypeMap = LoadNestedTypeMap();
            }
          }
        }

        return myNestedTypeMap;
      }
    }

    /// <summary>
    /// Same double-checked lazy build as NestedTypeMap, locking on the instance itself.
    /// </summary>
    public ReadOnlyDictionary<string, MetadataToken> TypeName2TokenMapping
    {
      get
      {
        if( myTypeName2TokenMap == null)
        {
          lock (this)
          {
            if (myTypeName2TokenMap == null)
              myTypeName2TokenMap = LoadTypeNamesMap();
          }
        }

        return myTypeName2TokenMap;
      }
    }

    /// <summary>
    /// Reads the 4-byte RVA column at the start of each MethodDef row, so entry t belongs to
    /// MethodDef RID t + 1.
    /// </summary>
    public ReadOnlyList<uint> GetMethodRvaMap()
    {
      // This is RVA mapper we need in order to calculate a method's code relative entry point.
      int methodRowsNumber = myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodDef)];
      int rowLength = myTables.TableRowSize[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodDef)];
      int currentPtr = myTables.TableOffsets[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodDef)];

      var result = new ChunkList<uint>(methodRowsNumber);

      for (int t = 0; t < methodRowsNumber; t++)
      {
        var rva = myImage.ReadUInt32(currentPtr);
        result[t] = rva;
        currentPtr += rowLength;
      }

      return new ReadOnlyList<uint>(result);
    }

    /// <summary>
    /// It returns -1 when no resources directory was found. Otherwise it adds the manifest resource
    /// offset to the directory's file offset: a directory at 0x2000 with a resource offset of 0x10
    /// gives 0x2010.
    /// </summary>
    public long GetEmbeddedResourceOffset(long resourceOffset)
    {
      if (myResourcesDirectoryOffset <= 0)
        return -1;
      
      return myResourcesDirectoryOffset + resourceOffset;
    }

    #endregion

    #region Map creators

    /// <summary>
    /// Maps each enclosing type to the set of its nested types by reading both TypeDef columns of
    /// every NestedClass row in table order.
    /// </summary>
    private OneToSetMap<MetadataToken, MetadataToken> LoadNestedTypeMap()
    {
      var dict = new OneToSetMap<MetadataToken, MetadataToken>();
      int nestedClassRows = myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.NestedClass)];
      int nestedClassRowLength = myTables.TableRowSize[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.NestedClass)];
      int offsetCurr = myTables.TableOffsets[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.NestedClass)];
      int typeDefTokenSize = myTables.TokenSize[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeDef)];

      for (int rid = 1; rid <= nestedClassRows; rid++)
      {
        uint nestedClassToken = ReadToken(offsetCurr, MetadataTokenType.TypeDef);
        uint encloserToken = ReadToken(offsetCurr + typeDefTokenSize, MetadataTokenType.TypeDef);
        dict.Add(encloserToken.ToMetadataToken(), nestedClassToken.ToMetadataToken());
        offsetCurr += nestedClassRowLength;
      }

      return dict;
    }

    /// <summary>
    /// Builds a full name recursively for nested types, joining the encloser's full name and the
    /// type's own name with '+'. For example, Inner nested in Ns.Outer becomes Ns.Outer+Inner.
    /// </summary>
    private string GetTypeFullyQualifiedName(MetadataToken typeToken)
    {
      var typeProperties = GetTypeDefProperties(typeToken);
      if ((typeProperties.TypeDefFlags & CorTypeAttr.tdNestedMask) != 0)
      {
        // Nested type.
        var encloserToken = GetEnclosingType(typeToken);
        string encloserTypeName = GetTypeFullyQualifiedName(encloserToken);
        return encloserTypeName + "+" + typeProperties.TypeName;
      }
      else
      {
        return typeProperties.FullName;
      }
    }


    /// <summary>
    /// Maps every TypeDef's full name to its token. Nested names use the same '+' form as
    /// GetTypeFullyQualifiedName, with any namespace on the nested type kept after the '+'.
    /// </summary>
    private ReadOnlyDictionary<string, MetadataToken> LoadTypeNamesMap()
    {
      var typeName2Token = new BidirectionalMap<string, MetadataToken>(StringComparer.Ordinal, EqualityComparer<MetadataToken>.Default);
      int ptr = myTables.TableOffsets[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeDef)];
      int count = myTables.TableRows[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeDef)];
      int rowLen = myTables.TableRowSize[(int)ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeDef)];
      int strIdx = myTables.StringIdxSize;

      for (int rid = 0; rid < count; rid++)
      {
        var token = new MetadataToken(MetadataTableId.TypeDef, rid + 1);

        // Reads Flags, TypeName and TypeNamespace directly from the row at offsets 0, 4 and 4 plus
        // one string index.
        var typeDefFlags = (CorTypeAttr)myImage.ReadUInt32(ptr);
        var typeName = GetString(ReadString(ptr + 4));
        var typeNamespace = GetString(ReadString(ptr + 4 + strIdx));
        string typeFullName = string.IsNullOrEmpty(typeNamespace)
          ? typeName
          : typeNamespace + "." + typeName;

        if ((typeDefFlags & CorTypeAttr.tdNestedMask) != 0)
        {
          // Nested type.
          var encloserToken = GetEnclosingType(token);
          string encloserTypeName;
          // An encloser with a lower RID is already in the map and its name is reused; otherwise
          // the name is rebuilt by walking the enclosing chain.
          if (!typeName2Token.TryGetLeftByRight(encloserToken, out encloserTypeName))
            encloserTypeName = GetTypeFullyQualifiedName(encloserToken);

          typeFullName = encloserTypeName + "+" + typeFullName;
        }

        // Conflicts are ignored, so for a duplicate name the mapping left in place depends on the
        // map's conflict rule rather than raising an error.
        typeName2Token.SetMapping(typeFullName, token, bIgnoreConflicts: true /* Left token will be unique if passed from load method */ );

        ptr += rowLen;
      }

      return new ReadOnlyDictionary<string, MetadataToken>(typeName2Token.LeftToRight);
    }

    #endregion

    #region Helper methods

    /// <summary>
    /// GenericParamConstraint rows are Owner (GenericParam index) then Constraint (TypeDefOrRef).
    /// Rows for one parameter are found by search plus cluster expansion, and their Constraint
    /// column is read.
    /// </summary>
    private MetadataToken[] GetGenericParamContstraints(MetadataToken genericParamToken)
    {
      // See Partition 2, II.22.21. Columns are:
      // Owner -> GenericParam table
      // Constraint -> TypeDefOrRef coded index
      var gpConstraintsToken = SearchInTable(MetadataTableId.GenericParamConstraint, 0, MetadataTokenType.GenericParam, genericParamToken);

      if (gpConstraintsToken.IsNil)
        return EmptyArray<MetadataToken>.Instance;
      
      var gpConstraintsCluster = FindTokensClusterInTable(gpConstraintsToken, 0, MetadataTokenType.GenericParam);

      return ReadTokensFromTable(MetadataTableId.GenericParamConstraint, myTables.TokenSize[ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.GenericParam)],
        MetadataTokenType.TypeDefOrRef, gpConstraintsCluster);
    }

    /// <summary>
    /// Gets a child range from a list-start column. The range starts at the owner row's value and
    /// ends one before the next row's value; for the last owner row it runs to the end of the child
    /// table. For example, FieldList values 7 and 10 in rows 3 and 4 give fields 7..9, and equal
    /// values give an empty range.
    /// </summary>
    private IntInterval ReadRIDInterval(MetadataToken owner, int tokenOffset, MetadataTableId tokenType)
    {
      var ownerTable = owner.TableId;
      var ownerTableRow = (int) owner.RID;

      var fieldsRow = myTables.GetRowOffset(ownerTable, ownerTableRow) + tokenOffset;
      var fieldStart = ReadToken(fieldsRow, (MetadataTokenType) tokenType);

      // The last owner row has no following row to read, so the child table's row count closes the
      // range.
      if (owner.RID == myTables.TableRows[(int) ownerTable])
        return new IntInterval((int) fieldStart.GetRID(), myTables.TableRows[(int) tokenType]);

      var fieldEnd = ReadToken(fieldsRow + myTables.TableRowSize[(int) ownerTable], (MetadataTokenType) tokenType);
      return new IntInterval((int) fieldStart.GetRID(), (int) fieldEnd.GetRID() - 1);
    }

    /// <summary>
    /// Wraps the RID interval from ReadRIDInterval as a token range for the child table.
    /// </summary>
    private MetadataTokenRange ReadTokenInterval(MetadataToken owner, int tokenOffset, MetadataTableId tokenType)
    {
      IntInterval ridInterval = ReadRIDInterval(owner, tokenOffset, tokenType);
      return new MetadataTokenRange(tokenType, ridInterval.From, ridInterval.To);
    }

    /// <summary>
    /// Performs binary search over sorted table to find entity owner.
    /// </summary>
    private unsafe MetadataToken EntityToOwnerIntervalLookup(MetadataToken entityToken, int entityStartOffsetInOwnerRow, MetadataTableId ownerTable)
    {
      // Table element looks like a struct {EntityStart, OwnerStart} where EntityStart is a RID of entity in entity table and OwnerStart 
      // is a RID of owner in ownerTable. OwnerStart.RID is 1-based, but by design it's looped with EntityEnd RID,
      // so that loop implies OwnerStart.RID == 0 to mark the first owner. In that case we use owner table rows number as an end point.
      int entityTable = (int)entityToken.TableId;

      int tableStart = myTables.TableOffsets[(int)ownerTable];
      int rowSize = myTables.TableRowSize[(int)ownerTable];

      // The offset is shifted back one row so that ind * rowSize, with ind as a 1-based RID, lands
      // on that row's list-start column.
      int firstOwnerRowOffset = tableStart + entityStartOffsetInOwnerRow - rowSize;

      // The list-start column width follows the entity table's index width, which decides whether
      // the loops read 4-byte or 2-byte values.
      bool isEntityToken32Bit = myTables.TokenSize[entityTable] == 4;
      
      int numberOfOwnerRows = myTables.TableRows[(int)ownerTable];
      int numberOfEntityRows = myTables.TableRows[entityTable];

      int entityRid = (int)entityToken.RID;

      // Performs binary search in a null-based set of rows.. Index -1 marks unfound entry.
      int res = -1;
      int low = 0;
      // The search runs over RIDs 1..numberOfOwnerRows with open bounds 0 and rows + 1, and stops
      // once the gap between them is less than 2.
      int high = numberOfOwnerRows + 1;

      if (isEntityToken32Bit)
      {
        for (int ind; (ind = (high - low) / 2) > 0;)
        {
          ind += low;
          int entityStartInd = myImage.ReadInt32(firstOwnerRowOffset + ind * rowSize);

          // Owners with empty lists share the same start value as the next owner, so on an exact
          // hit the index moves forward to the last row with that value, which is the owner whose
          // range actually holds the entity.
          if (entityStartInd == entityRid)
          {
            // Go down to dups.
            while (ind <= numberOfOwnerRows - 1 && myImage.ReadInt32(firstOwnerRowOffset + ind * rowSize + rowSize) == entityStartInd)
              ind++;
          }

          // If the entity lies between the previous row's start and this row's start, the previous
          // row owns it. For FieldList values [1,1,3] and field 2: ind = 2, value 1, which fails
          // this test, and the next test gives owner 2.
          if (ind > 1 && entityRid >= myImage.ReadInt32(firstOwnerRowOffset + ind * rowSize - rowSize) &&
              entityRid < entityStartInd)
          {
            res = ind - 1;
            break;
          }

          // If the entity lies between this row's start and the next row's start, this row owns
          // it.
          if (ind < numberOfOwnerRows && entityRid >= entityStartInd &&
              entityRid < myImage.ReadInt32(firstOwnerRowOffset + ind * rowSize + rowSize))
          {
            res = ind;
            break;
          }

          // The last owner row's range runs to the end of the entity table. For FieldList values
          // [1,1,3] with 5 fields, field 4 reaches ind = 3 and is owned by row 3, while a RID
          // above 5 ends with no owner.
          if (ind == numberOfOwnerRows)
          {
            if (entityRid < entityStartInd || entityRid > numberOfEntityRows)
              break;

            res = ind;
            break;
          }

          // Otherwise the search narrows toward the side that can still hold the entity.
          if (entityStartInd > entityRid)
            high = ind;
          else
            low = ind;
        }
      }
      else
      {
        // Same search as the 32-bit branch, reading 2-byte list-start values.
        for (int ind; (ind = (high - low) / 2) > 0;)
        {
          ind += low;
          ushort entityStartInd = myImage.ReadUInt16(firstOwnerRowOffset + ind * rowSize);

          if (entityStartInd == entityRid)
          {
            // Go down to dups.
            while (ind <= numberOfOwnerRows - 1 && myImage.ReadUInt16(firstOwnerRowOffset + ind * rowSize + rowSize) == entityStartInd)
              ind++;
          }

          if (ind > 1 && entityRid >= myImage.ReadUInt16(firstOwnerRowOffset + ind * rowSize - rowSize) &&
              entityRid < entityStartInd)
          {
            res = ind - 1;
            break;
          }

          if (ind < numberOfOwnerRows && entityRid >= entityStartInd &&
              entityRid < myImage.ReadUInt16(firstOwnerRowOffset + ind * rowSize + rowSize))
          {
            res = ind;
            break;
          }

          if (ind == numberOfOwnerRows)
          {
            if (entityRid < entityStartInd || entityRid > numberOfEntityRows)
              break;

            res = ind;
            break;
          }

          if (entityStartInd > entityRid)
            high = ind;
          else
            low = ind;
        }
      }

      // A failed search gives a typed nil token for the owner table, not an exception.
      if (res < 0)
        return MetadataToken.MakeTypedNil(ownerTable);

      return new MetadataToken(ownerTable, res);
    }

    /// <summary>
    /// Encodes a token in the form it is stored in a column, so a search can compare raw column
    /// values. A plain table index is just the RID. A coded index is the RID shifted left by the
    /// tag width plus the table's tag: with a 2-bit tag, TypeRef RID 5 with tag 1 becomes (5
    /// &lt;&lt; 2) + 1 = 21.
    /// </summary>
    private static uint TokenToRawToken(MetadataToken token, MetadataTokenType target)
    {
      if ((int)target <= (int)MetadataTableId.GenericParamConstraint)
        return token.RID;

      var tables = CodedTokenTables.CodedTokenList((EncodedTokenType) target);
      var codedRow = CodedTokenTables.GetCodedTableId((EncodedTokenType) target, token.TableId);

      // The tag width depends only on how many tables the coded index can point to.
      var tableMaskIdx = TableManager.CODED_TOKEN_BITS[tables.Length];

      return (uint) ((token.RID << tableMaskIdx) + codedRow);
    }

    /// <summary>
    /// Returns a token of row, whose target element is maximally close to a target token. 
    /// </summary>
    private unsafe MetadataToken SearchInTable(MetadataTableId table, int targetOffsetInRow, MetadataTokenType targetStorageFormat, 
      MetadataToken targetToken)
    {
      // Finds one row whose column at targetOffsetInRow equals the encoded target. How it searches
      // depends on what is known about the table's order: binary search when sorted, a full scan
      // when unsorted, and a full scan that also records the order when the order is unknown.
      int offset = myTables.TableOffsets[(int)table];
      int rowSize = myTables.TableRowSize[(int)table];

      // The column width follows the target storage format, so a coded column and a plain index
      // column of the same table may differ in width.
      bool target32Bit = myTables.TokenSize[(int)targetStorageFormat] == 4;

      int rows = myTables.TableRows[(int)table];

      // RID is 1-based token, so the first RID mark is rows + 1
      var low = 0;
      var high = rows + 1;

      uint target = TokenToRawToken(targetToken, targetStorageFormat);

      // For a sorted table with unique key use binary search
      int firstRowOffset = offset + targetOffsetInRow - rowSize;

      var tableState = myTablesOrdering[table];
      if (tableState == TableOrderingState.SORTED)
      {
        // Binary search returns whichever matching row it hits first, not the first in the table;
        // callers that need all matches widen the result with FindTokensClusterInTable.
        for (int ind; (ind = (high - low) / 2) > 0;)
        {
          ind += low;
          var offsetedTarget = target32Bit ? myImage.ReadUInt32(firstRowOffset + ind * rowSize) : myImage.ReadUInt16(firstRowOffset + ind * rowSize);

          if (offsetedTarget == target)
            return new MetadataToken(table, ind);

          if (offsetedTarget > target)
            high = ind;
          else
            low = ind;
        }

        // Not found value may exist for Property or Event tables, which store multi-value map with lists
      }
      else if (tableState == TableOrderingState.UNSORTED)
      {
        // An unsorted table is scanned from RID 1 and the first matching row is returned.
        for (var rid = 1; rid <= rows; rid++)
        {
          var offsetedTarget = target32Bit ? myImage.ReadUInt32(firstRowOffset + rid * rowSize) : myImage.ReadUInt16(firstRowOffset + rid * rowSize);
          if (offsetedTarget == target)
            return new MetadataToken(table, rid);
        }
      }
      else
      {
        // For a table whose order is not yet known, one full pass finds the first match and checks
        // whether the column never decreases. The result is stored in myTablesOrdering so later
        // searches of this table take one of the two faster branches.
        uint prev = 0;
        bool isOrderedInvariant = true;

        int firstFind = -1;
        for (int mid = 1; mid <= rows; mid++)
        {
          var offsetedTarget = target32Bit ? myImage.ReadUInt32(firstRowOffset + mid * rowSize) : myImage.ReadUInt16(firstRowOffset + mid * rowSize);

          if (offsetedTarget == target && firstFind == -1)
            firstFind = mid;

          if (offsetedTarget < prev)
            isOrderedInvariant = false;
          prev = offsetedTarget;
        }

        // SetState's result is assigned back, so the learnt state is kept on the instance for all
        // later calls.
        myTablesOrdering = myTablesOrdering.SetState(table,
          !isOrderedInvariant ? TableOrderingState.UNSORTED : TableOrderingState.SORTED);

        if (firstFind != -1)
          return new MetadataToken(table, firstFind);
      }

      return MetadataToken.MakeTypedNil(table);
    }

    /// <summary>
    /// The interval is 0-based row indexes as produced by FindValuesCluster. Each row's column at
    /// tokenOffset is decoded into a full token, and an empty or negative-length interval yields
    /// the shared empty array.
    /// </summary>
    private MetadataToken[] ReadTokensFromTable(MetadataTableId table, int tokenOffset, MetadataTokenType tokenType, IntInterval interval)
    {
      if (interval.Length <= 0)
        return EmptyArray<MetadataToken>.Instance;

      int tableStart = myTables.TableOffsets[(int)table];
      int rowSize = myTables.TableRowSize[(int)table];
      var res = new MetadataToken[interval.Length];

      // With 0-based indexes no one-row shift is needed here, unlike the RID-based searches above.
      int ptr = tableStart + interval.From * rowSize + tokenOffset;
      for (int rid = interval.From; rid <= interval.To; rid++)
      {
        res[rid - interval.From] = new MetadataToken(ReadToken(ptr, tokenType));
        ptr += rowSize;
      }

      return res;
    }

    /// <summary>
    /// Converts the found token's RID to a 0-based index and widens it to the run of rows sharing
    /// that row's raw column value.
    /// </summary>
    private IntInterval FindTokensClusterInTable(MetadataToken aroundToken, int tokenOffset, MetadataTokenType tokenType)
    {
      int tableIndex = (int)aroundToken.TableId;
      int tableStart = myTables.TableOffsets[tableIndex];
      int rowLen = myTables.TableRowSize[tableIndex];

      return FindValuesCluster(myTables.TableRows[tableIndex], (int)aroundToken.RID - 1, tableStart, rowLen, tokenType, tokenOffset);
    }

    /// <summary>
    /// Reads the undecoded column value of the row with the given 0-based index, for equality
    /// comparisons only.
    /// </summary>
    private uint ReadRawToken(int index, int tableStart, int tableRowSize, MetadataTokenType tokenType, int tokenOffset)
    {
      return ReadRawToken(tableStart + index * tableRowSize + tokenOffset, tokenType);
    }

    /// <summary>
    /// Search tokens of the same value in the sequence. This sequence is always in form of
    /// uninterupted loop of the same value in the exact tokenOffset in one or several fixed width tables.
    /// In other words each value is represented by a cluster of a fixed len containing fixed tokenOffset value
    /// embedded inside of several Tables rows.
    /// </summary>
    private IntInterval FindValuesCluster(int len, int aroundInd, int tableStart, int tableRowSize, MetadataTokenType tokenType, int tokenOffset)
    {
      // The starting index must be a real row, since its value is the one the run is built around.
      if (aroundInd < 0 || aroundInd >= len)
        throw new IndexOutOfRangeException();

      // Expands in both directions while neighbours hold the same raw value, returning an
      // inclusive 0-based interval. For values [3,5,5,5,8] and aroundInd 2 the result is 1..3,
      // which callers turn into RIDs 2..4.
      var centerValue = ReadRawToken(aroundInd, tableStart, tableRowSize, tokenType, tokenOffset);

      var lowPtr = aroundInd;
      while (lowPtr > 0)
      {
        var target = ReadRawToken(lowPtr - 1, tableStart, tableRowSize, tokenType, tokenOffset);

        if (!target.Equals(centerValue))
          break;

        lowPtr--;
      }
      
      var highPtr = aroundInd;
      while (highPtr < len - 1)
      {
        var target = ReadRawToken(highPtr + 1, tableStart, tableRowSize, tokenType, tokenOffset);

        if (!target.Equals(centerValue))
          break;

        highPtr++;
      }

      return new IntInterval(lowPtr, highPtr);
    }

    /// <summary>
    /// Pairs one MethodSemantics row's role flags with the method it names.
    /// </summary>
    private struct MethodSemanticsProperties
    {
      public readonly MetadataToken MethodToken;
      public readonly MethodSemanticsAttributes Semantic;

      public MethodSemanticsProperties(MethodSemanticsAttributes semantic, MetadataToken methodToken)
      {
        Semantic = semantic;
        MethodToken = methodToken;
      }
    }

    /// <summary>
    /// MethodSemantics rows are Semantics (2), Method (MethodDef index), Association
    /// (HasSemantics). All adjacent rows for the given event or property are found by searching the
    /// Association column and expanding the match.
    /// </summary>
    private MethodSemanticsProperties[] GetAssocSemantics(MetadataToken associationToken)
    {
      //The MethodSemantics table consists of Semantics, Method and Association
      var methodSemanticsAssociationOffset = 2 /* Semantics */ + myTables.TokenSize[ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodDef)];
      MetadataToken foundToken = SearchInTable(MetadataTableId.MethodSemantics, methodSemanticsAssociationOffset, MetadataTokenType.HasSemantics, associationToken);
      if (foundToken.IsNil)
        return EmptyArray<MethodSemanticsProperties>.Instance;
      
      var foundTokensRange = FindTokensClusterInTable(foundToken, methodSemanticsAssociationOffset, MetadataTokenType.HasSemantics);

      if (foundTokensRange.Length == 0)
        return EmptyArray<MethodSemanticsProperties>.Instance;

      var result = new MethodSemanticsProperties[foundTokensRange.Length];

      // The cluster start is 0-based, so From + 1 is the RID of its first row; each pass reads
      // Semantics at the row start and Method 2 bytes later.
      int methodSemanticsOffset = myTables.GetRowOffset(MetadataTableId.MethodSemantics, foundTokensRange.From + 1);
      int methodSemanticsRowSize = myTables.TableRowSize[ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.MethodSemantics)];

      for (int i = 0; i < result.Length; i++)
      {
        var semantics = (MethodSemanticsAttributes)(short)myImage.ReadUInt16(methodSemanticsOffset);
        var method = ReadToken(methodSemanticsOffset + 2, MetadataTokenType.MethodDef).ToMetadataToken();

        methodSemanticsOffset += methodSemanticsRowSize;

        result[i] = new MethodSemanticsProperties(semantics, method);
      }

      return result;
    }

    /// <summary>
    /// Packs the table id into the top byte and the RID into the low 24 bits. For example, table
    /// 0x06 with RID 0x10 gives 0x06000010; RID bits above 24 are dropped.
    /// </summary>
    public static uint MakeToken(MetadataTableId type, int rid)
    {
      return (((uint) type << 24) & 0xff000000) + (uint) (rid & 0xffffff);
    }

    /// <summary>
    /// Finds the EventMap row whose EventList range holds the event, then reads that row's Parent
    /// column as the declaring type. An event outside every range gives a typed nil TypeDef.
    /// </summary>
    private MetadataToken GetEventDeclaringType(MetadataToken eventToken)
    {
      var eventMapRow = EntityToOwnerIntervalLookup(eventToken, myTables.TokenSize[ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeDef)], MetadataTableId.EventMap);
      if (eventMapRow.IsNil)
        return MetadataToken.MakeTypedNil(MetadataTableId.TypeDef);

      var evtMapReader = myTables.GetTableRow(eventMapRow);

      return evtMapReader.ReadToken(MetadataTokenType.TypeDef).ToMetadataToken();
    }

    /// <summary>
    /// Same approach as for events, using the PropertyMap PropertyList column and its Parent column
    /// at the row start.
    /// </summary>
    private MetadataToken GetPropertyDeclaringType(MetadataToken propertyToken)
    {
      var propMapRow = EntityToOwnerIntervalLookup(propertyToken, myTables.TokenSize[ILReaderBaseDefinitions.GetMetadataTableIndex(MetadataTableId.TypeDef)], MetadataTableId.PropertyMap);
      if (propMapRow.IsNil)
        return MetadataToken.MakeTypedNil(MetadataTableId.TypeDef);

      int propOffset = myTables.GetRowOffset(propMapRow);

      return ReadToken(propOffset, MetadataTokenType.TypeDef).ToMetadataToken();
    }

    /// <summary>
    /// Constant rows are Type (1 byte plus 1 padding byte), Parent (HasConstant), Value blob, so
    /// the Parent key is searched at offset 2. With no matching row both outputs keep their null
    /// and 0 defaults.
    /// </summary>
    private void ReadConstant(MetadataToken objectToken, out IBlob value, out ushort type)
    {
      value = null;
      type = 0;

      var foundTokenRow = SearchInTable(MetadataTableId.Constant, 2, MetadataTokenType.HasConstant, objectToken);

      if (foundTokenRow.IsNil)
        return;

      // Type byte followed with padding one byte
      var rowOffset = myTables.GetRowOffset(foundTokenRow);
      // Both the type byte and its padding are read as one 16-bit value; callers keep only the low
      // byte.
      type = myImage.ReadUInt16(rowOffset);

      ReadToken(rowOffset + 2 /* type + padding */, MetadataTokenType.HasConstant);
      value = GetBlob(ReadBlob(rowOffset + 2 /* type + padding */ + myTables.TokenSize[(int)MetadataTokenType.HasConstant]));
    }

    private Guid GetGuid(int index)
    {
      return myStreams.GetGuid(index);
    }

    [NotNull]
    private string GetString(int offset)
    {
      return myStreams.GetString(offset);
    }

    [NotNull]
    private IBlob GetBlob(int offset)
    {
      return myStreams.GetBlob(offset);
    }

    /// <summary>
    /// Decodes a column into a full token. A plain table index is 2 bytes while that table has at
    /// most 65535 rows and 4 bytes otherwise, and the table id is added on top; a coded index is
    /// decoded by tag.
    /// </summary>
    private uint ReadToken(int offset, MetadataTokenType type)
    {
      if ((int)type <= (int)MetadataTableId.GenericParamConstraint)
        return MakeToken((MetadataTableId)type, myTables.TableRows[(int)type] <= UInt16.MaxValue ? myImage.ReadUInt16(offset) : myImage.ReadInt32(offset));

      return InternalReadCodedToken(offset, (EncodedTokenType)type);
    }

    /// <summary>
    /// Reads a column at its stored width without decoding, used where only equality matters.
    /// </summary>
    private uint ReadRawToken(int offset, MetadataTokenType type)
    {
      if (myTables.TokenSize[(int)type] != 4)
        return myImage.ReadUInt16(offset);

      return myImage.ReadUInt32(offset);
    }

    /// <summary>
    /// Splits a coded index into a low tag that picks the table and a high part that is the RID.
    /// For TypeDefOrRef the value 21 gives tag 1 and RID 5, so a TypeRef token. A tag not listed
    /// for the coded kind falls out of the switch and returns 0.
    /// </summary>
    private uint InternalReadCodedToken(int offset, EncodedTokenType type)
    {
      int codedToken = myTables.TokenSize[(int)type] == 4 ? myImage.ReadInt32(offset) : myImage.ReadUInt16(offset);

      int rid;
      // ReSharper disable SwitchStatementMissingSomeCases
      switch (type)
      // ReSharper restore SwitchStatementMissingSomeCases
      {
        case EncodedTokenType.TypeDefOrRef:
          rid = codedToken >> 2;
          int tdRefType = codedToken & 3;
          switch (tdRefType)
          {
            case 0:
              return MakeToken(MetadataTableId.TypeDef, rid);
            case 1:
              return MakeToken(MetadataTableId.TypeRef, rid);
            case 2:
              return MakeToken(MetadataTableId.TypeSpec, rid);
          }
          break;
        case EncodedTokenType.HasConstant:
          rid = codedToken >> 2;
          int constType = codedToken & 3;
          switch (constType)
          {
            case 0:
              return MakeToken(MetadataTableId.FieldDef, rid);
            case 1:
              return MakeToken(MetadataTableId.Param, rid);
            case 2:
              return MakeToken(MetadataTableId.Property, rid);
          }
          break;
        case EncodedTokenType.HasCustomAttribute:
          // HasCustomAttribute uses a 5-bit tag because it can point to many tables.
          rid = codedToken >> 5;
          int attrType = codedToken & 31;
          switch (attrType)
          {
            case 0:
              return MakeToken(MetadataTableId.MethodDef, rid);
            case 1:
              return MakeToken(MetadataTableId.FieldDef, rid);
            case 2:
              return MakeToken(MetadataTableId.TypeRef, rid);
            case 3:
              return MakeToken(MetadataTableId.TypeDef, rid);
            case 4:
              return MakeToken(MetadataTableId.Param, rid);
            case 5:
              return MakeToken(MetadataTableId.InterfaceImpl, rid);
            case 6:
              return MakeToken(MetadataTableId.MemberRef, rid);
            case 7:
              return MakeToken(MetadataTableId.Module, rid);
            case 8:
              return MakeToken(MetadataTableId.DeclSecurity, rid);
            case 9:
              return MakeToken(MetadataTableId.Property, rid);
            case 10:
              return MakeToken(MetadataTableId.Event, rid);
            case 11:
              return MakeToken(MetadataTableId.Signature, rid);
            case 12:
              return MakeToken(MetadataTableId.ModuleRef, rid);
            case 13:
              return MakeToken(MetadataTableId.TypeSpec, rid);
            case 14:
              return MakeToken(MetadataTableId.Assembly, rid);
            case 15:
              return MakeToken(MetadataTableId.AssemblyRef, rid);
            case 16:
              return MakeToken(MetadataTableId.File, rid);
            case 17:
              return MakeToken(MetadataTableId.ExportedType, rid);
            case 18:
              return MakeToken(MetadataTableId.ManifestResource, rid);
            case 19:
              return MakeToken(MetadataTableId.GenericParam, rid);
          }
          break;

        case EncodedTokenType.HasFieldMarshal:
          rid = codedToken >> 1;
          int marshType = codedToken & 1;
          switch (marshType)
          {
            case 0:
              return MakeToken(MetadataTableId.FieldDef, rid);
            case 1:
              return MakeToken(MetadataTableId.Param, rid);
          }
          break;
        case EncodedTokenType.HasDeclSecurity:
          rid = codedToken >> 2;
          int securityType = codedToken & 3;
          switch (securityType)
          {
            case 0:
              return MakeToken(MetadataTableId.TypeDef, rid);
            case 1:
              return MakeToken(MetadataTableId.MethodDef, rid);
            case 2:
              return MakeToken(MetadataTableId.Assembly, rid);
          }
          break;

        case EncodedTokenType.MemberRefParent:
          rid = codedToken >> 3;
          int memberParentType = codedToken & 7;
          switch (memberParentType)
          {
            case 0:
              return MakeToken(MetadataTableId.TypeDef, rid);
            case 1:
              return MakeToken(MetadataTableId.TypeRef, rid);
            case 2:
              return MakeToken(MetadataTableId.ModuleRef, rid);
            case 3:
              return MakeToken(MetadataTableId.MethodDef, rid);
            case 4:
              return MakeToken(MetadataTableId.TypeSpec, rid);
          }
          break;
        case EncodedTokenType.HasSemantics:
          rid = codedToken >> 1;
          int semantType = codedToken & 1;
          switch (semantType)
          {
            case 0:
              return MakeToken(MetadataTableId.Event, rid);
            case 1:
              return MakeToken(MetadataTableId.Property, rid);
          }
          break;
        case EncodedTokenType.MethodDefOrRef:
          rid = codedToken >> 1;
          int methodRefType = codedToken & 1;
          switch (methodRefType)
          {
            case 0:
              return MakeToken(MetadataTableId.MethodDef, rid);
            case 1:
              return MakeToken(MetadataTableId.MemberRef, rid);
          }
          break;
        case EncodedTokenType.MemberForwarded:
          rid = codedToken >> 1;
          int forwType = codedToken & 1;
          switch (forwType)
          {
            case 0:
              return MakeToken(MetadataTableId.FieldDef, rid);
            case 1:
              return MakeToken(MetadataTableId.MethodDef, rid);
          }
          break;

        case EncodedTokenType.Implementation:
          rid = codedToken >> 2;
          int implemType = codedToken & 3;
          switch (implemType)
          {
            case 0:
              return MakeToken(MetadataTableId.File, rid);
            case 1:
              return MakeToken(MetadataTableId.AssemblyRef, rid);
            case 2:
              return MakeToken(MetadataTableId.ExportedType, rid);
          }
          break;

        case EncodedTokenType.CustomAttributeType:
          // Only tags 2 and 3 map to a table for CustomAttributeType; any other tag yields 0.
          rid = codedToken >> 3;
          int custAttrType = codedToken & 7;
          switch (custAttrType)
          {
            case 2:
              return MakeToken(MetadataTableId.MethodDef, rid);
            case 3:
              return MakeToken(MetadataTableId.MemberRef, rid);
          }
          break;

        case EncodedTokenType.ResolutionScope:
          rid = codedToken >> 2;
          int resType = codedToken & 3;
          switch (resType)
          {
            case 0:
              return MakeToken(MetadataTableId.Module, rid);
            case 1:
              return MakeToken(MetadataTableId.ModuleRef, rid);
            case 2:
              return MakeToken(MetadataTableId.AssemblyRef, rid);
            case 3:
              return MakeToken(MetadataTableId.TypeRef, rid);
          }
          break;
        case EncodedTokenType.TypeOrMethodDef:
          rid = codedToken >> 1;
          int typeMethodDefType = codedToken & 1;
          switch (typeMethodDefType)
          {
            case 0:
              return MakeToken( MetadataTableId.TypeDef, rid );
            case 1:
              return MakeToken(MetadataTableId.MethodDef, rid);
          }
          break;
      }

      return 0;
    }

    /// <summary>
    /// Joins namespace and name with a dot, or returns the bare name when there is no namespace.
    /// </summary>
    private static string MakeTypeFqn(string @namespace, string name)
    {
      return string.IsNullOrEmpty(@namespace) ? name : @namespace + '.' + name;
    }
    #endregion

    #region Assembly info

    /// <summary>
    /// Caches the assembly name, referenced assemblies and referenced files after their first
    /// request, without locking. Exported types are rebuilt on every call.
    /// </summary>
    private class ILReaderMetadataAssemblyInfo : IMetadataAssemblyInfo
    {
      private readonly ILReaderMetadataAccess myMetadata;
      private FileReference[] myReferencedFiles;
      private AssemblyNameInfo myAssemblyName;
      private Dictionary<MetadataToken, AssemblyReference> myAssemblyReferences;

      public ILReaderMetadataAssemblyInfo(ILReaderMetadataAccess metadata)
      {
        myMetadata = metadata;
      }

      /// <summary>
      /// Delegates to the owner's name reader once and reuses the result.
      /// </summary>
      public AssemblyNameInfo GetAssemblyName()
      {
        if (myAssemblyName == null)
          myAssemblyName = myMetadata.myNameReader.GetAssemblyName();

        return myAssemblyName;
      }

      /// <summary>
      /// Wraps each reference pair from the name reader as an AssemblyReference keyed by its
      /// AssemblyRef token.
      /// </summary>
      public Dictionary<MetadataToken, AssemblyReference> GetReferencedAssembliesNames()
      {
        if (myAssemblyReferences == null)
        {
          var references = new Dictionary<MetadataToken, AssemblyReference>();
          foreach (var pair in myMetadata.myNameReader.GetReferences())
            references[pair.Key] = new AssemblyReference(pair.Key, pair.Value);

          myAssemblyReferences = references;
        }

        return myAssemblyReferences;
      }

      public ExportedTypeProperty[] GetExportedTypes()
      {
        // ExportedType rows are Flags (4), TypeDefId (4), TypeName, TypeNamespace, Implementation.
        // TypeDefId is passed on as a TypeDef RID.
        var result = new ExportedTypeProperty[myMetadata.myTables.TableRows[(int)MetadataTableId.ExportedType]];
        for (var i = 0; i < result.Length; i++)
        {
          var tableReader = myMetadata.myTables.GetTableRow(MetadataTableId.ExportedType, i + 1);
          var flags = (CorTypeAttr)tableReader.ReadUInt32();
          var typeDefId = (int)tableReader.ReadUInt32();
          var typeName = myMetadata.GetString(tableReader.ReadString());
          var typeNamespace = myMetadata.GetString(tableReader.ReadString());
          var implementation = ExtensionMethods.ToMetadataToken(tableReader.ReadToken(MetadataTokenType.Implementation));

          result[i] = new ExportedTypeProperty(new MetadataToken(MetadataTableId.ExportedType, i + 1), MakeTypeFqn(typeNamespace, typeName),
            implementation, new MetadataToken(MetadataTableId.TypeDef, typeDefId), flags);
        }

        return result;
      }

      public FileReference[] GetReferencedFiles()
      {
        if (myReferencedFiles == null)
        {
          // File rows start with Flags (4) then Name. Only those two columns are read, one result
          // per row in RID order.
          var files = new FileReference[myMetadata.myTables.TableRows[(int)MetadataTableId.File]];
          for (var i = 0; i < files.Length; i++)
          {
            var tableReader = myMetadata.myTables.GetTableRow(MetadataTableId.File, i + 1);
            var flags = (CorFileFlags)tableReader.ReadUInt32();
            var name = myMetadata.GetString(tableReader.ReadString());

            files[i] = new FileReference(name, new MetadataToken(MetadataTableId.File, i + 1), flags);
          }

          myReferencedFiles = files;
        }

        return myReferencedFiles;
      }

      public MetadataToken GetToken()
      {
        // The Assembly table holds at most one row, so its token always has RID 1.
        return new MetadataToken(MetadataTableId.Assembly, 1);
      }
    }

    #endregion
  }
}
