/*
 * Adapts the base editor-writability sync for the Visual Studio add-in configuration. It skips
 * every project file that has no Visual Studio hierarchy node.
 */
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.IDE;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Created per solution only when running in the VS_ADDIN program configuration.
  /// </summary>
  [SolutionComponent(ProgramConfigurations.VS_ADDIN)]
  public class VsEnsureWritableToEditorSync : EnsureWritableToEditorSync
  {
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;

    public VsEnsureWritableToEditorSync(Lifetime lifetime, IEnsureWritableHandler handler,
                                        DocumentSettings documentSettings, JetBrains.IDE.EditorManager editorManager,
                                        ProjectModelSynchronizer projectModelSynchronizer,
                                        IShellLocks locks, ISolution solution)
      : base(lifetime, handler, documentSettings, editorManager, locks, solution)
    {
      myProjectModelSynchronizer = projectModelSynchronizer;
    }

    /// <summary>
    /// Returns true when the synchronizer finds no hierarchy node for the file. The false argument
    /// is passed through unchanged.
    /// </summary>
    protected override bool ShouldSkip(IProjectFile file)
    {
      VsHierarchyItem vsHierarchyItem = myProjectModelSynchronizer.TryGetHierarchyItemByProjectItem(file, false);

      return vsHierarchyItem == null;
    }
  }
}
