namespace JetBrains.Application.Settings
{
  public unsafe partial struct GuidIndex
  {
    /// <summary>
    /// The Guid whose Guid.ToByteArray bytes this index holds (the inverse of GuidIndex(Guid)).
    /// </summary>
    public System.Guid ToGuid()
    {
      var bytes = new byte[BytesInGuid];
      fixed (byte* data = myData)
      {
        for (int i = 0; i < BytesInGuid; i++)
          bytes[i] = data[i];
      }
      return new System.Guid(bytes);
    }
  }
}
