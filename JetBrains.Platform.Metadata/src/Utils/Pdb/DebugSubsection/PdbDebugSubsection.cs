namespace JetBrains.Metadata.Utils.Pdb.DebugSubsection
{
  /// <summary>
  /// Kinds of the C13 debug subsections of a module stream (DEBUG_S_SUBSECTION_TYPE of the PDB
  /// format's cvinfo.h); the reader knows two of them.
  /// </summary>
  public enum PdbDebugSubsection : uint
  {
    LINES = 0xf2,
    FILECHKSMS = 0xf4
  }
}
