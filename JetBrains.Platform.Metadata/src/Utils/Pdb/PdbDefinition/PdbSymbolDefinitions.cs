namespace JetBrains.Metadata.Utils.Pdb.PdbDefinition
{
  /// <summary>
  /// Kinds of CodeView symbol records in a module's symbol stream (the SYM_ENUM_e values of the
  /// PDB format's cvinfo.h).
  /// </summary>
  public enum PdbSymbolDefinitions : ushort
  {
    S_END = 0x0006,
    S_LPROC_V1 = 0x0204,
    S_GPROC_V1 = 0x0205,
    S_THUNK_V1 = 0x0206,
    S_BLOCK_V1 = 0x0207,
    S_OEM = 0x0404,
    S_LPROC32_ST = 0x100a,
    S_GPROC32_ST = 0x100b,
    S_THUNK32 = 0x1102,
    S_BLOCK32 = 0x1103,
    S_LPROC32 = 0x110f,
    S_GPROC32 = 0x1110,
    S_MANSLOT = 0x1120,
    S_UNAMESPACE = 0x1124,
    S_GMANPROC = 0x112a,
    S_LMANPROC = 0x112b,
    S_MANCONSTANT = 0x112d
  }
}
