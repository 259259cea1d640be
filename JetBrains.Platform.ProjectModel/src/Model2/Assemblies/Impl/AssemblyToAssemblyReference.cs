/*
 * A reference from one assembly to a target assembly. The class's OwnerModule and both explicit
 * interface versions return the same owning assembly.
 */
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  [System.Diagnostics.DebuggerDisplay("AssemblyToAssembly: Source = {myAssembly}, Target = {ReferenceTarget.AssemblyName}")]
  public class AssemblyToAssemblyReference : ModuleToAssemblyReferenceBase, IAssemblyToAssemblyReference
  {
    private readonly IAssembly myAssembly;

    public AssemblyToAssemblyReference(IAssembly assembly, AssemblyReferenceTarget referenceTarget)
      : base(referenceTarget)
    {
      myAssembly = assembly;
    }

    public override IModule OwnerModule
    {
      get { return myAssembly; }
    }

    IAssembly IAssemblyToAssemblyReference.OwnerModule
    {
      get { return myAssembly; }
    }

    IModule IModuleToModuleReference.OwnerModule
    {
      get { return myAssembly; }
    }

    public override void Accept(ProjectVisitor projectVisitor)
    {
      projectVisitor.VisitProjectModelElement(this);
    }

    /// <summary>
    /// Valid only when a solution is found and is valid, and the owning assembly is non-null and
    /// valid.
    /// </summary>
    public override bool IsValid()
    {
      var solution = GetSolution();
      if (solution == null)
        return false;
      if (!solution.IsValid())
        return false;

      return myAssembly != null && myAssembly.IsValid();
    }

    public override void AssertIsValid()
    {
      GetSolution();
    }
  }
}
