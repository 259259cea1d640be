/*
 * Maps PE header data to a platform: AMD64 gives X64; otherwise, an image lacking IL_ONLY or
 * having REQUIRED_32BIT gives X86, and any other image gives MSIL.
 */
using JetBrains.Metadata.Utils.PE;

namespace JetBrains.Metadata.Access
{
  public static class TargetPlatformUtil
  {
    public static TargetPlatform GetTargetPlatform(CLIFlags cliFlags, MachineId machineId)
    {
      if (machineId == MachineId.AMD64)
      {
        return TargetPlatform.X64;
      }
      if ((cliFlags & CLIFlags.IL_ONLY) == 0)
      {
        return TargetPlatform.X86;
      }
      if ((cliFlags & CLIFlags.REQUIRED_32BIT) != 0)
      {
        return TargetPlatform.X86;
      }
      return TargetPlatform.MSIL;
    }
  }
}
