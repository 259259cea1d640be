using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.CommandLine.Common
{
  /// <summary>
  /// Writes the tools' diagnostic dumps: the project model of a solution, the platforms the project model knows. A dump
  /// goes to the given file, or, when none is given, to a new temporary file whose path is given back. A dump that fails
  /// is logged and gives false.
  /// </summary>
  public static class DumpUtils
  {
    public static bool DumpProjectModelToFile([NotNull] ISolution solution, [CanBeNull] ref FileSystemPath file)
    {
      return DumpToFile("ProjectModel", solution.Dump, ref file);
    }

    public static bool DumpPlatformsToFile([NotNull] IComponentContainer container, [CanBeNull] ref FileSystemPath file)
    {
      var platformManager = container.GetComponent<PlatformManager>();
      return DumpToFile("Platforms", writer => platformManager.Dump(writer), ref file);
    }

    private static bool DumpToFile(string what, Action<TextWriter> dump, ref FileSystemPath file)
    {
      try
      {
        var target = file ?? new FileSystemPath(Path.Combine(Path.GetTempPath(), what + "." + Guid.NewGuid().ToString("N") + ".txt"));
        target.WriteTextStream(writer => dump(writer));
        file = target;
        return true;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return false;
      }
    }
  }
}
