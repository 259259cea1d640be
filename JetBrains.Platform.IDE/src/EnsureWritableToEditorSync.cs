/*
 * Opens project files in the editor, without activating them, around write-access events from the
 * ensure-writable handler, when GetOpenDocumentAfterModification returns true for the solution's
 * data context. The constructor subscribes to BeforeMadeWritable and ModificationFinished for the
 * lifetime and unsubscribes when it ends. Both handlers check the setting and pass their file list
 * to OpenFiles; only the first also passes files to skip.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.Util;

namespace JetBrains.IDE
{
  [SolutionComponent(ProgramConfigurations.VS_ADDIN)]
  public class EnsureWritableToEditorSync
  {
    readonly DocumentSettings myDocumentSettings;
    readonly EditorManager myEditorManager;
    readonly ISolution mySolution;
    readonly IShellLocks myLocks;

    public EnsureWritableToEditorSync(Lifetime lifetime, IEnsureWritableHandler handler, DocumentSettings documentSettings, EditorManager editorManager, IShellLocks locks, ISolution solution)
    {
      myDocumentSettings = documentSettings;
      myEditorManager = editorManager;
      myLocks = locks;
      mySolution = solution;
      lifetime.AddBracket(() => handler.BeforeMadeWritable += BeforeMadeWritable_Fired, () => handler.BeforeMadeWritable -= BeforeMadeWritable_Fired);
      lifetime.AddBracket(() => handler.ModificationFinished += ModificationFinished_Fired, () => handler.ModificationFinished -= ModificationFinished_Fired);
    }

    void BeforeMadeWritable_Fired(object sender, [NotNull] BeforeMadeWritableEventArgs args)
    {
      if (!myDocumentSettings.GetOpenDocumentAfterModification(mySolution.ToDataContext()))
        return;

      var filesToMakeWritable = args.FilesToMakeWritable;

      // SkipOpen is copied into a HashSet so each Contains check in OpenFiles is a hash lookup
      // rather than a scan.
      OpenFiles(filesToMakeWritable, new HashSet<IProjectFile>(args.SkipOpen));
    }

    void ModificationFinished_Fired(object sender, [NotNull] ModificationFinishedEventArgs args)
    {
      if (!myDocumentSettings.GetOpenDocumentAfterModification(mySolution.ToDataContext()))
        return;
      var filesToMakeWritable = args.FilesToMakeWritable;
      OpenFiles(filesToMakeWritable, EmptyList<IProjectFile>.InstanceList);
    }

    void OpenFiles(ICollection<IProjectFile> filesToMakeWritable, ICollection<IProjectFile> filesToSkip)
    {
      foreach (var projectFile in filesToMakeWritable)
      {
        if (filesToSkip.Contains(projectFile))
          continue;

        var project = projectFile.GetProject();

        // Files with no project, and the project's own file, are not opened.
        if ((project == null) || (projectFile == project.ProjectFile))
          continue;
        if (ShouldSkip(projectFile))
          continue;

        // A file already open in a text control is left as it is.
        if (myEditorManager.IsOpenedInTextControl(projectFile))
          continue;

        // Passing false for activate opens the file without bringing it forward.
        myEditorManager.OpenProjectFile(projectFile, false, TabOptions.Default);
      }
    }

    /// <summary>
    /// Subclasses can override this to exclude more files; the base class excludes none.
    /// </summary>
    protected virtual bool ShouldSkip([NotNull] IProjectFile file)
    {
      return false;
    }
  }
}
