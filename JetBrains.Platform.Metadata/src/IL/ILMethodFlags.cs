using System;

namespace JetBrains.Metadata.IL
{
  /// <summary>Flags of a method body header (ECMA-335 II.25.4).</summary>
  [Flags]
  public enum ILMethodFlags
  {
    TinyCode = 0x02,
    FatCode = 0x03
  }
}
