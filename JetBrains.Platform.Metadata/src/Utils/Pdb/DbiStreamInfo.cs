/*
 * Parses a DBI stream in layout order: header, module entries, file info, then the optional debug
 * header. It steps over the other substreams by the byte sizes the header gives. Each step starts
 * where the previous substream ends, so the sequence of reads and skips cannot be rearranged.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class DbiStreamInfo
  {
    private readonly DbiDbgHdr myDbgHeader;
    private readonly DbiHeader myHeader;
    private readonly ReadOnlyList<DbiModuleInfo> myModules;
    private readonly DbiFileInfo myFileInfo;

    public DbiStreamInfo(IBinaryReader reader)
    {
      myHeader = new DbiHeader(reader);

      var gpModSectionEnd = reader.Position + myHeader.GpModSectionSize;
      var modules = new List<DbiModuleInfo>();
      // Module entries are read until the module section's byte size is used up. An entry that
      // runs past the end leaves the position beyond it and raises PdbException.
      while (reader.Position < gpModSectionEnd)
        modules.Add(new DbiModuleInfo(reader));
      if (reader.Position != gpModSectionEnd)
        throw new PdbException("Wrong gpmod section");
      myModules = new ReadOnlyList<DbiModuleInfo>(modules);

      // Skipping sec contr substream
      reader.Skip(myHeader.SectionContributionSize);

      // Skipping sec map substream
      reader.Skip(myHeader.SectionMapSize);

      // Read file info without moving the reader, then skip it
      using (reader.Mark())
        myFileInfo = new DbiFileInfo(reader, myModules);

      // Advancing by the declared size rather than by what DbiFileInfo consumed keeps later
      // substreams aligned even if the parser reads fewer bytes.
      reader.Skip(myHeader.FileInfoSize);

      // Skipping ts map substream
      reader.Skip(myHeader.TsMapSize);

      // Skipping ec substream
      reader.Skip(myHeader.EcInfoSize);

      // Without a debug header, DbgHeader stays null.
      if (myHeader.DbgHdrSize > 0)
        myDbgHeader = new DbiDbgHdr(reader);
    }

    public DbiHeader Header
    {
      get { return myHeader; }
    }

    public DbiDbgHdr DbgHeader
    {
      get { return myDbgHeader; }
    }

    public ReadOnlyList<DbiModuleInfo> Modules
    {
      get { return myModules; }
    }

    public DbiFileInfo FileInfo
    {
      get { return myFileInfo; }
    }
  }
}
