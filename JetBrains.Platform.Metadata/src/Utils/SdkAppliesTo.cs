using System;

namespace JetBrains.Metadata.Utils
{
  /// <summary>
  /// The project kinds an SDK's file list says it applies to (the AppliesTo attribute of an SDK
  /// manifest, names joined by '+').
  /// </summary>
  [Flags]
  public enum SdkAppliesTo
  {
    Undefined = 0,
    WindowsAppContainer = 1 << 0,
    VisualC = 1 << 1,
    VB = 1 << 2,
    CSharp = 1 << 3,
    WindowsXAML = 1 << 4,
    JavaScript = 1 << 5,
    Managed = 1 << 6,
    Native = 1 << 7
  }
}
