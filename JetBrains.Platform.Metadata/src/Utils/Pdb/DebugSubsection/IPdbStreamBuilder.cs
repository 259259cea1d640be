using System.IO;

namespace JetBrains.Metadata.Utils.Pdb.DebugSubsection
{
  /// <summary>
  /// Gives the named streams of a PDB file: names from the "/NAMES" table and embedded source files.
  /// </summary>
  public interface IPdbStreamBuilder
  {
    /// <summary>The name at an offset of the "/NAMES" table.</summary>
    string GetStreamName(int name);
    /// <summary>The stream of an embedded source file, or null.</summary>
    Stream GetSrcFileStream(string name);
  }
}
