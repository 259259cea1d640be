/*
 * Holds the results of parsing one PDB: a timestamp, a one-to-many map from names to source files,
 * optional source-server data and optional function info. The reverse file-to-name map is built
 * from the forward map on the first ReferencesFile call. File names in it are upper-cased so
 * lookups ignore case. WriteTo and ReadFrom round-trip the timestamp, the map and the
 * source-server data but not the function info, which ReadFrom leaves null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Metadata.Utils.Pdb.DebugSubsection;
using JetBrains.Metadata.Utils.Pdb.SrcSrv;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Util.Lazy;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class ParsedPdb
  {
    private readonly DateTime myPdbTimestamp;
    private readonly SrcSrvInfo mySrcSrvInfo;
    private readonly SourceFileInfo mySourceFileInfo;
    private readonly CompactOneToListMap<string, string> myType2Files;
    private readonly JetBrains.Util.Lazy.Lazy<IDictionary<string, string>> myFile2Type;

    private Dictionary<string, string> BuildFile2TypeDict()
    {
      var dict = new Dictionary<string, string>();
      // If a file appears under several keys, the key enumerated last wins, because the indexer
      // overwrites.
      foreach (var pair in myType2Files)
      {
        foreach (var file in pair.Value)
        {
          // NOTE: Need ToUpper here
          dict[file.ToUpperInvariant()] = pair.Key;
        }
      }
      return dict;
    }

    public ParsedPdb(CompactOneToListMap<string, string> type2Files, SrcSrvInfo srcSrvInfo,
      SourceFileInfo sourceFileInfo, DateTime pdbTimestamp)
    {
      myType2Files = type2Files;
      myPdbTimestamp = pdbTimestamp;
      mySrcSrvInfo = srcSrvInfo;
      mySourceFileInfo = sourceFileInfo;
      myFile2Type = Lazy.Of<IDictionary<string, string>>(BuildFile2TypeDict, true);
    }

    public DateTime PdbTimestamp
    {
      get { return myPdbTimestamp; }
    }

    public SourceFileInfo SourceFileInfo
    {
      get { return mySourceFileInfo; }
    }

    public SrcSrvInfo SrcSrvInfo
    {
      get { return mySrcSrvInfo; }
    }

    public CompactOneToListMap<string, string> Type2Files
    {
      get { return myType2Files; }
    }

    public void WriteTo(BinaryWriter writer)
    {
      // Field order must match ReadFrom: the timestamp as Int64, then the map, then a presence
      // flag, then the source-server data only when the flag is true.
      writer.Write(myPdbTimestamp.ToBinary());
      BinarySerializers.WriteStringOneToList(writer, myType2Files);
      writer.Write(mySrcSrvInfo != null);
      if (mySrcSrvInfo != null)
      {
        mySrcSrvInfo.WriteTo(writer);
      }
    }

    public static ParsedPdb ReadFrom(BinaryReader reader)
    {
      var pdbTimestamp = DateTime.FromBinary(reader.ReadInt64());
      var type2Files = BinarySerializers.ReadStringOneToList(reader);
      SrcSrvInfo srcSrvInfo = null;
      if (reader.ReadBoolean())
      {
        srcSrvInfo = SrcSrvInfo.ReadFrom(reader);
      }
      return new ParsedPdb(type2Files, srcSrvInfo, null, pdbTimestamp);
    }

    public void DumpSelf(TextWriter writer)
    {
      writer.WriteLine("*** Type2Files ***");
      // Keys and files are sorted so the dump is stable; the first file shares the key's line and
      // later files get lines of their own.
      foreach (var type in myType2Files.Keys.OrderBy())
      {
        writer.Write(type + " =");
        foreach (var file in myType2Files[type].OrderBy())
        {
          writer.WriteLine(" " + file);
        }
      }
      if (mySrcSrvInfo != null)
      {
        writer.WriteLine("*** SrcSrvInfo ***");
        var dump = new System.Text.StringBuilder();
        mySrcSrvInfo.DumpSelf(dump, 0, -1);
        writer.Write(dump);
      }
      else
      {
        writer.WriteLine("*** SrcSrvInfo is NULL");
      }
    }

    public bool ReferencesFile(FileSystemPath fileName)
    {
      // Looks up the upper-cased canonical path, which matches the upper-casing done in
      // BuildFile2TypeDict.
      return myFile2Type.Value.ContainsKey(fileName.UpperCanonicalPath);
    }
  }
}
