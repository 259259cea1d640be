/*
 * Base for PE directory readers; each subclass fills itself from a reader and a byte size.
 */
namespace JetBrains.Metadata.Utils.PE.Directories
{
  public abstract class PEDirectoryBase
  {
    public abstract void Read(IBinaryReader rdr, int size);
  }
}
