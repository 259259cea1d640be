/*
 * Keeps MSBuild project files in step with edits made to the in-memory project model. The
 * component subscribes to the change manager when constructed and unsubscribes on disposal. For
 * each project model change of its solution, it first walks the change tree to gather the deltas
 * whose item is a project. Each such project that was neither added nor removed and has XML data
 * loaded is then walked again, and its item and reference changes become calls on an MSBuild
 * updater built over the project's XmlDocument.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.ProjectModel.MSBuild;

namespace JetBrains.ProjectModel.Impl
{
  [SolutionComponent(ProgramConfigurations.VS_ADDIN | ProgramConfigurations.STANDALONE | ProgramConfigurations.TEST)]
  internal class ProjectFileSynchronizer : IDisposable
  {
    private readonly ISolution mySolution;
    private readonly ChangeManager myChangeManager;

    public ProjectFileSynchronizer(ISolution solution, ChangeManager changeManager)
    {
      mySolution = solution;
      myChangeManager = changeManager;
      myChangeManager.Changed += OnChange;
    }

    void IDisposable.Dispose()
    {
      myChangeManager.Changed -= OnChange;
    }

    private static IProjectFileUpdater GetProjectFileUpdater(IProject project)
    {
      // The project's XML is read from its per-item data; a project without it yields no updater,
      // and OnChange then leaves that project alone.
      var xmlDocument = (XmlDocument) project.GetData(ProjectUtil.XmlElementKey);
      return xmlDocument == null ? null : new MSBuildProjectFileUpdater(xmlDocument);
    }

    private void OnChange(object sender, ChangeEventArgs changeEventArgs)
    {
      ProjectModelChange change = changeEventArgs.ChangeMap.GetChange<ProjectModelChange>(mySolution);
      // A change map with no entry for this solution is ignored, as are changes raised while the
      // solution opens or closes.
      if (change == null || change.IsOpeningSolution || change.IsClosingSolution) return;

      MyCollectingProjectDeltasVisitor visitor = new MyCollectingProjectDeltasVisitor();
      change.Accept(visitor);
      foreach (ProjectItemChange delta in visitor.GetProjectDeltas())
      {
        // Only projects whose contents changed are updated; a delta that adds or removes the whole
        // project is skipped.
        if (delta.IsRemoved || delta.IsAdded) continue;

        // The cast holds because the collecting visitor keeps only deltas whose item is an
        // IProject.
        IProject project = (IProject) delta.ProjectItem;

        IProjectFileUpdater projectFileUpdater = GetProjectFileUpdater(project);
        if (projectFileUpdater == null) continue;

        delta.Accept(new MyProjectFileUpdateVisitor(projectFileUpdater));
      }
    }

    #region Nested type: MyCollectingProjectDeltasVisitor

    private class MyCollectingProjectDeltasVisitor : RecursiveProjectModelChangeDeltaVisitor
    {
      private readonly List<ProjectItemChange> myProjectDeltas = new List<ProjectItemChange>();

      public override void VisitItemDelta(ProjectItemChange change)
      {
        base.VisitItemDelta(change);
        if (change.ProjectItem is IProject)
          myProjectDeltas.Add(change);
      }

      public IEnumerable<ProjectItemChange> GetProjectDeltas()
      {
        return myProjectDeltas;
      }
    }

    #endregion

    #region Nested type: MyProjectFileUpdateVisitor

    private class MyProjectFileUpdateVisitor : RecursiveProjectModelChangeDeltaVisitor
    {
      private readonly IProjectFileUpdater myProjectFileUpdater;

      public MyProjectFileUpdateVisitor(IProjectFileUpdater projectFileUpdater)
      {
        myProjectFileUpdater = projectFileUpdater;
      }

      /// <summary>
      /// Added, removed and moved-out are tested in that order and only the first match is
      /// reported, while a property change is reported on top of it; a moved-out delta with changed
      /// properties yields OnItemMoved and then OnPropertyChanged.
      /// </summary>
      public override void VisitItemDelta(ProjectItemChange change)
      {
        base.VisitItemDelta(change);

        if (change.IsAdded)
        {
          myProjectFileUpdater.OnItemAdded(change);
        }
        else if (change.IsRemoved)
        {
          myProjectFileUpdater.OnItemRemoved(change);
        }
        else if (change.IsMovedOut)
        {
          myProjectFileUpdater.OnItemMoved(change);
        }

        if (change.IsPropertiesChanged)
        {
          myProjectFileUpdater.OnPropertyChanged(change);
        }
      }

      /// <summary>
      /// Only additions and removals of references reach the updater; any other reference delta
      /// goes to the base visitor alone.
      /// </summary>
      public override void VisitProjectReferenceDelta(ProjectReferenceChange projectReferenceChange)
      {
        base.VisitProjectReferenceDelta(projectReferenceChange);

        if (projectReferenceChange.IsAdded)
        {
          myProjectFileUpdater.OnReferenceAdded(projectReferenceChange);
        }
        else if (projectReferenceChange.IsRemoved)
        {
          myProjectFileUpdater.OnReferenceRemoved(projectReferenceChange);
        }
      }
    }

    #endregion
  }
}
