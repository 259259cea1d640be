namespace JetBrains.Metadata.Utils.Pdb.DebugSubsection
{
  /// <summary>
  /// Receives the C13 debug subsections of a module stream that it knows: the file checksums and
  /// the line records.
  /// </summary>
  internal interface IPdbDebugSubsectionVisitor
  {
    void Visit_FILECHKSMS(IBinaryReader moduleStream, int start, int stop);
    void Visit_LINES(IBinaryReader moduleStream, int start, int stop);
  }
}
