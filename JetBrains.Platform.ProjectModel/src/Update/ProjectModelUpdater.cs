/*
 * Applies descriptor trees to the live solution model. It finds each described project by kind, or
 * by location, guid and name, then updates it or recreates it. It then recursively matches child
 * descriptors against existing sub-items, reusing, moving or creating files, folders and nested
 * projects, and optionally removes leftovers. Project references are reconciled separately by
 * turning both sides into comparable tokens. Each public entry point opens a LateWriteLockCookie
 * and passes it down, and every mutating step first calls AcquireWriteLockIfNecessary on it.
 * UpdateFlags decide which phases run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Impl.Build;
using JetBrains.ProjectModel.References;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.ProjectModel.impl.SpecialFiles;
using JetBrains.ProjectModel.Caches;

namespace JetBrains.ProjectModel.Update {
  /// <summary>
  /// Registered per solution; its only fields are readonly dependencies set in the constructor.
  /// </summary>
  [SolutionInstanceComponent]
  public class ProjectModelUpdater {
    private readonly Lifetime myLifetime;
    private readonly SolutionElement mySolution;
    private readonly IShellLocks myLocks;
    private readonly ProjectReferenceFactory myReferenceFactory;
    private readonly IProjectModelBatchChangeManager myBatchChangeManager;
    private readonly SpecialFilesManager mySpecialFilesManager;
    private readonly ProjectFileDataCache myProjectFileDataCache;

    public ProjectModelUpdater(Lifetime lifetime, SolutionElement solution, IShellLocks locks,
      ProjectReferenceFactory referenceFactory,
      IProjectModelBatchChangeManager batchChangeManager,
      SpecialFilesManager specialFilesManager,
      ProjectFileDataCache projectFileDataCache) {
      myLifetime = lifetime;
      mySolution = solution;
      myLocks = locks;
      myReferenceFactory = referenceFactory;
      myBatchChangeManager = batchChangeManager;
      mySpecialFilesManager = specialFilesManager;
      myProjectFileDataCache = projectFileDataCache;
    }

    /// <summary>
    /// One cookie is shared across all descriptors, so the whole batch runs under a single lock
    /// scope and notification setting rather than one per project.
    /// </summary>
    public virtual void UpdateOrCreateProjects(IEnumerable<IProjectDescriptor> projectDescriptors, UpdateFlags flags) {
      using (var lateWriteLockCookie = new LateWriteLockCookie(myLocks, myBatchChangeManager, flags.NotifyChangeManager())) {
        foreach (var projectDescriptor in projectDescriptors) {
          UpdateOrCreateProject(lateWriteLockCookie, projectDescriptor, flags);
        }
      }
    }

    public virtual IProject UpdateOrCreateProject([NotNull] IProjectDescriptor projectDescriptor, UpdateFlags flags) {
      if (projectDescriptor == null) throw new ArgumentNullException("projectDescriptor");

      using (var lateWriteLockCookie = new LateWriteLockCookie(myLocks, myBatchChangeManager, flags.NotifyChangeManager())) {
        return UpdateOrCreateProject(lateWriteLockCookie, projectDescriptor, flags);
      }
    }

    /// <summary>
    /// Tries to find an existing match first. If UpdateProject reports that the new properties
    /// can't be applied, the old project is removed and a new one is created from the descriptor.
    /// Content is built only when CreateMissingItems is set.
    /// </summary>
    protected virtual IProject UpdateOrCreateProject(LateWriteLockCookie lateWriteLockCookie, [NotNull] IProjectDescriptor descriptor, UpdateFlags flags) {
      IProject project = FindProject(descriptor);
      if (project != null) {
        var canUpdate = UpdateProject(lateWriteLockCookie, project, descriptor, flags);
        // A false result means UpdateFrom rejected the new properties, so the project is replaced
        // instead of being kept with its old properties.
        if (!canUpdate) {
          ((ProjectImpl) project).DoRemove();
          project = null;
        }
      }

      if (project == null) {
        project = CreateProject(lateWriteLockCookie, descriptor);
      }

      // Create project content
      if (flags.CreateMissingItems()) {
        // UpdateFolderContent also performs leftover removal for the synchronize flags, but here
        // it runs only under CreateMissingItems, so that removal depends on this flag as well.
        UpdateFolderContent(lateWriteLockCookie, project, descriptor, flags);
      }

      return project;
    }

    [CanBeNull]
    public virtual IProjectToModuleReference FindProjectReference(IProject project, IProjectReferenceDescriptor referenceDescriptor) {
      // The descriptor and each existing reference are both turned into tokens and compared with
      // Equals. A descriptor with no token kind gives null at once, and the first matching
      // reference wins.
      var token = myReferenceFactory.DescriptorToToken(referenceDescriptor);
      if (token == null) return null;

      return project.GetModuleReferences().FirstOrDefault(reference => {
        var referenceToken = myReferenceFactory.ReferenceToToken(reference);
        return token.Equals(referenceToken);
      });
    }

    /// <summary>
    /// Reconciles a project's references with the given list. Matched references get their
    /// properties updated, missing ones are created, and existing ones that no descriptor names are
    /// removed. Nested SDK assemblies are excluded from removal.
    /// </summary>
    public virtual void UpdateProjectReferences(IProject project, ICollection<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> referenceDescriptors, bool notifyChangeManager) {
      using (var lateWriteLockCookie = new LateWriteLockCookie(myLocks, myBatchChangeManager, notifyChangeManager)) {
        // Token map of the current references. For duplicate tokens only the first reference is
        // stored, so a later duplicate can't be matched and, unless it is SDK-nested, it is
        // removed at the end.
        var references = new Dictionary<IProjectReferenceToken, IProjectToModuleReference>();
        // Removal candidates; each reference is taken out of this set when a descriptor matches
        // it.
        var closureSet = new JetHashSet<IProjectToModuleReference>();
        foreach (var reference in project.GetModuleReferences()) {
          var referenceKey = myReferenceFactory.ReferenceToToken(reference);
          // References that have no token kind are skipped entirely, so they are neither matched
          // nor removed.
          if (referenceKey != null) {
            if (!IsSdkNestedAssembly(reference))
              closureSet.Add(reference);
            if (!references.ContainsKey(referenceKey))
              references.Add(referenceKey, reference);
          }
        }

        ProjectImpl projectImpl = project as ProjectImpl;

        foreach (var pair in referenceDescriptors) {
          var referenceDescriptor = pair.First;
          var referenceProperties = pair.Second;

          var referenceKey = myReferenceFactory.DescriptorToToken(referenceDescriptor);
          if (referenceKey != null) {
            IProjectToModuleReference existingReference;
            if (references.TryGetValue(referenceKey, out existingReference)) {
              var modified = UpdateReferenceProperties(lateWriteLockCookie, existingReference, referenceProperties);
              if (modified) {
                // A change is raised only when at least one property actually differed.
                var moduleChange = new ProjectReferenceChange(existingReference, ProjectModelChangeType.PROPERTIES);
                mySolution.BatchChangeManager.OnChange(moduleChange);
              }
              closureSet.Remove(existingReference);
            }
            else {
              lateWriteLockCookie.AcquireWriteLockIfNecessary();
              // The token builds the reference itself, and a null result is skipped. The new
              // reference is added to the map, so a duplicate descriptor later in the list updates
              // it instead of creating a second copy.
              var newReference = referenceKey.CreateProjectReference(project);
              if (newReference != null) {
                UpdateReferenceProperties(lateWriteLockCookie, newReference, referenceProperties);
                projectImpl.DoAddReference(newReference);
                references.Add(referenceKey, newReference);
              }
            }
          }
        }

        // Anything still in the set was named by no descriptor.
        if (closureSet.Any()) {
          lateWriteLockCookie.AcquireWriteLockIfNecessary();
          foreach (var unused in closureSet) {
            projectImpl.DoRemoveReference(unused);
          }
        }
      }
    }

    /// <summary>
    /// Compares CopyLocal, EmbedInteropTypes and AliasList one at a time and writes only the values
    /// that differ, requesting the lock before each write. Returns whether anything was written.
    /// </summary>
    private bool UpdateReferenceProperties(LateWriteLockCookie lateWriteLockCookie, IProjectToModuleReference reference, IProjectReferenceProperties properties) {
      var modified = false;
      if (reference.CopyLocal != properties.CopyLocal) {
        modified = true;
        lateWriteLockCookie.AcquireWriteLockIfNecessary();
        reference.CopyLocal = properties.CopyLocal;
      }
      if (reference.EmbedInteropTypes != properties.EmbedInteropTypes) {
        modified = true;
        lateWriteLockCookie.AcquireWriteLockIfNecessary();
        reference.EmbedInteropTypes = properties.EmbedInteropTypes;
      }
      if (reference.AliasList != properties.AliasList) {
        modified = true;
        lateWriteLockCookie.AcquireWriteLockIfNecessary();
        reference.AliasList = properties.AliasList;
      }

      return modified;
    }


    /// <summary>
    /// Moves the project to the described parent and location when they differ, then merges
    /// properties if UpdateProjectProperties is set. Returns false only when UpdateFrom rejects the
    /// properties, and by that point any move has already been applied.
    /// </summary>
    protected virtual bool UpdateProject(LateWriteLockCookie lateWriteLockCookie, IProject project, IProjectDescriptor descriptor, UpdateFlags flags) {
      var currentParentProject = project.ParentFolder;
      // A null pointer resolves to a null parent, meaning top level, which is then compared by
      // reference with the current parent folder.
      var newParentProject = descriptor.ParentProjectPointer.IfNotNull(pointer => pointer.ResolveProject());
      if (!ReferenceEquals(currentParentProject, newParentProject)) {
        lateWriteLockCookie.AcquireWriteLockIfNecessary();
        ((ProjectImpl) project).DoMove(newParentProject);
      }
      var currentLocation = project.Location;
      // An empty descriptor location is read as the solution directory, the same way FindProject
      // matched the project, so a name-only descriptor does not cause a move.
      var newLocation = FixEmptyLocation(descriptor.Location);
      if (currentLocation != newLocation) {
        lateWriteLockCookie.AcquireWriteLockIfNecessary();
        ((ProjectImpl) project).MoveToNewLocation(newLocation);
      }

      if (flags.UpdateProjectProperties()) {
        var currentProjectProperties = project.ProjectProperties;
        var newProjectProperties = descriptor.ProjectProperties;
        // The lock is requested whenever properties are merged, even if nothing ends up changing.
        lateWriteLockCookie.AcquireWriteLockIfNecessary();
        if (!currentProjectProperties.UpdateFrom(newProjectProperties)) {
          return false;
        }
        // The active configuration object is taken from the descriptor and pointed back at this
        // project. A PROPERTIES change is raised only if the cookie was opened with notification
        // on.
        if (newProjectProperties.ActiveConfiguration != null) {
          currentProjectProperties.ActiveConfiguration = newProjectProperties.ActiveConfiguration;
          ((ProjectConfigurationBase) currentProjectProperties.ActiveConfiguration).Project = project;
          if (lateWriteLockCookie.NotifyChangeManager) {
            myBatchChangeManager.OnChange(new ProjectItemChange(EmptyList<ProjectModelChange>.InstanceList,
              project, project.ParentFolder,
              ProjectModelChangeType.PROPERTIES,
              project.Location, project.GetPersistentID()));
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Resolves the parent pointer and builds the project using the descriptor's location as given;
    /// an empty location is not replaced here. The project is then attached to the parent folder or
    /// the solution root, and opened when the solution is valid and has a project manager.
    /// </summary>
    protected virtual IProject CreateProject(LateWriteLockCookie lateWriteLockCookie, IProjectDescriptor descriptor) {
      var parentProject = (ProjectFolderImpl) descriptor.ParentProjectPointer.IfNotNull(pointer => pointer.ResolveProject());
      lateWriteLockCookie.AcquireWriteLockIfNecessary();
      var project = ProjectImpl.CreateProjectImpl(mySolution, descriptor.ProjectProperties, myLocks, descriptor.Guid, parentProject, descriptor.Location, descriptor.ProjectFilePath, descriptor.Name);
      if (parentProject == null)
        mySolution.AddTopLevelProject(project);
      else
        parentProject.AddSubItem(project);

      if (mySolution.IsValid() && mySolution.ProjectManager != null)
        mySolution.ProjectManager.OpenProject(project, null);

      return project;
    }


    /// <summary>
    /// Takes out the first item of type T stored at the path, so a file and a folder sharing a path
    /// are matched separately. A second lookup at the same path finds the next item of that type,
    /// and the method returns null when none is left.
    /// </summary>
    private static T FindAndRemoveItem<T>(OneToListMap<FileSystemPath, IProjectItem> items, FileSystemPath path) where T : class, IProjectItem {
      var oldItems = items[path];
      var item = oldItems.FirstOrDefault(candidate => candidate is T);
      if (item != null) {
        items.RemoveValue(path, item);
      }
      return (T) item;
    }

    /// <summary>
    /// True when the reference equals one of the nested assembly references of any SDK reference in
    /// the same project.
    /// </summary>
    private static bool IsSdkNestedAssembly(IProjectToModuleReference reference) {
      IProject project = reference.GetProject();
      return project != null &&
        project.GetModuleReferences().OfType<IProjectToSdkReference>().SelectMany(sdkReference => sdkReference.NestedAssemblyReferences).Any(assemblyReference => Equals(assemblyReference, reference));
    }

    /// <summary>
    /// Matches each child descriptor against the folder's current sub-items, indexed by location,
    /// and removes matched items from the index. Whatever remains at the end had no descriptor, and
    /// it is deleted if a synchronize flag asks for it. The method recurses into folders and nested
    /// projects.
    /// </summary>
    protected virtual void UpdateFolderContent(LateWriteLockCookie lateWriteLockCookie, IProjectFolder folder, IProjectFolderDescriptor descriptor, UpdateFlags flags) {
      // One location can hold several items, so the map is one-to-many.
      var folderItems = new OneToListMap<FileSystemPath, IProjectItem>();
      foreach (var item in folder.GetSubItems()) {
        folderItems.Add(item.Location, item);
      }

      foreach (var item in descriptor.Items) {
        // Update sub-item
        var childProjectDescriptor = item as IProjectDescriptor;
        if (childProjectDescriptor != null) {
          // Nested projects are looked up across the whole solution, so a project described here
          // is moved in from wherever it currently is.
          var childProject = FindProject(childProjectDescriptor);
          if (childProject == null) {
            childProject = CreateProject(lateWriteLockCookie, childProjectDescriptor);
          }
          else {
            // Relocate nested project
            folderItems.RemoveValue(childProject.Location, childProject);

            // The project is moved only when its parent differs. Taking it out of the index above
            // keeps it out of the leftovers in either case.
            if (!ReferenceEquals(childProject.ParentFolder, folder)) {
              lateWriteLockCookie.AcquireWriteLockIfNecessary();
              ((ProjectImpl) childProject).DoMove(folder);
            }
          }
          UpdateFolderContent(lateWriteLockCookie, childProject, childProjectDescriptor, flags);
        }
        else {
          var childFolderDescriptor = item as IProjectFolderDescriptor;
          if (childFolderDescriptor != null) {
            // Folders are matched by location only, so a described folder with a different name at
            // the same path reuses the existing folder.
            var childFolder = FindAndRemoveItem<IProjectFolder>(folderItems, childFolderDescriptor.Location);
            if (childFolder == null) {
              childFolder = CreateFolder(lateWriteLockCookie, folder, childFolderDescriptor);
            }
            UpdateFolderContent(lateWriteLockCookie, childFolder, childFolderDescriptor, flags);
          }
          else {
            var fileDescritor = item as IProjectFileDescriptor;
            if (fileDescritor != null) {
              var projectFile = FindAndRemoveItem<IProjectFile>(folderItems, fileDescritor.Location);
              if (projectFile == null) {
                var projectDescriptor = descriptor as IProjectDescriptor;
                // The project's own file is recognized by its path and is created through the
                // project rather than as an ordinary folder item.
                if (projectDescriptor != null && projectDescriptor.ProjectFilePath == fileDescritor.Location) {
                  projectFile = CreateProjectFileForProject(lateWriteLockCookie, (IProject) folder, fileDescritor);
                }
                else {
                  // Before a new file is created, a special file or a MiscFilesProject file at
                  // that path is moved here, but only when CreateMissingItems is set.
                  if (flags.CreateMissingItems()) {
                    // Look for special file
                    var specialFile = mySpecialFilesManager.FindSpecialFile(fileDescritor.Location);
                    if (specialFile != null) {
                      mySpecialFilesManager.MoveSpecialFile(specialFile, folder);
                      projectFile = specialFile;
                    }
                    else {
                      // Look file in miscProject
                      IProject miscFilesProject = mySolution.MiscFilesProject;
                      // This search is skipped when the folder being updated is MiscFilesProject
                      // itself.
                      if (!ReferenceEquals(folder, miscFilesProject)) {
                        var miscFile = miscFilesProject.FindProjectItemByLocation(fileDescritor.Location) as IProjectFile;
                        if (miscFile != null) {
                          ((ProjectItemBase) miscFile).DoMove(folder);
                          projectFile = miscFile;
                        }
                      }
                    }
                  }

                  if (projectFile == null) {
                    projectFile = CreateProjectFile(lateWriteLockCookie, folder, fileDescritor);
                  }
                }

                // Newly placed files get their properties without notifications, while existing
                // files notify according to the cookie.
                UpdateProjectFileProperties(projectFile, fileDescritor, false);
              }
              else {
                UpdateProjectFileProperties(projectFile, fileDescritor, lateWriteLockCookie.NotifyChangeManager);
              }
            }
          }
        }
      }

      // Leftovers are removed under the lock: nested projects only with SynchronizeNestedProjects,
      // and every other item only with SynchronizeFilesAndFolders.
      if (folderItems.Any() && (flags.SynchronizeFilesAndFolders() || flags.SynchronizeNestedProjects())) {
        lateWriteLockCookie.AcquireWriteLockIfNecessary();
        foreach (var item in folderItems.Values) {
          if (item is IProject) {
            if (flags.SynchronizeNestedProjects()) {
              // Remove nested project
              ((ProjectItemBase) item).DoRemove();
            }
          }
          else if (flags.SynchronizeFilesAndFolders()) {
            // Remove nested item
            ((ProjectItemBase) item).DoRemove();
          }
        }
      }
    }

    /// <summary>
    /// Copies every property that the descriptor interface declares in one pass. With no descriptor
    /// properties, the file is left as it is. The cookie receives shouldNotify and is disposed
    /// after the copy.
    /// </summary>
    protected virtual void UpdateProjectFileProperties(IProjectFile projectFile, IProjectFileDescriptor fileDescriptor, bool shouldNotify) {
      var filePropertiesDescriptor = fileDescriptor.Properties;
      if (filePropertiesDescriptor == null) return;

      var fileProperties = projectFile.GetProperties();
      using (fileProperties.CreateDisableNotificationCookie(shouldNotify)) {
        fileProperties.IsHidden = filePropertiesDescriptor.IsHidden;
        fileProperties.IsCustomToolOutput = filePropertiesDescriptor.IsCustomToolOutput;
        fileProperties.IsDesignTimeBuildInput = filePropertiesDescriptor.IsDesignTimeBuildInput;
        fileProperties.BuildAction = filePropertiesDescriptor.BuildAction;
        fileProperties.CustomTool = filePropertiesDescriptor.CustomTool;
        fileProperties.CustomToolNamespace = filePropertiesDescriptor.CustomToolNamespace;
        fileProperties.CustomToolOutput = filePropertiesDescriptor.CustomToolOutput;
        fileProperties.SubType = filePropertiesDescriptor.SubType;
        fileProperties.IsSdkReferenceContent = filePropertiesDescriptor.IsSdkReferenceContent;
        fileProperties.DependsUponItemName = filePropertiesDescriptor.DependsUponItemName;
      }
    }

    /// <summary>
    /// The file is created through the project and read back from ProjectFile. Both file-creation
    /// paths mark the new file as reconciled with its external version.
    /// </summary>
    protected virtual IProjectFile CreateProjectFileForProject(LateWriteLockCookie lateWriteLockCookie, IProject project, IProjectFileDescriptor fileDescriptor) {
      lateWriteLockCookie.AcquireWriteLockIfNecessary();
      ((ProjectImpl) project).DoCreateProjectFile(fileDescriptor.Location);
      var projectFile = project.ProjectFile;
      projectFile.MarkReconciledWithExternalVersion();
      return projectFile;
    }

    protected virtual IProjectFile CreateProjectFile(LateWriteLockCookie lateWriteLockCookie, IProjectFolder parentFolder, IProjectFileDescriptor fileDescriptor) {
      lateWriteLockCookie.AcquireWriteLockIfNecessary();
      var projectFile = ((ProjectFolderImpl) parentFolder).DoCreateFile(fileDescriptor.Location);
      projectFile.MarkReconciledWithExternalVersion();
      return projectFile;
    }

    protected virtual IProjectFolder CreateFolder(LateWriteLockCookie lateWriteLockCookie, IProjectFolder parentFolder, IProjectFolderDescriptor folderDescriptor) {
      lateWriteLockCookie.AcquireWriteLockIfNecessary();
      // When the folder sits directly in the parent's directory, only its name is passed;
      // otherwise its full location is kept. For example, a parent at src and a folder at src/Lib
      // give a name-only path, while a folder at other/Lib keeps that path.
      var projectFolderPath = new ProjectFolderPath(folderDescriptor.Name, parentFolder.Location == folderDescriptor.Location.Directory ? null : folderDescriptor.Location);
      return ((ProjectFolderImpl) parentFolder).DoCreateFolder(projectFolderPath);
    }

    [CanBeNull]
    public IProject FindProject(IProjectDescriptor descriptor) {
      var kind = descriptor.ProjectProperties.ProjectKind;
      if (kind == ProjectKind.MISC_FILES_PROJECT) {
        return mySolution.MiscFilesProject;
      }
      if (kind == ProjectKind.SOLUTION_PROJECT) {
        return mySolution.SolutionProject;
      }

      var projectName = descriptor.Name;
      var location = FixEmptyLocation(descriptor.Location);
      var projects = mySolution.FindProjectItemsByLocation(location).OfType<IProject>().ToList();
      foreach (var project in projects) {
        if (project.Guid != descriptor.Guid) continue;
        if (project.Name == projectName) {
          return project;
        }
      }
      return null;
    }

    /// <summary>
    /// A null or empty path stands for the solution file's directory.
    /// </summary>
    private FileSystemPath FixEmptyLocation(FileSystemPath location) {
      if (location.IsNullOrEmpty())
        return mySolution.SolutionFilePath.Directory;
      return location;
    }
  }
}
