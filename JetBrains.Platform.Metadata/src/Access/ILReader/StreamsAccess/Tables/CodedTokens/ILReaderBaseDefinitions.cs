namespace JetBrains.Metadata.Access.ILReader.StreamsAccess.Tables.CodedTokens
{
  public static class ILReaderBaseDefinitions
  {
    /// <summary>
    /// Index of a table in the per-table arrays of the table stream: its table number (ECMA-335
    /// II.22).
    /// </summary>
    public static int GetMetadataTableIndex(MetadataTableId tableId)
    {
      return (int) tableId;
    }
  }
}
