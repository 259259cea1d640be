/*
 * Represents a reference from one project to another, holding the target only through an element
 * pointer built by the solution's pointer manager. Ownership queries such as GetProject,
 * OwnerModule, GetSolution and IsValid all answer from the containing project, not from the
 * target. Name prefers the name that GetReferencedName returns now. If that is null, it falls back
 * to the name captured when the reference was built. Properties are stored in the inherited
 * user-data storage.
 */
using System;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class SimpleProjectToProjectReference : UserDataHolder, IProjectToProjectReference
  {
    /// <summary>
    /// CopyLocal starts false here; myName is left null and is set only by the public constructor.
    /// </summary>
    private SimpleProjectToProjectReference( IProject containingProject, IProjectModelElementPointer targetProjectPointer)
    {
      CopyLocal = false;
      myContainingProject = containingProject;
      myTargetProjectPointer = targetProjectPointer;
    }

    /// <summary>
    /// The pointer comes from the pointer manager of the containing project's solution; the name is
    /// read after the pointer field has been assigned.
    /// </summary>
    public SimpleProjectToProjectReference(IProject containingProject, IProject referencedProject) : this(containingProject, ProjectModelElementPointerManager.GetInstance(containingProject.GetSolution()).CreatePointer(referencedProject))
    {
      myName = this.GetReferencedName();
    }

    public IProjectModelElementPointer TargetProjectPointer
    {
      get { return myTargetProjectPointer; }
    }

    public bool CopyLocal { get; set; }
    public IModule OwnerModule
    {
      get { return myContainingProject; }
    }

    public bool EmbedInteropTypes { get; set; }

    public String AliasList
    {
      get { return myAliasList; }
      set { myAliasList = value; }
    }

    public IProject GetProject()
    {
      return myContainingProject;
    }

    public string GetPersistentID()
    {
      return ProjectUtil.GetPersistentID(this);
    }

    public bool IsValid()
    {
      // Validity depends only on the containing project, so a reference whose target cannot be
      // resolved still reports valid.
      return myContainingProject != null && myContainingProject.IsValid();
    }

    public void AssertIsValid()
    {
    }

    public void Accept(ProjectVisitor projectVisitor)
    {
      projectVisitor.VisitProjectToProjectReference(this);
    }

    public ISolution GetSolution()
    {
      return myContainingProject.GetSolution();
    }

    public object GetProperty(Key propertyName)
    {
      // Property keys are cast to Key<object>, so properties share storage with GetData and
      // PutData on the same key.
      return GetData((Key<object>) propertyName);
    }

    public void SetProperty(Key propertyName, object propertyValue)
    {
      PutData((Key<object>) propertyName, propertyValue);
    }

    public string Name
    {
      // Falls back to the name captured at construction when the current lookup yields null; that
      // is null too if the private constructor alone was used.
      get { return this.GetReferencedName() ?? myName; }
    }
    
    public void Dispose()
    {
    }

    private readonly IProject myContainingProject;
    private readonly IProjectModelElementPointer myTargetProjectPointer;
    private readonly string myName;
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    private string myAliasList = string.Empty;
  }
}
