using System;

namespace JetBrains.BuildServer.CommonLoggers.Messages
{
  /// <summary>
  /// Nested blocks of the build log; a block is closed with the name it was opened with.
  /// </summary>
  public interface IBlockMessage
  {
    void OpenBlock(DateTime time, string name, MessageBlockType type);
    void OpenBlock(DateTime time, string name, string description, MessageBlockType type);
    void CloseBlock(DateTime time, string name, MessageBlockType type);
  }
}
