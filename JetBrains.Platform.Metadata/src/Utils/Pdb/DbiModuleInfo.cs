namespace JetBrains.Metadata.Utils.Pdb
{
  /// <summary>
  /// One module record of the DBI stream's module section (the MODI record of the PDB format):
  /// 64 fixed bytes, the module and object file names, then padding to 4 bytes.
  /// </summary>
  public class DbiModuleInfo
  {
    private readonly short myStream;
    private readonly int myCbSyms;
    private readonly int myCbOldLines;
    private readonly int myCbLines;
    private readonly short myFiles;
    private readonly string myModuleName;
    private readonly string myObjectName;

    public DbiModuleInfo(IBinaryReader reader)
    {
      reader.ReadInt32(); // opened module, unused in a file
      reader.Skip(28); // section contribution
      reader.ReadUInt16(); // flags
      myStream = reader.ReadInt16();
      myCbSyms = reader.ReadInt32();
      myCbOldLines = reader.ReadInt32();
      myCbLines = reader.ReadInt32();
      myFiles = reader.ReadInt16();
      reader.ReadUInt16(); // padding
      reader.ReadInt32(); // offset into the file name table
      reader.ReadInt32(); // source file name index
      reader.ReadInt32(); // PDB file name index
      myModuleName = reader.ReadStringUtf8();
      myObjectName = reader.ReadStringUtf8();
      reader.Align(4);
    }

    /// <summary>Number of the stream with the module's symbols and lines; -1 when there is none.</summary>
    public short Stream
    {
      get { return myStream; }
    }

    /// <summary>Bytes of symbols at the start of the module stream, the 4-byte signature included.</summary>
    public int CbSyms
    {
      get { return myCbSyms; }
    }

    /// <summary>Bytes of old-format (C11) line numbers after the symbols.</summary>
    public int CbOldLines
    {
      get { return myCbOldLines; }
    }

    /// <summary>Bytes of C13 line subsections after the old-format lines.</summary>
    public int CbLines
    {
      get { return myCbLines; }
    }

    /// <summary>Number of source files that contribute to the module.</summary>
    public short Files
    {
      get { return myFiles; }
    }

    public string ModuleName
    {
      get { return myModuleName; }
    }

    public string ObjectName
    {
      get { return myObjectName; }
    }
  }
}
