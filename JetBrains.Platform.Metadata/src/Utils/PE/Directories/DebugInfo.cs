using JetBrains.Util;

namespace JetBrains.Metadata.Utils.PE.Directories
{
  /// <summary>
  /// Generic debug information. The only generic information present in this class is
  /// signature and PDB file name (if present).
  /// </summary>
  public class DebugInfo
  {
    protected uint mySignature;
    protected int myOffset;
    protected uint myAge;
    protected string myPdbFile;

    protected DebugInfo()
    {
    }

    /// <summary>
    /// Gets debug info signature.
    /// </summary>
    public uint Signature
    {
      get { return mySignature; }
    }

    public int Offset
    {
      get { return myOffset; }
    }

    /// <summary>
    /// Gets debug info age.
    /// </summary>
    public uint Age
    {
      get { return myAge; }
    }

    public string PdbFile
    {
      get { return myPdbFile; }
    }

    protected string ReadNullTerminatedString(IBinaryReader reader)
    {
      int count = 0;
      using (reader.Mark())
      {
        while (reader.ReadByte() != 0)
          count++;
      }
      var bytes = reader.ReadBytes(count + 1);
      var enc = new System.Text.ASCIIEncoding();
      return enc.GetString(bytes, 0, count);
    }
  }
}
