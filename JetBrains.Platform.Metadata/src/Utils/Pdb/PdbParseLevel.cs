using System;

namespace JetBrains.Metadata.Utils.Pdb
{
  /// <summary>How much of a PDB file to read: the functions, or the functions with their line records.</summary>
  [Flags]
  public enum PdbParseLevel
  {
    None = 0,
    LoadFunc = 1,
    LoadFuncAndStatement = LoadFunc | 2
  }
}
