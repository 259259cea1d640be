/*
 * Finds a tool executable in the Bin folder of the newest installed SDK kit that contains it.
 */
using System;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Util;
using JetBrains.Annotations;
using Microsoft.Win32;

namespace JetBrains.ProjectModel.Impl.Sdk
{
  public static class SdkManagerEx
  {
    [CanBeNull]
    public static FileSystemPath GetToolPath(this ISdkManager sdkManager, string exeName)
    {
      // Kits are tried from the highest version down, so with kits 8.1 and 10 both holding the
      // tool, the path under kit 10 wins; the result is null when no kit has it.
      return sdkManager.Kits.OrderByDescending(kit => kit.Version).Select(sdk => (sdk.Root.Combine("Bin").Combine(exeName))).FirstOrDefault(toolPath => toolPath.ExistsFile);
    }
  }
}
