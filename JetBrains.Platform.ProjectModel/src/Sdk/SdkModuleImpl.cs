/*
 * Represents an SDK module as a project node in the solution tree. Its name, identity, location
 * and content files come from the SdkModuleInfo, while platform, kind, language, build settings
 * and configuration are forwarded to the consumer properties passed in. Module references are
 * stored in a collection tied to a lifetime created in the constructor. Dispose ends that
 * lifetime, which clears the solution reference and detaches the node from its parent project or
 * from the solution's top-level list. References are added through DoAddSdkToSdkReference or
 * DoAddSdkToAssemblyReference, and a change notification is published only once IsOpened is set.
 * Equality and hashing rest on the SdkModuleInfo alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.References;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Sdk
{
  public class SdkModuleImpl : ProjectFolderImpl, ISdkModule
  {
    private readonly SdkModuleInfo mySDKModuleInfo;
    /// <summary>
    /// Set to null by a lifetime action, after which IsValid returns false and GetSolution returns
    /// null.
    /// </summary>
    private SolutionElement mySolution;
    private readonly LifetimeDefinition myLifetimeDefinition;
    private readonly ISdkConsumerProperties myProjectProperties;

    private readonly IFileDependencies myFileDependencies;

    /// <summary>
    /// Holds the module references. It is created with this object's lifetime and the project-model
    /// locks, and is enumerated by GetChangeDelta, GetReferences and GetModuleReferences.
    /// </summary>
    private readonly IReferencesCollection<IProjectToModuleReference> myModuleReferences;

    public SdkModuleImpl(SdkModuleInfo sdkModuleInfo, SolutionElement solution, ISdkConsumerProperties projectProperties) : base(solution, null, null)
    {
      mySDKModuleInfo = sdkModuleInfo;
      mySolution = solution;
      myProjectProperties = projectProperties;

      myFileDependencies = new FileDependencies();
      // Parented to the eternal lifetime, so it ends when Dispose terminates it rather than with
      // any outer scope.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, "ProjectImpl");

      var lifetime = myLifetimeDefinition.Lifetime;

      lifetime.AddAction(() => mySolution = null);

      myModuleReferences =
        new ReferencesCollection<IProjectToModuleReference>(lifetime, Locks);

      // On termination the node detaches itself. With no parent folder it is removed from the
      // solution's top-level projects under the write lock; otherwise the parent is cast to
      // ProjectImpl and drops it as a sub item. RemoveInternal then runs in either case.
      lifetime.AddAction(() =>
        {
          if (ParentFolder == null)
          {
            Locks.ExecuteWithWriteLock(() => mySolution.RemoveTopLevelProject(this));
          }
          else
            ((ProjectImpl) ParentFolder).RemoveSubItem(this);

          RemoveInternal();
        });
      // Marks this node and its subtree as explicitly added.
      this.SetAddedExplicitlyPropertyRecursive(true);
    } // ctor

    public override void Accept(ProjectVisitor projectVisitor)
    {
      projectVisitor.VisitProject(this);
    }

    public override string ToString()
    {
      return string.Format("{0}(Name : {1})", GetType().Name, Name);
    }

    public override ISolution GetSolution()
    {
      return mySolution;
    }

    internal override void DumpInternal(TextWriter to, int indent)
    {
      to.WriteLine(Name);
      mySDKModuleInfo.DumpShort(to);
      base.DumpInternal(to, indent);
    }

    #region ISdkModule implementation

    public string SdkIdentity
    {
      get
      {
        return mySDKModuleInfo.Identity;
      }
    }

    #endregion

    #region IProject implementation

    public override string Name
    {
      get
      {
        return mySDKModuleInfo.SdkName;
      }
    }

    /// <summary>
    /// Becomes false after Dispose, because a lifetime action nulls mySolution.
    /// </summary>
    public override bool IsValid()
    {
      return mySolution != null && mySolution.IsValid();
    } // IsValid

    public override void AssertIsValid()
    {
      mySolution.AssertIsValid();
    } // AssertIsValid

    public override IProject GetProject()
    {
      return this;
    }

    public void Remove()
    {
      // Throws rather than proceed when the module has no solution, which includes the state after
      // Dispose.
      ISolution solution = GetSolution();
      if (solution == null)
        throw new InvalidOperationException(
          string.Format("Attempted to remove a project {0} ({1}) that is not inside of a solution",
                        Name, Location));

      // The removal from the solution and RemoveInternal both run inside a single write lock and
      // one batch-change cookie.
      using (Locks.UsingWriteLock())
        using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
        {
          ((SolutionElement)solution).RemoveProjectImpl(this);
          RemoveInternal();
        }
    }

    public override FileSystemPath Location
    {
      get
      {
        // Falls back to the manifest path when the SDK has no content root folder.
        return mySDKModuleInfo.RootFolderForContentFiles ?? mySDKModuleInfo.ManifestPath;
      }
    }

    public override ProjectItemKind Kind
    {
      get
      {
        return ProjectItemKind.PROJECT;
      }
    }

    public override bool IsLinked
    {
      get
      {
        return false;
      }
    }

    public ICollection<IModuleToModuleReference> GetReferences()
    {
      // Filters the stored references down to module-to-module ones and returns a new list, so
      // callers can't change the collection through it.
      return myModuleReferences.OfType<IModuleToModuleReference>().ToList();
    }

    public string Presentation
    {
      get { return GetPresentableProjectPath(); }
    }

    public PlatformID PlatformID
    {
      get
      {
        return myProjectProperties.PlatformId;
      }
    }

    public void Dispose()
    {
      // Terminating runs the actions registered in the constructor, which detach the node from the
      // tree and clear the solution reference.
      myLifetimeDefinition.Terminate();
    }

    public IEnumerable<IProjectToModuleReference> GetModuleReferences()
    {
      return myModuleReferences;
    }

    public IFileDependencies FileDependencies
    {
      get { return myFileDependencies; }
    }

    #region Delegating to SolutionElement

    public IProjectFile ProjectFile
    {
      get { return null; }
    }

    public Guid Guid
    {
      get { return Guid.Empty; }
    }

    public bool IsOpened { get; set; }

    #endregion

    /// <summary>
    /// Builds a change for the whole node from each sub item's delta. For any change type other
    /// than MOVED_IN or MOVED_OUT, it also adds one ProjectReferenceChange per module reference,
    /// and the array is sized up front to match. For example, a REMOVED change on a module with 2
    /// sub items and 3 references yields 5 sub-changes, while a MOVED_OUT change yields 2.
    /// </summary>
    public override ProjectModelChange GetChangeDelta(ProjectModelChangeType changeType)
    {
      // True for every change type except MOVED_IN and MOVED_OUT.
      bool changeIsMove =
        changeType != ProjectModelChangeType.MOVED_IN &&
        changeType != ProjectModelChangeType.MOVED_OUT;

      var items = GetSubItems();
      var subChanges = new ProjectModelChange[items.Count + (changeIsMove ? myModuleReferences.Count : 0)];
      int pos = 0;
      foreach (ProjectItemBase item in items)
        subChanges[pos++] = item.GetChangeDelta(changeType);

      if (changeIsMove)
        foreach (var include in myModuleReferences)
          subChanges[pos++] = new ProjectReferenceChange(include, changeType);

      return new ProjectItemChange(subChanges, this, ParentFolder, changeType, Location, GetPersistentID());
    }

    #endregion

    #region ProjectProperties

    public bool IsWebProject
    {
      get { return false; }
    }

    public bool IsWebApplication
    {
      get { return false; }
    }

    public ProjectKind ProjectKind
    {
      get
      {
        return myProjectProperties.ProjectKind;
      }
    }

    public ProjectLanguage DefaultLanguage
    {
      get
      {
        return myProjectProperties.DefaultLanguage;
      }
    }

    public IBuildSettings BuildSettings
    {
      get
      {
        return myProjectProperties.BuildSettings;
      }
    }

    public IProjectConfiguration ActiveConfiguration
    {
      get
      {
        return myProjectProperties.ActiveConfiguration;
      }
    }

    public IProjectProperties ProjectProperties
    {
      get
      {
        return myProjectProperties;
      }
    }

    public FileSystemPath ProjectFileLocation
    {
      get { return FileSystemPath.Empty; }
    }

    public bool HasFlavour<T>() where T : IProjectFlavor
    {
      return false;
    }

    #endregion

    public FileSystemPath ContentRootFolder { get { return mySDKModuleInfo.RootFolderForContentFiles; } }

    public ICollection<FileSystemPath> SdkContentFiles
    {
      get
      {
        return mySDKModuleInfo.ContentFiles;
      }
    }

    [CanBeNull]
    public TargetPlatformData TargetPlatformData
    {
      get
      {
        return myProjectProperties.TargetPlatformData;
      }
    }

    public SdkModuleInfo SDKModuleInfo
    {
      get { return mySDKModuleInfo; }
    }

    /// <summary>
    /// Writes nothing and returns false for this node.
    /// </summary>
    public override bool WriteProjectFolder(BinaryWriter writer, ProjectSerializationIndex serializationIndex, FileSystemPath baseLocation)
    {
      return false;
    }

    protected bool Equals(SdkModuleImpl other)
    {
      return Equals(mySDKModuleInfo, other.mySDKModuleInfo);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Only objects whose runtime type is exactly SdkModuleImpl can be equal, so subclasses never
      // match. Two modules match when their SdkModuleInfo values are equal.
      if (obj.GetType() != typeof(SdkModuleImpl)) return false;
      return Equals((SdkModuleImpl) obj);
    }

    public override int GetHashCode()
    {
      // Consistent with Equals, which compares only the SdkModuleInfo; a null info hashes to 0.
      return mySDKModuleInfo == null ? 0 : mySDKModuleInfo.GetHashCode();
    }

    /// <summary>
    /// Nested assembly references are added before the SDK reference itself, each through
    /// DoAddReferenceCore. Each one therefore produces its own notification when the module is
    /// opened.
    /// </summary>
    public void DoAddSdkToSdkReference([NotNull]IProjectToSdkReference sdkReferenceImpl)
    {
      foreach (var assemblyReference in sdkReferenceImpl.NestedAssemblyReferences)
        DoAddReferenceCore(assemblyReference);

      DoAddReferenceCore(sdkReferenceImpl);
    }

    public void DoAddSdkToAssemblyReference([NotNull]IProjectToModuleReference projectToModuleReference)
    {
      DoAddReferenceCore(projectToModuleReference);
    }

    /// <summary>
    /// Stores the reference under the write lock. When IsOpened is false nothing is published;
    /// otherwise an ADDED reference change, wrapped in a SUBTREE item change for this node, is sent
    /// to the solution's batch change manager.
    /// </summary>
    private void DoAddReferenceCore(IProjectToModuleReference projectToModuleReference)
    {
      using (Locks.UsingWriteLock())
      {
        myModuleReferences.AddReference(projectToModuleReference);
        if (!IsOpened) return;
        var change = new ProjectReferenceChange(projectToModuleReference, ProjectModelChangeType.ADDED);
        mySolution.BatchChangeManager.OnChange(
          new ProjectItemChange(new ProjectModelChange[] { change }, this, ParentFolder,
                                ProjectModelChangeType.SUBTREE, Location, GetPersistentID()));
      }
    }
  }
}
