/*
 * Reads a multi-stream PDB container. The constructor checks the header, collects the block list
 * of the table of contents and parses it; after that, any numbered stream can be opened as a
 * buffered, block-mapped sub-stream. Named streams are resolved through a name table in stream 1,
 * and a string table sits in the named stream /NAMES. These two tables, the stream 3 data and the
 * function info are each parsed once and cached. Every opened stream reads from the one file
 * stream passed in, so that stream must stay open while this object is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils.Pdb.Common;
using JetBrains.Metadata.Utils.Pdb.DebugSubsection;
using JetBrains.Metadata.Utils.Pdb.Dbi;
using JetBrains.Metadata.Utils.Pdb.SrcSrv;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class PdbFile : IPdbStreamBuilder
  {
    private const string DS_MAGIC = "Microsoft C/C++ MSF 7.00\r\n\x001ADS\0\0\0";
    private const string SRCSRV_STREAM_NAME = "SRCSRV";
    private const string NAMES_STREAM_NAME = "/NAMES";
    private const string SRC_FILES_STREAM_NAME = "/SRC/FILES/{0}";
    private readonly PdbHeader myHeader;
    private readonly Stream myPdbStream;
    private readonly PdbToc myTableOfContents;
    private ReadOnlyDictionary<string, int> myNameIndex;
    private ReadOnlyDictionary<int, string> myNameStream;
    private SourceFileInfo mySourceFileInfo;
    private DbiStreamInfo myDbi;

    public PdbFile(Stream pdbStream)
    {
      myPdbStream = pdbStream;
      var reader = new BinaryReader(myPdbStream);
      var header = new PdbHeader(reader);
      if (header.Signature != DS_MAGIC)
      {
        throw new PdbException("Invalid stream header!");
      }
      // A zero block size would break the division below, and a table of contents larger than the
      // file cannot be valid.
      if (header.BlockSize == 0 || header.TocSize > myPdbStream.Length)
      {
        throw new PdbException("Invalid stream header!");
      }
      myHeader = header;
      // Ceiling division gives the number of blocks the table of contents spans: TocSize 1000 with
      // BlockSize 512 needs 2 block numbers, read as UInt32 values from block TocBlocksPage.
      var tocInd = new uint[((long) myHeader.TocSize + myHeader.BlockSize - 1)/myHeader.BlockSize];
      myPdbStream.Position = ((long) myHeader.TocBlocksPage * myHeader.BlockSize);
      for (int i = 0; i < tocInd.Length; ++i)
        tocInd[i] = reader.ReadUInt32();
      var mainToc = new PdbSubStream(myPdbStream, tocInd, myHeader.BlockSize, myHeader.TocSize);
      using (var tocReader = new BinaryReader(new BufferedStream(mainToc)))
      {
        myTableOfContents = new PdbToc(tocReader, myHeader.BlockSize);
      }
    }

    public PdbHeader Header
    {
      get { return myHeader; }
    }

    [NotNull]
    [Obsolete("Use IPdbStreamBuilder member for get pdb stream")]
    public ReadOnlyDictionary<string, int> NameIndex
    {
      get { return GetNameIndexDictionary(); }
    }

    [Obsolete("Use IPdbStreamBuilder member for get pdb stream")]
    [NotNull]
    public ReadOnlyDictionary<int, string> NameStream
    {
      get { return GetNamesStreamDictionary(); }
    }


    /// <summary>
    /// Parsed once and cached. Three ints and a 16-byte GUID are read only to skip them. Then come
    /// a cb-byte string buffer, the present and max counts, and the occupied and deleted bit sets.
    /// Each set occupied bit has a pair of string offset and stream index, and the string at that
    /// offset is stored upper-cased as the key.
    /// </summary>
    private ReadOnlyDictionary<string, int> GetNameIndexDictionary()
    {
      if (myNameIndex != null)
        return myNameIndex;

      var nameStream = new StreamBinaryReader(GetIndexPdbStream(1));
      nameStream.ReadInt32();
      nameStream.ReadInt32();
      nameStream.ReadInt32();
      new Guid(nameStream.ReadBytes(16));
      var cb = nameStream.ReadInt32();
      var strPosBase = nameStream.Position;
      nameStream.Skip(cb);
      var present = nameStream.ReadInt32();
      var max = nameStream.ReadInt32();
      var occupiedItems = new PackedBitSet(nameStream);
      var deletedItems = new PackedBitSet(nameStream);
      if (!deletedItems.IsEmpty())
        throw new NotSupportedException("deletedItems hashset isn't supported in PdbFile::GetNameIndex");
      var readable = 0;
      var result = new ChunkHashMap<string, int>();
      for (var i = 0; i < max; i++)
      {
        if (!occupiedItems.IsSet(i))
          continue;
        var strOff = nameStream.ReadInt32();
        var strId = nameStream.ReadInt32();
        // Save the place in the pair list, jump into the string buffer, then return so the next
        // pair is read from the right spot.
        var back = nameStream.Position;
        nameStream.Position = strPosBase + strOff;
        var name = nameStream.ReadCString();
        nameStream.Position = back;
        result.Add(name.ToUpperInvariant(), strId);
        readable++;
      }
      if (readable != present)
        throw new PdbException("PdbFile::GetNameIndex: read size and declared size mismatch");
      myNameIndex = new ReadOnlyDictionary<string, int>(result);
      return myNameIndex;
    }

    /// <summary>
    /// A missing /NAMES stream yields an empty cached dictionary. After the signature and version
    /// check come cb bytes of strings, then a count and that many offsets. Each nonzero offset
    /// becomes the key for the null-terminated string found there, so keys are offsets, not list
    /// positions.
    /// </summary>
    private ReadOnlyDictionary<int, string> GetNamesStreamDictionary()
    {
      if (myNameStream != null)
        return myNameStream;

      var namesStream = GetNamesStream();
      if (namesStream == null)
      {
        myNameStream = new ReadOnlyDictionary<int, string>(new Dictionary<int, string>());
        return myNameStream;
      }
      var evs = new StreamBinaryReader(namesStream);
      var signature = evs.ReadUInt32();
      var version = evs.ReadInt32();
      if (signature != 0xEFFEEFFE || version != 1)
        throw new PdbException("Unsupported name stream, sig = " + signature + ", ver = " + version);
      var cb = evs.ReadInt32();
      var strPosBase = evs.Position;
      evs.Skip(cb);
      var len = evs.ReadInt32();
      var res = new ChunkHashMap<int, string>();
      for (var i = 0; i < len; i++)
      {
        var strOff = evs.ReadInt32();
        if (strOff == 0)
          continue;
        var back = evs.Position;
        evs.Position = strPosBase + strOff;
        var name = evs.ReadCString();
        evs.Position = back;
        res[strOff] = name;
      }
      myNameStream = new ReadOnlyDictionary<int, string>(res);
      return myNameStream;
    }

    private Stream GetNamedPdbStream(string streamName)
    {
      // Keys are stored upper-cased, so the names passed here are upper case. An index of 0 or
      // less counts as absent and gives null.
      var nameIndex = GetNameIndexDictionary().ValueOrDefault(streamName);
      return nameIndex > 0 ? GetIndexPdbStream(nameIndex) : null;
    }

    public Stream GetSrcSrvStream()
    {
      return GetNamedPdbStream(SRCSRV_STREAM_NAME);
    }

    public Stream GetNamesStream()
    {
      return GetNamedPdbStream(NAMES_STREAM_NAME);
    }

    public Stream GetSrcFileStream(string name)
    {
      return GetNamedPdbStream(String.Format(SRC_FILES_STREAM_NAME, name.ToUpperInvariant()));
    }

    public Stream GetDbiStream()
    {
      return GetIndexPdbStream(3);
    }

    public string GetStreamName(int name)
    {
      return GetNamesStreamDictionary()[name];
    }

    [NotNull]
    public DbiStreamInfo Dbi
    {
      get
      {
        if (myDbi == null)
        {
          Stream dbiStream = GetDbiStream();
          myDbi = new DbiStreamInfo(new StreamBinaryReader(dbiStream));
        }
        return myDbi;
      }
    }

    /// <summary>
    /// Opens stream 1 afresh at position 0 and reads its leading record; the later bytes of the
    /// same stream hold the name table.
    /// </summary>
    public PdbRootRecord GetRoot()
    {
      Stream recordStream = GetIndexPdbStream(1);
      using (var reader = new BinaryReader(recordStream))
      {
        return new PdbRootRecord(reader);
      }
    }

    private Stream GetIndexPdbStream(int streamIndex)
    {
      // Each call builds a new sub-stream at position 0, wrapped in a buffer the size of one
      // block.
      if (streamIndex < 0 || streamIndex >= myTableOfContents.Streams.Length)
      {
        throw new ArgumentOutOfRangeException("streamIndex", streamIndex,
          string.Format("Must be in range 0 - {0}", myTableOfContents.Streams.Length - 1));
      }
      var stream = new PdbSubStream(myPdbStream, myTableOfContents.Streams[streamIndex].Blocks,
        myHeader.BlockSize, myTableOfContents.Streams[streamIndex].Size);
      return new BufferedStream(stream, (int) myHeader.BlockSize);
    }

    [CanBeNull]
    public SrcSrvInfo GetSrcSrvInfo()
    {
      // Null when no SRCSRV stream exists; the stream text is decoded as UTF-8.
      var srcSrv = GetSrcSrvStream();
      if (srcSrv == null)
        return null;
      var reader = new StreamReader(srcSrv, Encoding.UTF8);
      return SrcSrvInfoParser.ParsePdbStream(reader);
    }

    public SourceFileInfo GetSourceFileInfo(bool loadStatements)
    {
      // Cached after the first call, so the loadStatements value of that call decides whether
      // later results carry line info.
      if (mySourceFileInfo == null)
      {
        var functions = new ChunkList<PdbFunction>();
        if (Dbi.Modules != null)
          foreach (DbiModuleInfo module in Dbi.Modules)
          {
            if (module.Stream <= 0)
              continue;
            if (module.ModuleName == "TokenSourceLineInfo")
            {
              throw new NotSupportedException();
            }
            LoadFuncsFromDbiModule(functions, module, loadStatements);
          }
        // When a token map stream exists (its number is neither 0 nor 0xFFFF), each function's
        // token is rebuilt. Its low 24 bits index a UInt32 array read from that stream, and the
        // entry is ORed with the MethodDef token type, so low bits 5 select array[5].
        if (Dbi.DbgHeader != null && Dbi.DbgHeader.SnTokenRidMap != 0 && Dbi.DbgHeader.SnTokenRidMap != 0xFFFF)
        {
          var sncStream = new StreamBinaryReader(GetIndexPdbStream(Dbi.DbgHeader.SnTokenRidMap));
          var arraySize = sncStream.Length/4;
          var array = new uint[arraySize];
          for (var l = 0; l < arraySize; l++)
            array[l] = sncStream.ReadUInt32();
          foreach (var pdbFunction in functions)
            pdbFunction.Token = new MetadataToken((uint) MetadataTokenType.mdtMethodDef | array[pdbFunction.Token.Value&0xFFFFFF]);
        }
        mySourceFileInfo = new SourceFileInfo(functions);
      }
      return mySourceFileInfo;
    }

    /// <summary>
    /// A module stream starts with a signature that must be 4. Symbols follow from offset 4 up to
    /// CbSyms, then CbOldLines bytes, then CbLines bytes of line data bounded by linesOffset and
    /// afterReadingLines.
    /// </summary>
    private void LoadFuncsFromDbiModule(ICollection<PdbFunction> functionCollector, DbiModuleInfo module, bool loadStatements)
    {
      var stream = new StreamBinaryReader(GetIndexPdbStream(module.Stream));
      var signature = stream.ReadInt32();
      if (signature != 4)
        throw new PdbException("Invalid signature. (sig=" + signature + ")");
      var symbolOffset = module.CbSyms;
      var functions = PdbFunction.LoadManagedFunctions(stream, 4, symbolOffset);
      var linesOffset = module.CbSyms + module.CbOldLines;
      var afterReadingLines = linesOffset + module.CbLines;
      if(loadStatements)
      {
        // Functions are sorted by address and token before line data is matched to them; without
        // statements, the line section is only skipped.
        Array.Sort(functions, PdbFunction.ByAddressAndToken);
        var sources = PdbFunction.LoadReadSourceFileInfo(stream, linesOffset, afterReadingLines, this);
        PdbFunction.LoadManagedLines(stream, linesOffset, afterReadingLines, functions, sources);      
      }
      else
      {
        PdbFunction.SkipDebugSubsection(stream, linesOffset, afterReadingLines);
      }
      functionCollector.AddRange(functions);
    }
  }
}
