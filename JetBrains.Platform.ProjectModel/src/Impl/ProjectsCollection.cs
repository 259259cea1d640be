/*
 * Keeps the solution's projects in a list, with lookup maps by name and by GUID, and tracks the
 * misc-files project. Adding, removing, renaming and change handling take the shell write lock,
 * but the lookups take no lock here. A rename is detected by comparing a project's current Name
 * with the name recorded for it. OnProjectModelChange triggers that check through ChangeProcessor
 * for project deltas that moved out. Both serialization methods handle a ProjectSerializationIndex
 * placed just before the project count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.ProjectModel.Properties;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  internal class ProjectsCollection
  {
    private readonly List<IProject> myAllProjects = new List<IProject>();

    /// <summary>
    /// A set per key lets several projects share one name or one GUID.
    /// </summary>
    private readonly OneToSetMap<string, IProject> myProjectsByName = new OneToSetMap<string, IProject>();
    /// <summary>
    /// Records the name each project was indexed under, so its old key can still be removed after
    /// the project's Name has already changed.
    /// </summary>
    private readonly Dictionary<IProject, string> myNamesByProject = new Dictionary<IProject, string>();

    private readonly OneToSetMap<Guid, IProject> myProjectsByGuid = new OneToSetMap<Guid, IProject>();

    private readonly IShellLocks myLocks;
    private readonly ISolutionOwner mySolutionOwner;

    /// <summary>
    /// AddProject sets this when a misc-files project is added, and a later one replaces it. It is
    /// cleared only when that same instance is removed.
    /// </summary>
    private IProject myMiscFilesProject;

    public ProjectsCollection(IShellLocks locks, ISolutionOwner solutionOwner)
    {
      mySolutionOwner = solutionOwner;
      myLocks = locks;
    }

    public IProject MiscFilesProject
    {
      get { return myMiscFilesProject; }
    }

    /// <summary>
    /// Nothing happens when the name is unchanged. A project with no recorded name has a null old
    /// name and is simply indexed under its new one. Renaming A to B moves the project from key A
    /// to key B.
    /// </summary>
    public void OnProjectNameChanged(IProject project)
    {
      using (myLocks.UsingWriteLock())
      {
        string oldProjectName;
        myNamesByProject.TryGetValue(project, out oldProjectName);

        string newProjectName = project.Name;
        if (newProjectName == oldProjectName)
          return;
        if (oldProjectName != null && myProjectsByName.ContainsPair(oldProjectName, project))
          myProjectsByName.Remove(oldProjectName, project);
        myProjectsByName.Add(newProjectName, project);
        myNamesByProject.Remove(project);
        myNamesByProject.Add(project, newProjectName);
      }
    }

    /// <summary>
    /// The list itself is returned, so callers see later additions and removals.
    /// </summary>
    public IEnumerable<IProject> GetAllProjects()
    {
      return myAllProjects;
    }

    public IEnumerable<IProject> GetTopLevelProjects()
    {
      return myAllProjects.Where(project => project.ParentFolder == null);
    }

    /// <summary>
    /// The project is added to the list first, then indexed under its current name and GUID. Its
    /// name is also recorded, for later rename detection.
    /// </summary>
    public void AddProject(IProject project)
    {
      using (myLocks.UsingWriteLock())
      {
        myAllProjects.Add(project);

        string projectName = project.Name;
        myProjectsByName.Add(projectName, project);
        myNamesByProject.Add(project, projectName);
        myProjectsByGuid.Add(project.Guid, project);

        if (project.ProjectKind == ProjectKind.MISC_FILES_PROJECT)
          myMiscFilesProject = project;
      }
    }

    public void RemoveProject(IProject project)
    {
      using (myLocks.UsingWriteLock())
      {
        myAllProjects.Remove(project);

        // Removal looks the project up by its current Name. It therefore relies on
        // OnProjectNameChanged having kept the name map in step.
        string projectName = project.Name;
        myProjectsByName.Remove(projectName, project);
        myNamesByProject.Remove(project);
        myProjectsByGuid.Remove(project.Guid, project);

        if (ReferenceEquals(myMiscFilesProject, project))
          myMiscFilesProject = null;
      }
    }

    public IEnumerable<IProject> GetProjectsByName(string name)
    {
      return myProjectsByName[name];
    }

    public IEnumerable<IProject> GetProjectsByGuid(Guid guid)
    {
      return myProjectsByGuid[guid];
    }

    public void OnProjectModelChange(ProjectModelChange projectModelChange)
    {
      using (myLocks.UsingWriteLock())
      {
        ChangeProcessor changeProcessor = new ChangeProcessor(this);
        projectModelChange.Accept(changeProcessor);
      }
    }

    public bool ContainsProject(IProject project)
    {
      return myAllProjects.Contains(project);
    }

    /// <summary>
    /// Solution, SDK-module and misc-files projects are skipped, and so is any project inside a
    /// folder. The factory index is written before the count, and each remaining project writes
    /// itself with the shared index and base location.
    /// </summary>
    public void WriteTopLevelProjects(BinaryWriter writer, FileSystemPath baseLocation)
    {
      var projectFolders = myAllProjects
        .Where(project => project.ProjectKind != ProjectKind.SOLUTION_PROJECT 
          && project.ProjectKind != ProjectKind.SDK_MODULE
          && project.ProjectKind != ProjectKind.MISC_FILES_PROJECT
          && project.ParentFolder == null).ToList();
      
      var index = ProjectSerializationIndex.CreateProjectSerializationIndex(mySolutionOwner, writer);
      writer.Write(projectFolders.Count);
      foreach (var folder in projectFolders)
        folder.WriteProjectFolder(writer, index, baseLocation);
    }

    /// <summary>
    /// Reads in the same order as WriteTopLevelProjects: the index, the count, then that many
    /// projects with no parent folder. It returns false as soon as one project fails to read,
    /// leaving the rest of the stream unread.
    /// </summary>
    public bool ReadTopLevelProjects(BinaryReader reader, SolutionElement solutionElement, FileSystemPath baseLocation)
    {
      var index = ProjectSerializationIndex.ReadProjectSerializationIndex(mySolutionOwner, reader);
      int count = reader.ReadInt32();
      var topLevelProjects = new List<IProject>();
      for (int i = 0; i < count; i++)
      {
        var project = ProjectImpl.ReadProject(reader, solutionElement, index, null, baseLocation);
        if (project == null) return false;
        topLevelProjects.Add(project);
      }
      return true;
    }

    private class ChangeProcessor : RecursiveProjectModelChangeDeltaVisitor
    {
      private readonly ProjectsCollection myOwner;

      public ChangeProcessor(ProjectsCollection owner)
      {
        myOwner = owner;
      }

      /// <summary>
      /// The base visit runs first so that nested deltas are handled. After that, only project
      /// items that moved out cause a name re-check on the owner.
      /// </summary>
      public override void VisitItemDelta(ProjectItemChange change)
      {
        base.VisitItemDelta(change);
        IProject project = change.ProjectItem as IProject;
        if (project == null) return;

        if (change.IsMovedOut)
          myOwner.OnProjectNameChanged(project);
      }
    }
  }
}
