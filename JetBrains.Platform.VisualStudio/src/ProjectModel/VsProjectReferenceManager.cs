/*
 * Builds and maintains the reference list of Visual Studio web site projects. The factory tries to
 * view a DTE project's automation object as a web site and creates a manager only when that
 * succeeds. For its lifetime, the manager listens to the web site's reference-added and
 * reference-removed events. Those events, together with its own add and remove calls, end in
 * ReferencesChanged, routed through the base class's expected-change helpers. GetProjectReferences
 * merges three sources: references parsed from the solution file under major version 8, the base
 * class's references, and descriptors built from each web site assembly reference. RemoveReference
 * finds the web site reference to drop by comparing reference tokens.
 */
namespace JetBrains.VsIntegration.ProjectModel
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using EnvDTE;
  using Assert = JetBrains.Util.Assertion;
  using JetBrains.Annotations;
  using JetBrains.DataFlow;
  using JetBrains.Metadata.Utils;
  using JetBrains.ProjectModel;
  using JetBrains.ProjectModel.Impl;
  using JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers;
  using JetBrains.ProjectModel.Update;
  using JetBrains.Util;
  using JetBrains.VsIntegration.Application;

  [VsProjectReferenceManagerFactory]
  class WebsiteReferenceManagerFactory : IVsProjectReferenceManagerFactory
  {
    /// <summary>
    /// Passed on to every manager, which reads the Visual Studio major version from it.
    /// </summary>
    readonly IVsEnvironmentInformation myVSEnvironmentInformation;

    public WebsiteReferenceManagerFactory(IVsEnvironmentInformation vsEnvironmentInformation)
    {
      myVSEnvironmentInformation = vsEnvironmentInformation;
    }

    #region IVsProjectReferenceManagerFactory Members

    public IVsProjectReferenceManager Create(
      Lifetime lifetime,
      VSProjectInfo vsProjectInfo,
      Project vsProject,
      ProjectModelSynchronizer projectModelSynchronizer,
      ProjectReferenceFactory projectReferenceFactory,
      JetBrains.Application.ChangeManager changeManager,
      JetBrains.Application.IShellLocks locks,
      JetBrains.ProjectModel.UnloadedProjectSupportManager unloadedProjectSupportManager,
      JetBrains.ProjectModel.References.Impl.SdkReferenceFactory sdkReferenceFactory,
      JetBrains.ProjectModel.Caches.ProjectFileDataCache projectFileDataCache,
      ProjectReferencesProvider referencesProvider)
    {
      VsWebSite.VSWebSite vsWebSite = null;
      // Reading the automation object is guarded; any exception leaves vsWebSite null, so the
      // method returns null.
      try
      { 
        vsWebSite = vsProject.Object as VsWebSite.VSWebSite;
      }
      catch
      { }
      if (vsWebSite != null)
      {
        return new WebsiteReferenceManager(lifetime, vsProjectInfo, vsWebSite, projectModelSynchronizer,
                                           projectReferenceFactory, locks, myVSEnvironmentInformation, unloadedProjectSupportManager);
      }
      // Null means no web site manager is created for this project.
      return null;
    }

    #endregion
  }

  class WebsiteReferenceManager : VsProjectReferenceManagerBase
  {
    readonly IProject myProject;
    readonly ISolution mySolution;
    readonly Lifetime myLifetime;
    readonly VsWebSite.VSWebSite myVsWebSite;
    readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    readonly ProjectReferenceFactory myProjectReferenceFactory;
    readonly IVsEnvironmentInformation myVSEnvironmentInformation;
    /// <summary>
    /// Lazily filled by Vs2005ProjectReferences: null until first read, after which the computed
    /// list, even an empty one, is reused and never recomputed.
    /// </summary>
    IEnumerable<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> myVs2005ProjectReferences;

    internal WebsiteReferenceManager(Lifetime lifetime, VSProjectInfo vsProjectInfo, VsWebSite.VSWebSite vsWebSite, [NotNull] ProjectModelSynchronizer projectModelSynchronizer, 
      ProjectReferenceFactory projectReferenceFactory, JetBrains.Application.IShellLocks shellLocks, IVsEnvironmentInformation vsEnvironmentInformation, JetBrains.ProjectModel.UnloadedProjectSupportManager unloadedProjectSupportManager)
      : base(lifetime, vsProjectInfo, shellLocks, unloadedProjectSupportManager)
    {
      if (projectModelSynchronizer == null) throw new ArgumentNullException("projectModelSynchronizer");
      myLifetime = lifetime;
      myProject = vsProjectInfo.Project;
      mySolution = myProject.GetSolution();
      myVsWebSite = vsWebSite;
      myProjectModelSynchronizer = projectModelSynchronizer;
      myProjectReferenceFactory = projectReferenceFactory;
      myVSEnvironmentInformation = vsEnvironmentInformation;

      VsWebSite.AssemblyReferencesEvents assemblyReferencesEvents = null;
      // If reading the event source fails, assemblyReferencesEvents stays null and no handlers are
      // attached.
      Logger.CatchIgnore(() => assemblyReferencesEvents = myVsWebSite.VSWebSiteEvents.AssemblyReferencesEvents);
      if (assemblyReferencesEvents != null)
      {
        // Each bracket subscribes now and unsubscribes when the lifetime ends, so the handler
        // lives exactly as long as the manager.
        myLifetime.AddBracket(
          () => Logger.CatchIgnore(() => assemblyReferencesEvents.ReferenceAdded += OnReferenceChanged),
          () => Logger.CatchIgnore(() => assemblyReferencesEvents.ReferenceAdded -= OnReferenceChanged));
        myLifetime.AddBracket(
          () => Logger.CatchIgnore(() => assemblyReferencesEvents.ReferenceRemoved += OnReferenceChanged),
          () => Logger.CatchIgnore(() => assemblyReferencesEvents.ReferenceRemoved -= OnReferenceChanged));
      }
    }

    public override void AddAssemblyReference(FileSystemPath assemblyPath)
    {
      // ReferencesChanged is fired directly inside the expected-change call, so listeners are
      // notified even if the web site raises no ReferenceAdded event.
      CallExpectingChange(() =>
        {
          myVsWebSite.References.AddFromFile(assemblyPath.FullPath);
          ReferencesChanged.Fire();
        });
    }

    public override void AddProjectReference(Project project)
    {
      CallExpectingChange(() =>
        {
          myVsWebSite.References.AddFromProject(project);
          ReferencesChanged.Fire();
        });
    }

    /// <summary>
    /// Shared handler for both added and removed events. A null reference is ignored. Otherwise the
    /// firing goes through ExecuteIfExpectingChangeOrQueue under a fixed label, so it runs now or
    /// is queued, as the base class decides.
    /// </summary>
    void OnReferenceChanged(VsWebSite.AssemblyReference reference)
    {
      if (reference == null)
        return;
      ExecuteIfExpectingChangeOrQueue("WebsiteReferenceManager.OnReferenceChanged", () => ReferencesChanged.Fire());
    }

    /// <summary>
    /// Passes each web site assembly reference to processor until processor returns false. A null
    /// collection visits nothing. An exception during enumeration is logged and ends the walk, so
    /// references already handled stay processed.
    /// </summary>
    void ProcessAssemblyReferences(Func<VsWebSite.AssemblyReference, bool> processor)
    {
      try
      {
        var referencesCollection = myVsWebSite.References;
        if (referencesCollection == null) return;
        foreach (VsWebSite.AssemblyReference assemblyReference in referencesCollection)
          if (!processor(assemblyReference))
          {
            break;
          }
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
      }
    }


    public override IList<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> GetProjectReferences(List<string> resolvedReferences)
    {
      // Order of the result is solution-file references first, then the base class's, then web
      // site assembly references; duplicates across sources are not removed.
      List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> references = new List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>(Vs2005ProjectReferences);
      references.AddRange(base.GetProjectReferences(resolvedReferences));

      ProcessAssemblyReferences((assemblyReference) =>
      {
        IProjectReferenceDescriptor descriptor = CreateReferenceDescriptor(assemblyReference);
        // References for which no descriptor can be built are left out.
        if (descriptor != null)
          references.Add(Pair.Of(descriptor, CreateReferenceProperties(assemblyReference)));
        // Returning true keeps the walk going over every reference.
        return true;
      });
      return references;
    }

    IProjectReferenceProperties CreateReferenceProperties(VsWebSite.AssemblyReference assemblyReference)
    {
      // Every web site assembly reference gets CopyLocal set to true, whatever the reference is.
      return new ProjectReferenceProperties { CopyLocal = true };
    }

    /// <summary>
    /// Computed once, and only when the major version is 8 and the solution file exists; otherwise
    /// an empty list is cached. Example: the solution lists this project's GUID with referenced
    /// GUIDs A and B, but only A appears among the parsed projects; the result is one by-GUID
    /// descriptor for A with CopyLocal true.
    /// </summary>
    protected IEnumerable<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> Vs2005ProjectReferences
    {
      get
      {
        if (myVs2005ProjectReferences == null)
        {
          var list = new List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>();
          if (myVSEnvironmentInformation.VsVersion2.Major == 8)
          {
            FileSystemPath solutionFilePath = mySolution.SolutionFilePath;
            if (!solutionFilePath.IsNullOrEmpty() && solutionFilePath.ExistsFile)
            {
              var studioSolutionFileParser = new StudioSolutionFileParser(solutionFilePath);
              Guid currentGuid = myProject.Guid;
              IList<StudioProjectData> projectsData = studioSolutionFileParser.GetProjectsData();
              // Matches this project by GUID; if the solution file does not list it, no references
              // are added.
              StudioProjectData studioProjectData = projectsData.FirstOrDefault(data => currentGuid == data.ProjectGuid);
              if (studioProjectData != null)
              {
                foreach (Guid referencedGuid in studioProjectData.ReferencedProjects)
                {
                  StudioProjectData referencedProjectData = projectsData.FirstOrDefault(data => data.ProjectGuid == referencedGuid);
                  if (referencedProjectData != null)
                  {
                    var descriptor = new ProjectToProjectReferenceByGuidDescriptor(referencedProjectData.ProjectName, referencedGuid);
                    var pair = new Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>(descriptor, new ProjectReferenceProperties { CopyLocal = true });
                    list.Add(pair);
                  }
                }
              }
            }
          }
          myVs2005ProjectReferences = list;
        }
        return myVs2005ProjectReferences;
      }
    }


    /// <summary>
    /// A reference to another project becomes a by-GUID descriptor, but only if the synchronizer
    /// knows that project's info; otherwise null. Any other reference needs a strong name that
    /// parses to an assembly identity and a full path that parses to a non-empty path. Failing
    /// either yields null.
    /// </summary>
    IProjectReferenceDescriptor CreateReferenceDescriptor(VsWebSite.AssemblyReference assemblyReference)
    {
      Project referencedProject = GetReferencedProject(assemblyReference);
      if (referencedProject != null)
      {
        VSProjectInfo projectInfoByProject = myProjectModelSynchronizer.GetProjectInfoByProject(referencedProject);
        if (projectInfoByProject == null)
          return null;
        string projectName = referencedProject.Name;
        var projectGuid = projectInfoByProject.Project.Guid;
        return new ProjectToProjectReferenceByGuidDescriptor(projectName, projectGuid);
      }
      // An exception reading StrongName is logged, and the reference is then treated as having no
      // strong name.
      string strongName = null;
      try
      {
        strongName = assemblyReference.StrongName;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
      }
      if (!string.IsNullOrEmpty(strongName))
      {
        var assemblyIdentity = strongName.ParseAssemblyName();
        if (assemblyIdentity == null)
        {
          Logger.LogMessage("Failed to parse assembly identity for '{0}'", strongName);
          return null;
        }

        var fullName = FileSystemPath.TryParse(assemblyReference.FullPath);
        if (!fullName.IsEmpty)
          return new ProjectToAssemblyReferenceDescriptor(assemblyIdentity, fullName);
      }
      return null;
    }

    public override void RemoveReference(JetBrains.ProjectModel.IProjectToModuleReference projectToModuleReference)
    {

      // If the reference cannot be turned into a token, there is nothing to match and nothing is
      // removed.
      var tokenToRemove = myProjectReferenceFactory.ReferenceToToken(projectToModuleReference);
      if (tokenToRemove == null) return;
      VsWebSite.AssemblyReference referenceToRemove = null;

      // Rebuilds a descriptor for each web site reference and compares its token with the
      // target's. The first match is kept, and returning false stops the walk.
      ProcessAssemblyReferences((reference) =>
      {
        var descriptor = CreateReferenceDescriptor(reference);

        var tokenOfRef = myProjectReferenceFactory.DescriptorToToken(descriptor);
        if (tokenToRemove.Equals(tokenOfRef))
        {
          referenceToRemove = reference;
          return false;
        }
        return true;
      });

      // Removal runs inside an expected change; the notification comes from the ReferenceRemoved
      // event handler rather than a direct fire.
      if (referenceToRemove != null)
        CallExpectingChange(() => referenceToRemove.Remove());
    }

    /// <summary>
    /// An exception reading ReferencedProject is logged and turned into null, so
    /// CreateReferenceDescriptor falls back to the strong-name path.
    /// </summary>
    static Project GetReferencedProject([NotNull] VsWebSite.AssemblyReference reference)
    {
      if (reference == null) throw new ArgumentNullException("reference");
      try
      {
        return reference.ReferencedProject;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        return null;
      }
    }
  }
}
