using System;
using System.IO;
using System.Reflection;

namespace JetBrains.SyneLio.Utils
{
  public static class AssemblyHelper
  {
    /// <summary>
    /// The file an assembly was loaded from, taken from its code base so that shadow copies still
    /// name the original folder.
    /// </summary>
    public static string GetAssemblyPath(Assembly assembly)
    {
      return new Uri(assembly.CodeBase).LocalPath;
    }

    public static string GetAssemblyDirectory(Assembly assembly)
    {
      return Path.GetDirectoryName(GetAssemblyPath(assembly));
    }

    public static string GetAssemblyDirectory(Type type)
    {
      return GetAssemblyDirectory(type.Assembly);
    }
  }
}
