/*
 * Extension methods that read a property from a Visual Studio project file through
 * IVsBuildPropertyStorage. They return the caller's default when the hierarchy lacks that
 * interface, when the call returns a non-zero result, or when the value can't be used. They also
 * return the default when an exception is thrown, which is logged first. The three constants are
 * property names to pass in.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel
{
  public static class MSBuildExtensions
  {
    public const string AddAdditionalExplicitAssemblyReferences = "AddAdditionalExplicitAssemblyReferences";
    public const string AdditionalExplicitAssemblyReferences = "AdditionalExplicitAssemblyReferences";
    public const string NoStdLib = "NoStdLib";

    public static bool GetBoolValue(this IVsHierarchy hierarchy, string propertyName, bool defaultValue)
    {
      try
      {
        var storage = hierarchy as IVsBuildPropertyStorage;
        if (storage == null)
        {
          return defaultValue;
        }

        string value;
        // PST_PROJECT_FILE reads the value stored in the project file itself.
        int result = storage.GetPropertyValue(propertyName, null, (uint) _PersistStorageType.PST_PROJECT_FILE,
          out value);
        if (result != 0)
        {
          return defaultValue;
        }

        bool parsed;
        // bool.TryParse accepts only "true" or "false" in any letter case, so "True" gives true,
        // while "yes" or "1" gives the default.
        if (bool.TryParse(value, out parsed))
          return parsed;
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }

      return defaultValue;
    }

    public static string GetStringValue(this IVsHierarchy hierarchy, string propertyName, string defaultValue)
    {
      try
      {
        var storage = hierarchy as IVsBuildPropertyStorage;
        if (storage == null)
        {
          return defaultValue;
        }

        string value;
        int result = storage.GetPropertyValue(propertyName, null, (uint) _PersistStorageType.PST_PROJECT_FILE,
          out value);
        if (result != 0)
        {
          return defaultValue;
        }

        // A null value and an empty value both give the default.
        return string.IsNullOrEmpty(value) ? defaultValue : value;
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }

      return defaultValue;
    }
  }
}
