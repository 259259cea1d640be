namespace JetBrains.Metadata.Utils.Pdb.PdbDefinition
{
  /// <summary>
  /// Receives the symbol records of a module stream; each call reads one record's body, which
  /// ends at <c>stop</c>.
  /// </summary>
  internal interface IPdbDefinitionVisitor
  {
    void Visit_S_OEM(IBinaryReader moduleStream, int stop);
    void Visit_S_BLOCK32(IBinaryReader moduleStream, int stop);
    void Visit_S_MANSLOT(IBinaryReader moduleStream, int stop);
    void Visit_S_MANCONSTANT(IBinaryReader moduleStream, int stop);
    void Visit_S_UNAMESPACE(IBinaryReader moduleStream, int stop);
    void Visit_S_MANPROC(IBinaryReader moduleStream, int stop);
    void Visit_S_THUNK(IBinaryReader moduleStream, int stop);
    void Visit_S_PROC32(IBinaryReader moduleStream, int stop);
  }
}
