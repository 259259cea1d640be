/*
 * A project's reference to an extension SDK, as a project model element. It holds the owning
 * project, the SDK's manifest info and its own list of the nested assembly references. Validity,
 * solution and owner module all come from the owning project, and the name comes from the SDK
 * name. Arbitrary properties are kept in the inherited user data, and Dump and ToString give
 * diagnostic text.
 */
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Update.SdkReferences;
using JetBrains.Util;

namespace JetBrains.ProjectModel.References.Impl
{
  /// <summary>
  /// A project's reference to an extension SDK, holding the references to the SDK's own
  /// assemblies, which are added to the project along with it.
  /// </summary>
  public class SdkReferenceImpl : UserDataHolder, IProjectToSdkReference
  {
    [NotNull] private readonly IProject myProject;
    [NotNull] private readonly SdkReferenceInfo mySdkReferenceInfo;
    [NotNull] private readonly List<IProjectToAssemblyReference> myNestedAssemblyReferences;

    public SdkReferenceImpl([NotNull] IProject project, [NotNull] SdkReferenceInfo sdkReferenceInfo,
                            [NotNull] IEnumerable<IProjectToAssemblyReference> nestedAssemblyReferences)
    {
      myProject = project;
      mySdkReferenceInfo = sdkReferenceInfo;
      // Copying into a list enumerates the incoming sequence once, for example the lazy Select in
      // SdkReferenceFactory. Later reads of NestedAssemblyReferences therefore return the same
      // reference objects instead of making new ones.
      myNestedAssemblyReferences = new List<IProjectToAssemblyReference>(nestedAssemblyReferences);
      AliasList = string.Empty;
    }

    [NotNull]
    public IProject Project
    {
      get { return myProject; }
    }

    public SdkReferenceInfo SdkReferenceInfo
    {
      get { return mySdkReferenceInfo; }
    }

    public IEnumerable<IProjectToAssemblyReference> NestedAssemblyReferences
    {
      get { return myNestedAssemblyReferences; }
    }

    public bool CopyLocal { get; set; }

    public bool EmbedInteropTypes { get; set; }

    public string AliasList { get; set; }

    public IModule OwnerModule
    {
      get { return myProject; }
    }

    public string Name
    {
      get { return mySdkReferenceInfo.SdkName; }
    }

    public IProject GetProject()
    {
      return myProject;
    }

    public string GetPersistentID()
    {
      return ProjectUtil.GetPersistentID(this);
    }

    public ISolution GetSolution()
    {
      return myProject.GetSolution();
    }

    public void Accept(ProjectVisitor projectVisitor)
    {
      projectVisitor.VisitProjectSdkReference(this);
    }

    /// <summary>
    /// The key is cast to Key&lt;object&gt;, so a key of any other type throws InvalidCastException
    /// here and in SetProperty.
    /// </summary>
    public object GetProperty(Key propertyName)
    {
      return GetData((Key<object>) propertyName);
    }

    public void SetProperty(Key propertyName, object propertyValue)
    {
      PutData((Key<object>) propertyName, propertyValue);
    }

    /// <summary>
    /// The reference is valid exactly as long as its project is.
    /// </summary>
    public bool IsValid()
    {
      return myProject.IsValid();
    }

    public void Dispose()
    {
    }

    public void Dump(TextWriter textWriter)
    {
      textWriter.WriteLine("SdkReference: owner '{0}', name '{1}'", myProject.Name, Name);
      // The info is indented one level under the header line. Each nested assembly's target
      // follows on its own line with two spaces of indent.
      mySdkReferenceInfo.Dump(textWriter, 1);
      foreach (var reference in myNestedAssemblyReferences)
        textWriter.WriteLine("  Nested assembly: {0}", reference.ReferenceTarget);
    }

    public override string ToString()
    {
      return string.Format("SdkReference: {0} -> {1}", myProject.Name, mySdkReferenceInfo.Identity);
    }
  }
}
