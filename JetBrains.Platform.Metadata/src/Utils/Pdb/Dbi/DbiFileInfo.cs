/*
 * Builds a map from each module to the file names it lists, by reading a block of per-module name
 * offsets followed by a shared name buffer. Offsets are resolved through a dictionary, so a name
 * referenced by several modules is decoded only once but is added under each of them.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb.Dbi
{
  public class DbiFileInfo
  {
    private readonly OneToListMap<DbiModuleInfo, string> myFiles = new OneToListMap<DbiModuleInfo, string>();


    public DbiFileInfo(IBinaryReader reader,
                       ReadOnlyList<DbiModuleInfo> modules)
    {
      // This count only sizes the skip below; the number of offsets actually read comes from the
      // modules passed in.
      int moduleCount = reader.ReadUInt16();

      int fileDescriptorsCount = modules.Sum(x => x.Files);

      reader.Skip(2);

      reader.Skip(moduleCount*sizeof (int));

      // Name offsets are relative to the end of the offset array. With modules of 3 and 1 files,
      // the array holds 4 ints, so names start 16 bytes after the current position.
      int filePosition = reader.Position + fileDescriptorsCount*sizeof (int);

      var files = new Dictionary<int, string>();
      foreach (DbiModuleInfo module in modules)
      {
        for (int i = 0; i < module.Files; i++)
        {
          int offsetInFileNamesBuffer = reader.ReadInt32();
          string fileName;
          if (!files.TryGetValue(offsetInFileNamesBuffer, out fileName))
          {
            // Mark brackets the jump into the name buffer so that the next ReadInt32 continues in
            // the offset array.
            using (reader.Mark())
            {
              reader.Position = offsetInFileNamesBuffer + filePosition;
              fileName = reader.ReadStringUtf8();
              files[offsetInFileNamesBuffer] = fileName;
            }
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
