using System;

namespace JetBrains.Metadata.Utils
{
  /// <summary>Flags of the Assembly and AssemblyRef tables (ECMA-335 II.23.1.2).</summary>
  [Flags]
  public enum AssemblyNameInfoFlags
  {
    None = 0x0000,
    PublicKey = 0x0001,
    /// <summary>Processor architecture, bits 4 to 6.</summary>
    ProcessorArchitectureMask = 0x0070,
    Retargetable = 0x0100
  }
}
