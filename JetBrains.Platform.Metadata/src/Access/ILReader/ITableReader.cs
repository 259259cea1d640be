namespace JetBrains.Metadata.Access.ILReader
{
  /// <summary>
  /// Reads the columns of one table row in order; heap indexes and tokens take the widths the
  /// table header gives.
  /// </summary>
  internal interface ITableReader
  {
    ushort ReadUInt16();
    uint ReadUInt32();
    int ReadString();
    int ReadGuid();
    int ReadBlob();
    uint ReadToken(MetadataTokenType type);
  }
}
