/*
 * Groups added file or folder monikers by owning project, taken from parallel arrays where each
 * project's run of files begins at its rgFirstIndices entry; names compare case-insensitively.
 */
using System;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.ProjectModel
{
  public class AddedFilesOrFoldersUtil
  {
    /// <summary>
    ///   Creates the "mapping" from a project to the series of the files / folders added to that project.
    /// </summary>
    public static OneToSetMap<IVsProject, string> CreateByAddedFilesOrDirectories(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments)
    {
      var addedFilesOrDirectories = new OneToSetMap<IVsProject, string>(0, null, StringComparer.OrdinalIgnoreCase);

      IVsProject vsProject = null;
      int nextIndex = -1;

      for (int i = 0; i < cFiles; i++)
      {
        // The first file always goes to the first project; e.g. rgFirstIndices {0,2} with three
        // files puts files 0 and 1 under project 0 and file 2 under project 1.
        if (nextIndex == -1 || (nextIndex + 1 < cProjects && rgFirstIndices[nextIndex + 1] == i))
        {
          nextIndex++;
          vsProject = rgpProjects[nextIndex];
        }

        var mkDocument = rgpszMkDocuments[i];
        if (vsProject == null || mkDocument == null)
          continue;

        addedFilesOrDirectories.Add(vsProject, mkDocument);
      }

      return addedFilesOrDirectories;
    }
  }
}
