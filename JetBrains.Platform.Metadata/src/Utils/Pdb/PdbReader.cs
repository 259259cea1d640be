/*
 * Turns a PDB file on disk into a ParsedPdb. It opens the file, parses the container and builds
 * the name-to-files map from the modules, skipping modules with no files. It also reads optional
 * source-server data and, depending on the level flags, function info with or without statements.
 * Any exception is logged and becomes a null result, so callers must handle null.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Metadata.Utils.Pdb.DebugSubsection;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class PdbReader
  {
    private static CompactOneToListMap<string, string> GetType2FilesMapping(PdbFile file)
    {
      var type2FilesMap = new CompactOneToListMap<string, string>(StringComparer.Ordinal);
      var partializedMap = file.Dbi.FileInfo.Files;
      foreach (var dbiModule in file.Dbi.Modules)
      {
        var fileList = partializedMap[dbiModule];
        if(fileList.IsEmpty())
          continue;
        type2FilesMap.AddValueRange(dbiModule.ModuleName, fileList);
      }
      return type2FilesMap;
    }

    [CanBeNull]
    public static ParsedPdb ReadPdb(FileSystemPath pdbPath, PdbParseLevel level)
    {
      try
      {
        var lastModified = pdbPath.FileModificationTimeUtc;
        using (var fileStream = pdbPath.OpenFileForReading())
        {
          var pdbFile = new PdbFile(fileStream);
          var type2Files = GetType2FilesMapping(pdbFile);
          var srcSrvInfo = pdbFile.GetSrcSrvInfo();
          SourceFileInfo sourceFile = null;
          // LoadFuncAndStatement is tested as a whole mask, so statements are requested only when
          // all of its bits are set.
          if((level & PdbParseLevel.LoadFunc) == PdbParseLevel.LoadFunc)
            sourceFile = pdbFile.GetSourceFileInfo((level & PdbParseLevel.LoadFuncAndStatement) == PdbParseLevel.LoadFuncAndStatement);
          return new ParsedPdb(type2Files, srcSrvInfo, sourceFile, lastModified);
        }
      }
      catch (Exception e)
      {
        Logger.LogMessage("While parsing pdb file " + pdbPath);
        Logger.LogExceptionSilently(e);
        return null;
      }
    }
  }
}
