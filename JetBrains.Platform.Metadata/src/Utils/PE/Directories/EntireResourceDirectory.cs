/*
 * Holds the root resource directory of a PE image, read from the reader's current position when
 * Read runs, and dumps the root followed by each of its top-level entries.
 */
using System.IO;

namespace JetBrains.Metadata.Utils.PE.Directories
{
  // IMAGE_RESOURCE_DIRECTORY ResourcesRoot
  public class EntireResourceDirectory : PEDirectoryBase
  {
    private ResourceDirectory myRoot;
    public override void Read(IBinaryReader rdr, int size)
    {
      myRoot = new ResourceDirectory(rdr, rdr.Position);
    }

    public ResourceDirectory Root
    {
      get { return myRoot; }
    }

    public void Dump(TextWriter result)
    {
      result.Write("ResourcesRoot ");
      myRoot.Dump(result);
      result.WriteLine();
      foreach (ResourceDirectoryEntry entry in myRoot.Entries)
      {
        entry.Dump(result, true, 1);
      }
    }
  }
}
