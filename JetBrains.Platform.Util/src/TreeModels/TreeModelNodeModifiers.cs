using System;

namespace JetBrains.TreeModels
{
  [Flags]
  public enum TreeModelNodeModifiers
  {
    None = 0,
    /// <summary>
    /// The node repeats data found on its path to the root.
    /// </summary>
    Recursive = 1,
  }
}
