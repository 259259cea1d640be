namespace JetBrains.Metadata.Utils.PE.Directories
{
  /// <summary>Type field of a debug directory entry (PE/COFF specification).</summary>
  public enum DebugType : uint
  {
    Unknown = 0,
    Coff = 1,
    Codeview = 2,
    Fpo = 3,
    Misc = 4
  }

  /// <summary>Whether a resource directory entry is named by a string or by a number.</summary>
  public enum ResourceDirectoryEntryNameType
  {
    Id,
    String
  }

  /// <summary>Predefined resource types: the numeric ids of the top level of the resource tree.</summary>
  public enum ResourceType
  {
    Cursor = 1,
    Bitmap = 2,
    Icon = 3,
    Menu = 4,
    Dialog = 5,
    String = 6,
    FontDir = 7,
    Font = 8,
    Accelerator = 9,
    RCData = 10,
    MessageTable = 11,
    GroupCursor = 12,
    GroupIcon = 14,
    Version = 16,
    DlgInclude = 17,
    PlugPlay = 19,
    VxD = 20,
    AniCursor = 21,
    AniIcon = 22,
    Html = 23,
    Manifest = 24
  }
}
