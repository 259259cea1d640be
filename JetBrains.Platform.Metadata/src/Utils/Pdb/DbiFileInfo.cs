/*
 * Reads the file-info substream of a DBI stream and maps each module to the source file names it
 * lists. The module list must already be parsed, because each module's Files count decides how
 * many name offsets belong to it, in module order.
 */
using System.Linq;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class DbiFileInfo
  {
    private readonly OneToListMap<DbiModuleInfo, string> myFiles = new OneToListMap<DbiModuleInfo, string>();

    public DbiFileInfo(IBinaryReader reader, ReadOnlyList<DbiModuleInfo> modules)
    {
      var compilationUnitsCount = reader.ReadUInt16();
      var filesOffsetsCount = reader.ReadUInt16();

      Assertion.Assert(compilationUnitsCount == modules.Count, "compilationUnitsCount == modules count");
      Assertion.Assert(modules.Sum(x => x.Files) == filesOffsetsCount, "modules.Sum(x => x.Files) == filesOffsetsCount");

      // Skip all file offsets per module
      reader.Skip(compilationUnitsCount * 4);

      // Calculate start offset of strings
      var startStrOffset = reader.Position + filesOffsetsCount*4;
      // Each name offset is relative to the string buffer after the offsets array; e.g. with 4
      // offsets the strings begin 16 bytes after the array starts.
      foreach (DbiModuleInfo module in modules)
      {
        for (int i = 0; i < module.Files; i++)
        {
          int offset = reader.ReadInt32() ;
          string fileName;

          // The loop reads the next offset right after this scope, so it relies on the scope
          // returning the reader to the offsets array.
          using (reader.Mark())
          {
            reader.Position = offset + startStrOffset;
            fileName = reader.ReadStringUtf8();
          }

          myFiles.AddValue(module, fileName);
        }
      }
    }

    public OneToListMap<DbiModuleInfo, string> Files
    {
      get { return myFiles; }
    }
  }
}
