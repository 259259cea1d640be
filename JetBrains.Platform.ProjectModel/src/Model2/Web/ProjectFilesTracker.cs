/*
 * Turns a project model change tree into per-file callbacks for deletion, creation, external
 * change and property change. ProcessChange builds a tracker with the given callbacks and walks
 * the change with it. Each item change that concerns a project file fires at most one kind of
 * callback; a move-out is the exception and reports a deletion followed by a creation. Any
 * callback may be null and is then skipped, and nothing fires while the solution is closing.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Web {
  public class ProjectFilesTracker : RecursiveProjectModelChangeDeltaVisitor {
    private readonly Action<IProjectFile, FileSystemPath> myDeletedDelegate;
    private readonly Action<IProjectFile> myCreatedDelegate;
    private readonly Action<IProjectFile> myExternalChangeDelegate;
    private readonly Action<IProjectFile> myPropertiesChangeDelegate;

    public ProjectFilesTracker([CanBeNull] Action<IProjectFile, FileSystemPath> deletedDelegate,
                               [CanBeNull] Action<IProjectFile> createdDelegate, [CanBeNull] Action<IProjectFile> externalChangeDelegate,
                               [CanBeNull] Action<IProjectFile> propertiesChangeDelegate) {
      myDeletedDelegate = deletedDelegate;
      myPropertiesChangeDelegate = propertiesChangeDelegate;
      myCreatedDelegate = createdDelegate;
      myExternalChangeDelegate = externalChangeDelegate;
    }

    static void Call(Action<IProjectFile> @delegate, IProjectFile projectFile) {
      if (@delegate != null) {
        @delegate(projectFile);
      }
    }

    static void Call(Action<IProjectFile, FileSystemPath> @delegate, IProjectFile projectFile, FileSystemPath oldPath) {
      if (@delegate != null) {
        @delegate(projectFile, oldPath);
      }
    }

    public override void VisitItemDelta(ProjectItemChange change) {
      // The base visit runs first, so whatever it visits for this change is handled before this
      // item's own callback.
      base.VisitItemDelta(change);

      var projectFile = change.ProjectItem as IProjectFile;
      if (projectFile != null && !change.IsClosingSolution) {
        // The order sets priority: removed, moved out, added, external change, properties. A
        // change that is both added and properties-changed fires only the created callback.
        if (change.IsRemoved) {
          Call(myDeletedDelegate, projectFile, change.OldLocation);
          return;
        }

        if (change.IsMovedOut) {
          // A move-out reports the old location as deleted, then reports a creation only if the
          // file object is still valid.
          Call(myDeletedDelegate, projectFile, change.OldLocation);
          if (projectFile.IsValid()) {
            Call(myCreatedDelegate, projectFile);
          }
          return;
        }

        if (change.IsAdded) {
          Call(myCreatedDelegate, projectFile);
          return;
        }

        if (change.IsExternallyChanged || change.IsContentsExternallyChanged) {
          Call(myExternalChangeDelegate, projectFile);
          return;
        }

        if (change.ContainsChangeType(ProjectModelChangeType.PROPERTIES)) {
          Call(myPropertiesChangeDelegate, projectFile);
          return;
        }
      }
    }

    public static void ProcessChange(ProjectModelChange projectModelChange, Action<IProjectFile, FileSystemPath> deleteDelegate,
                                     Action<IProjectFile> createDelegate, Action<IProjectFile> externalChangeDelegate,
                                     Action<IProjectFile> propertiesChangeDelegate) {
      // Returns early for a null change or a closing solution; VisitItemDelta also checks
      // IsClosingSolution on each item change.
      if (projectModelChange == null || projectModelChange.IsClosingSolution) {
        return;
      }

      projectModelChange.Accept(new ProjectFilesTracker(deleteDelegate, createDelegate, externalChangeDelegate, propertiesChangeDelegate));
    }
  }
}
