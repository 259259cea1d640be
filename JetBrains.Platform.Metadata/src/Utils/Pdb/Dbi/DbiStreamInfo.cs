/*
 * Parses a DBI stream in one forward pass. It reads the header, then module records and file
 * names, skips the sections it does not keep, and finally reads the DbgHdr block when one is
 * present. Each section's extent comes from the header, so the reader must start at the header and
 * advance by exactly each section size.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Utils.Pdb.Common;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb.Dbi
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

      long filePos = reader.Position + myHeader.GpModSectionSize;
      var moduleList = new List<DbiModuleInfo>();
      // Module records are read until the section's byte count is used up. A record that runs past
      // the end leaves the position beyond filePos and triggers the PdbException below. A size of
      // zero yields no modules.
      while (reader.Position < filePos)
      {
        moduleList.Add(new DbiModuleInfo(reader));
      }

      if (reader.Position != filePos)
        throw new PdbException("Wrong gpmod section");

      myModules = new ReadOnlyList<DbiModuleInfo>(moduleList);

      // drop sectionContribution
      reader.Skip(myHeader.SectionContributionSize);
      // drop sectionMap
      reader.Skip(myHeader.SectionMapSize);

      // DbiFileInfo moves the reader within its section, so the position is marked here and then
      // advanced by FileInfoSize regardless of how much it read.
      using (reader.Mark())
      {
        myFileInfo = new DbiFileInfo(reader, myModules);
      }
      reader.Skip(myHeader.FileInfoSize);

      // drop ts map
      reader.Skip(myHeader.TsMapSize);
      // drop edit and continue info
      reader.Skip(myHeader.EcInfoSize);

      // When DbgHdrSize is zero or negative, DbgHeader stays null.
      if (myHeader.DbgHdrSize > 0)
      {
        myDbgHeader = new DbiDbgHdr(reader);
      }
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
