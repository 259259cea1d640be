using System;

namespace JetBrains.Util
{
  /// <summary>
  /// Options for listing the children of a folder.
  /// </summary>
  [Flags]
  public enum PathSearchFlags
  {
    None = 0,
    RecurseIntoSubdirectories = 1,
    ExcludeFiles = 2,
    ExcludeDirectories = 4,
    ExcludeHidden = 8
  }
}
