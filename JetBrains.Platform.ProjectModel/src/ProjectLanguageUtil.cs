/*
 * Maps a project language display name to ProjectLanguage: only the exact, case-sensitive texts
 * "Visual C#" and "Visual Basic" are recognised, and null, empty or any other text gives UNKNOWN.
 */
using System;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Properties;

namespace JetBrains.ProjectModel
{
  public static class ProjectLanguageUtil
  {
    public static ProjectLanguage GetLanguageType([CanBeNull] string s)
    {
      if (String.IsNullOrEmpty(s))
        return ProjectLanguage.UNKNOWN;

      switch (s)
      {        
        case "Visual C#":
          return ProjectLanguage.CSHARP;
        case "Visual Basic":
          return ProjectLanguage.VBASIC;
      }

      return ProjectLanguage.UNKNOWN;
    }
  }
}
