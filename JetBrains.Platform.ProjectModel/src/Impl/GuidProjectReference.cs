/*
 * Represents a reference from one project to another, identified by the referenced project's GUID
 * and name. It also carries the CopyLocal, EmbedInteropTypes and AliasList settings. The owning
 * project supplies the solution, the validity and OwnerModule. Arbitrary properties live in a
 * private UserDataHolder, kept apart from the object's own user data. WriteReference and
 * ReadReference form a binary round trip whose field order must stay in step.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class GuidProjectReference : UserDataHolder, IProjectToProjectReference
  {
    private readonly Guid myReferencedProjectGuid;

    [CanBeNull]
    private readonly string myReferencedProjectName;
    
    private readonly IProject myContainingProject;

    private readonly UserDataHolder myProperties = new UserDataHolder();

    public GuidProjectReference(
      Guid referencedProjectGuid, 
      string referencedProjectName, 
      IProject containingProject, 
      bool copyLocal, 
      bool embedInteropTypes, 
      string aliasList)
    {
      myReferencedProjectGuid = referencedProjectGuid;
      // Both constructors store a null name as string.Empty, so Name and ReferencedProjectName
      // never return null.
      myReferencedProjectName = referencedProjectName ?? string.Empty;
      myContainingProject = containingProject;
      CopyLocal = copyLocal;
      EmbedInteropTypes = embedInteropTypes;
      AliasList = aliasList;
    }

    /// <summary>
    /// Convenience constructor with defaults: copy local on, interop embedding off, and an empty
    /// alias list.
    /// </summary>
    public GuidProjectReference(IProject containingProject, Guid referencedProjectGuid, string referencedProjectName)
    {
      AliasList = string.Empty;
      CopyLocal = true;
      EmbedInteropTypes = false;

      myContainingProject = containingProject;
      myReferencedProjectGuid = referencedProjectGuid;
      myReferencedProjectName = referencedProjectName ?? string.Empty;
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
      // The key must be a Key<object> at runtime, otherwise the cast throws. Values stored through
      // SetProperty are read back here.
      return myProperties.GetData((Key<object>) propertyName);
    }

    public IModule OwnerModule
    {
      get { return myContainingProject; }
    }

    public Guid ReferencedProjectGuid
    {
      get { return myReferencedProjectGuid; }
    }

    public string Name
    {
      get { return myReferencedProjectName; }
    }

    public string ReferencedProjectName
    {
      get { return myReferencedProjectName; }
    }

    /// <summary>
    /// Returns the project that holds the reference, the same object as OwnerModule, not the
    /// referenced project.
    /// </summary>
    public IProject GetProject()
    {
      return myContainingProject;
    }

    public string GetPersistentID()
    {
      return ProjectUtil.GetPersistentID((IProjectToModuleReference) this);
    }

    public bool IsValid()
    {
      // Validity follows the owning project, and a reference with no owning project is invalid.
      return myContainingProject != null && myContainingProject.IsValid();
    }

    public void AssertIsValid()
    {
    }

    public void SetProperty(Key propertyName, object propertyValue)
    {
      myProperties.PutData((Key<object>) propertyName, propertyValue);
    }

    public bool CopyLocal { get; set; }

    public bool EmbedInteropTypes { get; set; }

    public string AliasList { get; set; }

    public void Dispose()
    {
    }

    public override string ToString()
    {
      return string.Format("ReferencedProjectName: {0}, ReferencedProjectGuid: {1}, CopyLocal: {2}", myReferencedProjectName, myReferencedProjectGuid, CopyLocal);
    }

    public void WriteReference(BinaryWriter writer)
    {
      // Layout is 16 GUID bytes, the length-prefixed name, two booleans, then the length-prefixed
      // alias list. ReadReference reads the same fields in the same order, so both methods must
      // change together. Null strings are written as empty.
      writer.Write(myReferencedProjectGuid.ToByteArray());
      writer.Write(myReferencedProjectName ?? "");
      writer.Write(CopyLocal);
      writer.Write(EmbedInteropTypes);
      writer.Write(AliasList ?? "");
    }

    public static GuidProjectReference ReadReference(BinaryReader reader, ProjectImpl project)
    {
      // Reads exactly the 16 bytes that Guid.ToByteArray produced.
      var reference = reader.ReadBytes(16);
      var guid = new Guid(reference);
      var name = reader.ReadString();
      // An empty name becomes null here, and the constructor turns null back into string.Empty.
      if (string.IsNullOrEmpty(name))
        name = null;
      var copyLocal = reader.ReadBoolean();
      var embedInteropTypes = reader.ReadBoolean();
      var aliasList = reader.ReadString();
      // An empty alias list is restored as null, unlike the short constructor, which uses
      // string.Empty. WriteReference writes either one back as an empty string.
      var aliasesList = string.IsNullOrEmpty(aliasList) ? null : aliasList;
      return new GuidProjectReference(guid, name, project, copyLocal, embedInteropTypes, aliasesList);
    }
  }
}
